/*
 * Awake builds one shared glow quad and two light-and-glow pairs, all hidden. Show and Hide only
 * store or clear the figure and bay references. LateUpdate then reads those references each frame
 * and either places a pair through Place or hides it through Off. The four inspector values above
 * the constants are read when the pair is placed or, for color and intensity, only once in Make.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// Tutorial spotlights: one on a figure, one on a target bay. Each is a downward
/// spot cone along the disk's up axis plus a glow disc on the floor. The light
/// renders only on the lit room's rendering layers (plus two fixed bits).
/// Placed in LateUpdate, after the disk has moved for the frame.
public class TutorialSpot : MonoBehaviour {
    public Saucer saucer;
    public Color color = new Color(1f, 0.95f, 0.82f);
    [Tooltip("Lamp height above the bay floor, m")] public float height = 22f;
    [Tooltip("Added brightness inside the cone")] public float intensity = 1.1f;
    [Tooltip("Lit circle on the figure, radius, m")] public float figureRadius = 3.2f;
    [Tooltip("Floor glow (Saucer/SpotGlow)")] public Material glowMaterial;

    /// <summary>
    /// Extra rendering-layer bits ORed onto every spot's room mask in Place.
    /// </summary>
    const uint FlatBit = 1u << 7, SpotBit = 1u << 9;
    /// <summary>
    /// The glow is parented to this object, not to the light, so Place positions and scales it on
    /// its own.
    /// </summary>
    class Spot { public Light light; public UniversalAdditionalLightData data; public Transform glow; }
    Spot figSpot, baySpot;
    Transform figure; RingSegment bay;
    Mesh disc;

    /// <summary>
    /// A null weight leaves figure null, so the next LateUpdate turns the figure spot off.
    /// </summary>
    public void Show(SaucerWeight w, RingSegment target) {
        figure = w != null ? w.transform : null;
        bay = target;
    }
    public void Hide() { figure = null; bay = null; }

    void Awake() { disc = BuildDisc(); figSpot = Make("Spot_Figure"); baySpot = Make("Spot_Bay"); }

    /// <summary>
    /// Color and intensity are copied here only, so later inspector edits do not reach lights that
    /// already exist. Range is three lamp heights, 66 m for the default 22 m height.
    /// </summary>
    Spot Make(string name) {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var l = go.AddComponent<Light>();
        l.type = LightType.Spot;
        l.color = color; l.intensity = intensity;
        l.range = height * 3f;
        l.shadows = LightShadows.None;
        // An existing data component is reused and one is added only when absent, so each light
        // has exactly one.
        var d = go.GetComponent<UniversalAdditionalLightData>();
        if (d == null) d = go.AddComponent<UniversalAdditionalLightData>();
        var gm = new GameObject("Glow"); gm.transform.SetParent(transform, false);
        gm.AddComponent<MeshFilter>().sharedMesh = disc;
        var mr = gm.AddComponent<MeshRenderer>();
        mr.sharedMaterial = glowMaterial;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        go.SetActive(false); gm.SetActive(false);
        return new Spot { light = l, data = d, glow = gm.transform };
    }

    // quad from -1 to 1 with UVs 0..1, normal up; scaled per spot to the lit radius
    static Mesh BuildDisc() {
        var m = new Mesh { name = "SpotGlow" };
        m.vertices = new[] {
            new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f),
            new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f)
        };
        m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        // With these vertices, the orders 0,2,1 and 1,2,3 each give a cross product pointing along
        // +y.
        m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// Takes the bay renderer's mask with bit 0 cleared. A mask of 5 becomes 4. A mask of 1, or no
    /// renderer, becomes 0 and falls back to 1.
    /// </summary>
    static uint RoomBits(RingSegment seg) {
        if (seg == null) return 0xFFFFu;   // no room: light the lower sixteen layers
        var r = seg.GetComponent<Renderer>();
        uint m = (uint)((r != null ? r.renderingLayerMask : 1) & ~1);
        return m == 0 ? 1u : m;
    }

    void LateUpdate() {
        // Without a saucer or disk, world up is used as the disk axis.
        Vector3 up = saucer != null && saucer.disk != null ? (Vector3)saucer.disk.up : Vector3.up;
        if (figure != null && figure.gameObject.activeInHierarchy) {
            var w = figure.GetComponent<SaucerWeight>();
            var room = figure.GetComponentInParent<RingSegment>();
            // The spot aims at the figure's feet. For a weight of size 2, that point is 1 m below
            // its centre along the disk axis.
            Vector3 floor = figure.position - up * (w != null ? w.size * 0.5f : 0f);
            Place(figSpot, floor, figureRadius, RoomBits(room), up);
        } else Off(figSpot);

        if (bay != null) {
            // A full ring aims at 270°; otherwise the aim is the middle of the arc. A bay from 30°
            // to 90° is lit at 60°.
            float a = (bay.Span >= 359.99f ? 270f : (bay.startAngle + bay.endAngle) * 0.5f) * Mathf.Deg2Rad;
            float em = (bay.innerRadius + bay.outerRadius) * 0.5f;
            Vector3 floor = bay.transform.TransformPoint(
                new Vector3(Mathf.Cos(a) * em, bay.topY, Mathf.Sin(a) * em));
            // The lit radius is half the bay's width, but never less than 4 m. A bay from radius
            // 10 to 16 gives 3, so 4 is used.
            float rad = Mathf.Max(4f, (bay.outerRadius - bay.innerRadius) * 0.5f);
            Place(baySpot, floor, rad, RoomBits(bay), up);
        } else Off(baySpot);
    }

    void Place(Spot s, Vector3 floor, float radius, uint layers, Vector3 up) {
        s.light.gameObject.SetActive(true);
        s.glow.gameObject.SetActive(true);
        s.light.transform.position = floor + up * height;
        // LookRotation points the cone down the disk axis, with world forward as the roll hint.
        s.light.transform.rotation = Quaternion.LookRotation(-up, Vector3.forward);
        // This full cone angle makes the cone's edge reach radius at the floor. A radius of 3.2 at
        // a height of 22 gives 2·atan(0.145) ≈ 16.6°.
        float a = 2f * Mathf.Atan(radius / height) * Mathf.Rad2Deg;
        s.light.spotAngle = a;
        // The 95% inner angle, about 15.7° in that example, keeps the falloff band thin.
        s.light.innerSpotAngle = a * 0.95f;
        s.data.renderingLayers = (RenderingLayerMask)(layers | FlatBit | SpotBit);
        // The glow is lifted 4 cm so it sits just above the floor instead of coinciding with it.
        s.glow.position = floor + up * 0.04f;
        s.glow.rotation = Quaternion.FromToRotation(Vector3.up, up);
        // The quad spans −1..1, so scaling it by radius makes it exactly the lit circle.
        s.glow.localScale = new Vector3(radius, 1f, radius);
    }

    /// <summary>
    /// Checking activeSelf first avoids a SetActive call on every frame while a spot stays hidden.
    /// </summary>
    void Off(Spot s) { if (s.light.gameObject.activeSelf) s.light.gameObject.SetActive(false);
        if (s.glow.gameObject.activeSelf) s.glow.gameObject.SetActive(false); }
}
