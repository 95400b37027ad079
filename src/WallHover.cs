using UnityEngine;
using UnityEngine.InputSystem;

/// Feeds the wall shaders the cursor: a point along the cursor ray, an on/off flag
/// and the see-through radius, so the walls open up around the pointer.
public class WallHover : MonoBehaviour {
    static readonly int HoverPos = Shader.PropertyToID("_WallHoverPos");
    static readonly int HoverOn = Shader.PropertyToID("_WallHoverOn");
    static readonly int HoverRadius = Shader.PropertyToID("_WallHoverRadius");
    public Camera cam;
    [Tooltip("Tube radius, m")] public float radius = 3.6f;
    [Tooltip("Set by the tutorial: no see-through when this returns true for the cursor ray (locked bays)")]
    public static System.Func<Ray, bool> block;

    void Update() {
        var m = Mouse.current;
        // Camera.main is looked up again only while no camera is set.
        if (cam == null) cam = Camera.main;
        bool on = m != null && cam != null;
        if (on) {
            var ray = cam.ScreenPointToRay(m.position.ReadValue());
            // a point 100 m along the cursor ray
            Shader.SetGlobalVector(HoverPos, ray.origin + ray.direction * 100f);
            // The position is still sent while blocked; only the flag goes off.
            if (block != null && block(ray)) on = false;
        }
        Shader.SetGlobalFloat(HoverOn, on ? 1f : 0f);
        // The radius is pushed every frame, so changes in the Inspector take effect live.
        Shader.SetGlobalFloat(HoverRadius, radius);
    }

    /// <summary>
    /// These are global shader values; without this the walls would stay open after the component
    /// is gone.
    /// </summary>
    void OnDisable() { Shader.SetGlobalFloat(HoverOn, 0f); }
}
