using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Warning mode: listed renderers switch to their warning materials and listed lights to their warning colours.
/// UI buttons call Toggle or Set; an optional label shows the current mode.
/// </summary>
public class AlertMode : MonoBehaviour
{
    [System.Serializable]
    public class Swap
    {
        public Renderer renderer;
        public Material normal, warning;
    }

    [System.Serializable]
    public class LightSwap
    {
        public Light light;
        public Color normal = Color.white, warning = Color.red;
    }

    public bool warning;
    public Swap[] swaps;
    public LightSwap[] lights;

    [Tooltip("Optional button label to show the current mode")]
    public Text label;
    public string normalLabel = "Режим: обычный";
    public string warningLabel = "Режим: предупреждение";

    /// <summary>
    /// Applies once on start so the scene matches the serialized warning flag before any button is
    /// pressed.
    /// </summary>
    void Start()
    {
        Apply();
    }

    public void Toggle()
    {
        Set(!warning);
    }

    public void Set(bool on)
    {
        warning = on;
        Apply();
    }

    void Apply()
    {
        if (swaps != null)
            foreach (var s in swaps)
            {
                // Empty or half-filled inspector entries are skipped instead of throwing.
                if (s == null || s.renderer == null) continue;
                var m = warning ? s.warning : s.normal;
                // A missing material for the current mode leaves the renderer's existing material
                // in place rather than clearing it.
                if (m != null) s.renderer.sharedMaterial = m;
            }
        if (lights != null)
            foreach (var l in lights)
                if (l != null && l.light != null) l.light.color = warning ? l.warning : l.normal;
        if (label != null) label.text = warning ? warningLabel : normalLabel;
    }
}
