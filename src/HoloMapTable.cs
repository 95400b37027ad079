using UnityEngine;

/// The wardroom's holographic map table: a flat hologram strip laid over the band
/// between two radii, showing the towers spread along it. Waves run from one tower
/// after another in a loop; verified towers are flagged for the shader. The
/// background scrolls with the ship's world position.
///
/// The mesh spans the band between the two radii: hologram coord (x = arc length,
/// y = distance across the band), so the shader needs no trig.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class HoloMapTable : MonoBehaviour
{
    public const int MaxTowers = 16;
    [Tooltip("Ship root whose world position scrolls the background image")]
    public Transform mover;
    public float innerRadius = 12.2f;
    public float outerRadius = 15.8f;
    public float startAngle = 63f;
    public float endAngle = 207f;
    public float height = 2.5f;
    public float scrollScale = 1f;
    [Header("Towers (placeholders until the map has real ones)")]
    public System.Collections.Generic.List<Tower> towers = new System.Collections.Generic.List<Tower>();
    [Tooltip("Seconds between waves (each from the next tower)")]
    public float waveInterval = 2f;
    [Tooltip("Wave speed over the hologram, m/s")]
    public float waveSpeed = 9f;
    [Tooltip("Map margin around the towers, fraction of their spread")]
    public float margin = 0.1f;

    Mesh mesh;
    MaterialPropertyBlock mpb;
    readonly Vector4[] towerData = new Vector4[MaxTowers];
    float arcLength, width;     // mesh extents, for the shader

    void OnEnable() { Rebuild(); }

    void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }

    float MidRadius => (innerRadius + outerRadius) * 0.5f;

    /// Lay the strip over the band between the two radii, at the given height.
    public void Rebuild()
    {
        // HideAndDontSave keeps the generated mesh out of the scene file and the hierarchy;
        // OnDestroy frees it.
        if (mesh == null)
            mesh = new Mesh { name = "HoloMapTable", hideFlags = HideFlags.HideAndDontSave };
        // Re-anchor first: the strip is built directly in its parent's space.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        float sweep = endAngle - startAngle;
        // About one segment per 2° of sweep, at least 4: the default 144° gives 72 segments.
        int segs = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(sweep) / 2f));
        // UV x is the arc length along the middle radius, so waves travel in metres: 144° at 14 m
        // ≈ 35.2 m.
        arcLength = Mathf.Abs(sweep) * Mathf.Deg2Rad * MidRadius;
        width = outerRadius - innerRadius;
        var v = new Vector3[(segs + 1) * 2];
        var n = new Vector3[v.Length];
        var uv = new Vector2[v.Length];
        var idx = new int[segs * 6];
        for (int i = 0; i <= segs; i++)
        {
            float f = (float)i / segs;
            float a = (startAngle + sweep * f) * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            v[i * 2] = dir * innerRadius + Vector3.up * height;
            v[i * 2 + 1] = dir * outerRadius + Vector3.up * height;
            n[i * 2] = n[i * 2 + 1] = Vector3.up;
            uv[i * 2] = new Vector2(arcLength * f, 0f);
            uv[i * 2 + 1] = new Vector2(arcLength * f, width);
        }
        for (int i = 0; i < segs; i++)
        {
            int b = i * 2, q = i * 6;
            // Two triangles per quad between rings i and i+1; inner vertices are even, outer
            // vertices are odd. Wound to face up for an increasing sweep.
            idx[q] = b; idx[q + 1] = b + 3; idx[q + 2] = b + 1;
            idx[q + 3] = b; idx[q + 4] = b + 2; idx[q + 5] = b + 3;
        }
        mesh.Clear();
        mesh.vertices = v;
        mesh.normals = n;
        mesh.uv = uv;
        mesh.triangles = idx;
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
        Apply();
    }

    void LateUpdate() { Apply(); }

    static readonly int PanelSize = Shader.PropertyToID("_PanelSize");
    static readonly int Scroll = Shader.PropertyToID("_Scroll");
    static readonly int TowersId = Shader.PropertyToID("_Towers");
    static readonly int TowerCount = Shader.PropertyToID("_TowerCount");
    static readonly int WaveParams = Shader.PropertyToID("_WaveParams");

    /// Map a ship-local XZ position onto the strip (arc, depth) — for placing pins.
    public Vector2 MapToStrip(Vector2 worldXZ, Vector2 min, Vector2 max)
    {
        // Tower z maps along the arc and x across the band; a point outside [min,max] is clamped
        // to the strip edge.
        float arc = Mathf.InverseLerp(min.y, max.y, worldXZ.y) * arcLength;
        float w = Mathf.InverseLerp(min.x, max.x, worldXZ.x) * width;
        return new Vector2(arc, w);
    }

    void Apply()
    {
        var mr = GetComponent<MeshRenderer>();
        mpb ??= new MaterialPropertyBlock();
        mr.GetPropertyBlock(mpb);
        mpb.SetVector(PanelSize, new Vector4(arcLength, width, 0f, 0f));
        // The background scrolls with the ship's world position.
        var mpos = mover != null ? mover.position : Vector3.zero;
        mpb.SetVector(Scroll, new Vector4(mpos.x * scrollScale, mpos.z * scrollScale, 0f, 0f));

        // Towers past MaxTowers are dropped because the shader array has a fixed size of 16.
        int n = Mathf.Min(towers.Count, MaxTowers);
        // map extent over the towers (ship-local XZ)
        var lo = new Vector2(float.MaxValue, float.MaxValue);
        var hi = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < n; i++)
        {
            lo = Vector2.Min(lo, towers[i].worldXZ);
            hi = Vector2.Max(hi, towers[i].worldXZ);
        }
        var span = hi - lo;
        // With one tower, or towers in a line, the span would be zero; a minimum of 1 m keeps
        // InverseLerp away from dividing by zero.
        span.x = Mathf.Max(span.x, 1f); span.y = Mathf.Max(span.y, 1f);   // 1-tower guard
        lo -= span * margin; hi += span * margin;
        for (int i = 0; i < MaxTowers; i++)
        {
            if (i < n)
            {
                var p = MapToStrip(towers[i].worldXZ, lo, hi);
                towerData[i] = new Vector4(p.x, p.y, towers[i].verified ? 1f : 0f, 1f);
            }
            else towerData[i] = Vector4.zero;
        }
        mpb.SetVectorArray(TowersId, towerData);
        mpb.SetFloat(TowerCount, n);
        mpb.SetVector(WaveParams, new Vector4(waveInterval, waveSpeed, 0f, 0f));
        mr.SetPropertyBlock(mpb);
    }

    [System.Serializable]
    public class Tower
    {
        public Vector2 worldXZ;     // ship-local
        public bool verified;
    }
}
