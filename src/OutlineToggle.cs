using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

// Hold Alt in play: sets the global shader flag that turns the outline on (1) or off (0).
public class OutlineToggle : MonoBehaviour
{
    static readonly int OutlineOn = Shader.PropertyToID("_SaucerOutlineOn");

    void Update()
    {
        var kb = Keyboard.current;
        // Written every frame, so the flag is 1 only while Alt is held.
        Shader.SetGlobalFloat(OutlineOn, kb != null && kb.altKey.isPressed ? 1f : 0f);
    }

    /// <summary>
    /// Leaves the outline off once this component stops.
    /// </summary>
    void OnDisable() { Shader.SetGlobalFloat(OutlineOn, 0f); }
}
