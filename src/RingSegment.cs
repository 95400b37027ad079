/*
 * Builds a procedural mesh for a ring sector from the public radius, angle, height and thickness
 * fields. It puts the mesh on the MeshFilter and, when addCollider is set, on a MeshCollider.
 * Rebuild runs on enable and whenever it is called, refilling one hidden mesh that OnDestroy
 * frees. Build emits each face as a Quad, which stamps the current faceMask into the second UV set
 * and lets Tri choose the triangle winding from the normals. ContainsLocal and ClampLocal test
 * points in local space against the same radii and angles.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Procedural wedge of a ring disk: an arc sector with top and bottom faces,
/// outer and inner walls, and end caps when the sector is not a full circle.
///
/// Angles: degrees, 0 = +X, counter-clockwise viewed from above (+Y).
/// Distances and thickness are in meters. Set in inspector or at runtime,
/// then call Rebuild().
/// </summary>
[ExecuteAlways, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class RingSegment : MonoBehaviour
{
    public float innerRadius = 0.6f;
    public float outerRadius = 1.0f;
    public float startAngle = 0f;
    public float endAngle = 360f;
    public float topY = 0f;
    public float thickness = 0.6f;

    [Tooltip("Meters covered by one texture tile")]
    public float uvTileSize = 8f;
    public bool addCollider = true;

    [Tooltip("Weights can be dropped here")] public bool acceptsWeights;
    [Tooltip("Weights here tilt and move the disk")] public bool isWorkBay;

    [Header("Walls: room lights per side (rendering-layer bits; 0 = old facing test, 1 = no room light)")]
    public int innerFaceLayers;
    public int outerFaceLayers;

    readonly List<Vector3> v = new List<Vector3>();
    readonly List<Vector3> n = new List<Vector3>();
    readonly List<Vector2> uv = new List<Vector2>();
    readonly List<int> t = new List<int>();
    readonly List<Vector2> uv2 = new List<Vector2>();
    Mesh mesh;
    /// <summary>
    /// Quad copies this into uv2.x of each new vertex. Build sets it to a wall's layer bits around
    /// that wall and back to 0 afterwards, so every other face carries 0.
    /// </summary>
    float faceMask;

    public float Span => endAngle - startAngle;
    /// <summary>
    /// Spans within 0.01° of 360 count as closed: Build adds no end caps, and the point queries
    /// skip their angle test.
    /// </summary>
    public bool IsFull => Span >= 359.99f;

    void OnEnable() => Rebuild();

    /// <summary>
    /// The mesh is created with HideAndDontSave, so it is not freed with the object. In edit mode
    /// it needs DestroyImmediate.
    /// </summary>
    void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }

    public void Rebuild()
    {
        if (mesh == null)
        {
            mesh = new Mesh { name = "RingSegment", hideFlags = HideFlags.HideAndDontSave };
        }
        Build(mesh);
        GetComponent<MeshFilter>().sharedMesh = mesh;

        var mc = GetComponent<MeshCollider>();
        if (addCollider)
        {
            if (mc == null) mc = gameObject.AddComponent<MeshCollider>();
            // Clearing first makes the collider rebuild from the refilled mesh instead of keeping
            // its old shape for the same reference.
            mc.sharedMesh = null;
            mc.sharedMesh = mesh;
        }
        else if (mc != null)
        {
            if (Application.isPlaying) Destroy(mc);
            else DestroyImmediate(mc);
        }
    }

    void Build(Mesh m)
    {
        v.Clear(); n.Clear(); uv.Clear(); t.Clear(); uv2.Clear(); faceMask = 0f;

        // Spans of zero or less become 0.1° and spans over 360 become 360. Slices are about 3°
        // each, with at least 4: a 90° span gives 30 slices, and a 5° span gives max(4, 2) = 4.
        float span = Mathf.Clamp(Span, 0.1f, 360f);
        int segs = Mathf.Max(4, Mathf.CeilToInt(span / 3f));   // ~3° per arc slice
        float top = topY, bot = topY - thickness;
        float ri = Mathf.Max(0f, innerRadius), ro = Mathf.Max(ri + 0.01f, outerRadius);
        // k turns meters into texture tiles: uvTileSize 8 gives k = 0.125, so 8 m of surface spans
        // one tile.
        float k = 1f / Mathf.Max(0.01f, uvTileSize);

        for (int i = 0; i < segs; i++)
        {
            float a0 = (startAngle + span * i / segs) * Mathf.Deg2Rad;
            float a1 = (startAngle + span * (i + 1) / segs) * Mathf.Deg2Rad;
            Vector3 d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
            Vector3 d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
            Vector3 up = Vector3.up;

            // Top face
            Vector3 A = d0 * ri + up * top, B = d0 * ro + up * top, C = d1 * ro + up * top, D = d1 * ri + up * top;
            Quad(A, B, C, D, up, up, up, up, Planar(A, k), Planar(B, k), Planar(C, k), Planar(D, k));

            // Bottom face
            A = d0 * ri + up * bot; B = d0 * ro + up * bot; C = d1 * ro + up * bot; D = d1 * ri + up * bot;
            Quad(A, B, C, D, -up, -up, -up, -up, Planar(A, k), Planar(B, k), Planar(C, k), Planar(D, k));

            // Outer wall (radially outward)
            faceMask = outerFaceLayers;
            // Walls map u to arc length (angle in radians times radius) and v to height. The
            // normals d0 and d1 point radially, so shading is smooth around the ring.
            Quad(d0 * ro + up * bot, d0 * ro + up * top, d1 * ro + up * top, d1 * ro + up * bot,
                 d0, d0, d1, d1,
                 new Vector2(a0 * ro, bot) * k, new Vector2(a0 * ro, top) * k,
                 new Vector2(a1 * ro, top) * k, new Vector2(a1 * ro, bot) * k);

            // Inner wall (radially inward)
            faceMask = innerFaceLayers;
            if (ri > 1e-3f)
                Quad(d0 * ri + up * bot, d0 * ri + up * top, d1 * ri + up * top, d1 * ri + up * bot,
                     -d0, -d0, -d1, -d1,
                     new Vector2(a0 * ri, bot) * k, new Vector2(a0 * ri, top) * k,
                     new Vector2(a1 * ri, top) * k, new Vector2(a1 * ri, bot) * k);
            faceMask = 0f;
        }

        // Radial ends of an open sector
        if (!IsFull)
        {
            // End caps face away from the sector: toward decreasing angle at the start and toward
            // increasing angle at the end.
            Cap(startAngle, ri, ro, top, bot, -1f, k);
            Cap(startAngle + span, ri, ro, top, bot, +1f, k);
        }

        m.Clear();
        m.SetVertices(v);
        m.SetNormals(n);
        m.SetUVs(0, uv);
        m.SetUVs(1, uv2);   // x = room-light mask for this face
        m.SetTriangles(t, 0);
        m.RecalculateBounds();
        m.RecalculateTangents();
    }

    static Vector2 Planar(Vector3 p, float k) => new Vector2(p.x, p.z) * k;

    void Cap(float angDeg, float ri, float ro, float top, float bot, float sign, float k)
    {
        float a = angDeg * Mathf.Deg2Rad;
        Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        Vector3 outward = new Vector3(-d.z, 0f, d.x) * sign;
        Vector3 up = Vector3.up;
        Quad(d * ri + up * bot, d * ro + up * bot, d * ro + up * top, d * ri + up * top,
             outward, outward, outward, outward,
             new Vector2(ri, bot) * k, new Vector2(ro, bot) * k, new Vector2(ro, top) * k, new Vector2(ri, top) * k);
    }

    /// <summary>
    /// Adds four vertices with their normals, UVs and faceMask, then the triangles (a,b,c) and
    /// (a,c,d). The summed normals tell Tri which way the face must point.
    /// </summary>
    void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
              Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
              Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
    {
        int b0 = v.Count;
        v.Add(a); v.Add(b); v.Add(c); v.Add(d);
        n.Add(na); n.Add(nb); n.Add(nc); n.Add(nd);
        uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
        for (int i = 0; i < 4; i++) uv2.Add(new Vector2(faceMask, 0f));
        Vector3 face = na + nb + nc + nd;
        Tri(b0, b0 + 1, b0 + 2, face);
        Tri(b0, b0 + 2, b0 + 3, face);
    }

    void Tri(int i0, int i1, int i2, Vector3 face)
    {
        Vector3 cross = Vector3.Cross(v[i1] - v[i0], v[i2] - v[i0]);
        // With an inner radius of 0, both inner corners of a top or bottom quad meet at the
        // center, so one triangle per slice is dropped here.
        if (cross.sqrMagnitude < 1e-10f) return;          // zero-area sliver
        // Winding is flipped to agree with the intended normal, so callers may list corners in
        // either order.
        if (Vector3.Dot(cross, face) < 0f) { int tmp = i1; i1 = i2; i2 = tmp; }
        t.Add(i0); t.Add(i1); t.Add(i2);
    }

    // Angle of the local point from startAngle, in [0, 360).
    float RelAngle(Vector3 p) => Mathf.Repeat(Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg - startAngle, 360f);

    public bool ContainsLocal(Vector3 p)
    {
        float r = new Vector2(p.x, p.z).magnitude;
        if (r < innerRadius || r > outerRadius) return false;
        return IsFull || RelAngle(p) <= Span;
    }

    /// <summary>
    /// Moves p into the sector inset by margin and keeps p.y. If the margin leaves no radial room,
    /// both radius limits become the mid radius.
    /// </summary>
    public Vector3 ClampLocal(Vector3 p, float margin)
    {
        float r = new Vector2(p.x, p.z).magnitude;
        float lo = innerRadius + margin, hi = outerRadius - margin;
        if (lo > hi) { lo = hi = (innerRadius + outerRadius) * 0.5f; }
        float cr = Mathf.Clamp(r, lo, hi);
        float a = Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg;
        if (!IsFull)
        {
            float rel = RelAngle(p);
            // This is the angle that margin subtends at the clamped radius, capped at half the
            // span so the clamp range never inverts. For example, margin 0.5 at radius 1 gives
            // 30°.
            float mAng = Mathf.Min(Mathf.Asin(Mathf.Clamp01(margin / Mathf.Max(cr, 0.01f))) * Mathf.Rad2Deg, Span * 0.5f);
            // Outside the sector, the angle snaps to the nearer edge. With start 0 and span 90, a
            // point at 300° is 210° past the end but 60° before the start, so rel becomes 0.
            if (rel > Span) rel = (rel - Span < 360f - rel) ? Span : 0f;   // nearer boundary
            rel = Mathf.Clamp(rel, mAng, Span - mAng);
            a = startAngle + rel;
        }
        else if (r < 1e-4f) a = 0f;
        float ra = a * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(ra) * cr, p.y, Mathf.Sin(ra) * cr);
    }
}
