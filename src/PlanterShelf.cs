/*
 * Builds a curved bench mesh between two radii over an angular range, with one round sunken pit
 * per slot, and rebuilds it on enable, including in the editor. Rebuild clears the shared vertex
 * and normal lists, then adds the outer, inner and bottom walls, the two end caps and, for each
 * slot, a flat top ring, a pit wall and a pit floor. Quad and Tri append the geometry and wind
 * each triangle towards a given facing. Pit floors go to submesh 1 and everything else to submesh
 * 0, so the soil can take its own material slot.
 */
using System.Collections.Generic;
using UnityEngine;

// The long curved bench in front of the window: a flat band with round pits,
// one per slot along the arc.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class PlanterShelf : MonoBehaviour
{
    public float innerRadius = 19.5f;
    public float outerRadius = 21f;
    public float startAngle = 270f;   // angle from +X towards +Z: 270 = -Z
    public float endAngle   = 309f;
    public float topY = 0.6f;         // top surface height
    public float thickness = 0.35f;
    public int slots = 9;             // pits along the arc
    public float pitRadius = .32f;
    public float pitDepth = 0.12f;

    /// <summary>
    /// Created once and reused by later rebuilds; it is hidden and not saved with the scene.
    /// </summary>
    Mesh mesh;
    readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
    readonly List<int> tSide = new List<int>(), tSoil = new List<int>();

    void OnEnable() { Rebuild(); }
    void OnDestroy()
    {
        if (mesh == null) return;
        // Destroy is not allowed outside play mode, so edit-mode cleanup uses DestroyImmediate.
        if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
    }

    static Vector3 P(float r, float aDeg, float y)
    {
        float a = aDeg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
    }

    // local position of a pit's floor centre, for placing something in it
    public Vector3 SlotPosition(int i)
    {
        // Slot i sits at fraction (i+0.5)/slots of the arc, the same patch centre the pit loop
        // uses. With the defaults (270..309, 9 slots), slot 0 is at 270 + 39·0.5/9 ≈ 272.2°.
        float a = startAngle + (endAngle - startAngle) * (i + 0.5f) / Mathf.Max(1, slots);
        return P((innerRadius + outerRadius) * 0.5f, a, topY - pitDepth);
    }

    // Triangle wound so that it faces along `face`.
    void Tri(List<int> t, int a, int b, int c, Vector3 face)
    {
        Vector3 nrm = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
        // Zero-area triangles have no defined facing, so they are dropped.
        if (nrm.sqrMagnitude < 1e-12f) return;
        // Swapping b and c reverses the winding, which flips the face normal to agree with `face`.
        if (Vector3.Dot(nrm, face) < 0f) { int x = b; b = c; c = x; }
        t.Add(a); t.Add(b); t.Add(c);
    }

    void Quad(List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd)
    {
        // Each quad gets four vertices of its own, so neighbouring faces keep separate normals and
        // show hard edges.
        int i = v.Count;
        v.Add(a); v.Add(b); v.Add(c); v.Add(d);
        n.Add(na); n.Add(nb); n.Add(nc); n.Add(nd);
        Vector3 f = na + nb + nc + nd;
        Tri(t, i, i + 1, i + 2, f);
        Tri(t, i, i + 2, i + 3, f);
    }

    public void Rebuild()
    {
        if (mesh == null) mesh = new Mesh { name = "PlanterShelf", hideFlags = HideFlags.HideAndDontSave };
        v.Clear(); n.Clear(); tSide.Clear(); tSoil.Clear();

        float span = endAngle - startAngle;
        float top = topY, bot = topY - thickness;
        float r1 = innerRadius, r2 = outerRadius;
        // About one segment per 2° of arc, with at least 4; the default 39° span gives 20.
        int segs = Mathf.Max(4, Mathf.CeilToInt(span / 2f));

        // band walls
        for (int k = 0; k < segs; k++)
        {
            float a1 = startAngle + span * k / segs;
            float a2 = startAngle + span * (k + 1) / segs;
            Vector3 rad = P(1, a1, 0);
            // Normals at a1 and a2 point outward along each edge's own radius, so the curved wall
            // shades smoothly.
            Quad(tSide, P(r2, a1, bot), P(r2, a1, top), P(r2, a2, top), P(r2, a2, bot), rad, rad, P(1, a2, 0), P(1, a2, 0));
            Quad(tSide, P(r1, a1, bot), P(r1, a1, top), P(r1, a2, top), P(r1, a2, bot), -rad, -rad, -P(1, a2, 0), -P(1, a2, 0));
            // The band has no plain top face; the top is made entirely of the per-slot rings
            // around the pits.
            Quad(tSide, P(r1, a1, bot), P(r2, a1, bot), P(r2, a2, bot), P(r1, a2, bot), -Vector3.up, -Vector3.up, -Vector3.up, -Vector3.up);
        }
        // ends
        foreach (var e in new[] { (startAngle, -1f), (endAngle, 1f) })
        {
            float a = e.Item1, s = e.Item2;
            // (-sin a, cos a) points towards increasing angle; s = -1 at the start and +1 at the
            // end, so each cap faces away from the band.
            Vector3 nrm = new Vector3(-P(1, a, 0).z, 0, P(1, a, 0).x) * s;
            Quad(tSide, P(r1, a, bot), P(r2, a, bot), P(r2, a, top), P(r1, a, top), nrm, nrm, nrm, nrm);
        }

        // pits: a circle of soil sunk into each slot's patch of the top
        int nSlots = Mathf.Max(1, slots);
        for (int i = 0; i < nSlots; i++)
        {
            float a1 = startAngle + span * i / nSlots;
            float a2 = startAngle + span * (i + 1) / nSlots;
            Vector3 centre = P((r1 + r2) * 0.5f, (a1 + a2) * 0.5f, top);
            const int seg = 8;
            // Closed loop of 32 points around the slot's patch: the inner arc a1→a2, the a2 edge
            // r1→r2, the outer arc back, then the a1 edge back, with 8 points per side.
            var ring = new Vector3[seg * 4];
            for (int k = 0; k < seg; k++)
            {
                float p = k / (float)seg;
                ring[k]           = P(r1, Mathf.Lerp(a1, a2, p), top);
                ring[seg + k]     = P(Mathf.Lerp(r1, r2, p), a2, top);
                ring[2 * seg + k] = P(r2, Mathf.Lerp(a2, a1, p), top);
                ring[3 * seg + k] = P(Mathf.Lerp(r2, r1, p), a1, top);
            }

            float rr = pitRadius;
            var round = new Vector3[seg * 4];
            for (int k = 0; k < seg * 4; k++)
            {
                // Each loop point is pulled towards the centre onto a circle of pitRadius, so rim
                // point k pairs with loop point k. pitRadius must stay under the patch's
                // half-width (0.75 m radially by default), or the top ring folds over.
                Vector3 d = ring[k] - centre; d.y = 0; d.Normalize();
                round[k] = centre + d * rr;
            }
            for (int k = 0; k < seg * 4; k++)
            {
                // Wraps to 0 to close the loop.
                int k2 = (k + 1) % (seg * 4);
                // top surface between the pit's rim and the slot's edge
                Quad(tSide, round[k], ring[k], ring[k2], round[k2], Vector3.up, Vector3.up, Vector3.up, Vector3.up);
                // inner wall going down
                Vector3 a = round[k], b = round[k2];
                Vector3 p2 = a - Vector3.up * pitDepth, b2 = b - Vector3.up * pitDepth;
                // Wall normals point horizontally towards the pit centre.
                Vector3 na2 = centre - a; na2.y = 0; na2.Normalize();
                Vector3 nb2 = centre - b; nb2.y = 0; nb2.Normalize();
                Quad(tSide, p2, a, b, b2, na2, na2, nb2, nb2);
                // floor
                int fb = v.Count;
                // The floor is a fan of triangles from the sunken centre, one per rim segment.
                v.Add(centre - Vector3.up * pitDepth); v.Add(p2); v.Add(b2);
                n.Add(Vector3.up); n.Add(Vector3.up); n.Add(Vector3.up);
                Tri(tSoil, fb, fb + 1, fb + 2, Vector3.up);
            }
        }

        mesh.Clear();
        mesh.SetVertices(v); mesh.SetNormals(n);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(tSide, 0);
        mesh.SetTriangles(tSoil, 1);
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
