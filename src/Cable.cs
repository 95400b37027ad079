using UnityEngine;
using System.Collections.Generic;

// A tube of `radius` with `sides` faces running through `points` (local, top end
// first), rebuilt into a mesh by Build() whenever the component is enabled.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class Cable : MonoBehaviour
{
    public List<Vector3> points = new List<Vector3>(); // room-local, top end first
    public float radius = 0.075f;
    public int sides = 8;

    Mesh mesh;

    void OnEnable() { Build(); }

    void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
    }

    public void Build()
    {
        if (mesh == null)
            mesh = new Mesh { name = "Cable", hideFlags = HideFlags.HideAndDontSave };
        mesh.Clear();
        int n = points.Count;
        // With fewer than two points the filter still gets the mesh, which is now empty, so no
        // stale tube stays on screen.
        if (n < 2) { GetComponent<MeshFilter>().sharedMesh = mesh; return; }

        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var tris = new List<int>();

        Vector3 prevN = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            // End points use a one-sided difference. A repeated point gives a zero tangent and a
            // degenerate ring there.
            Vector3 tan = (points[Mathf.Min(i + 1, n - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
            // Parallel transport: twist carries over from the previous frame
            // rather than being re-derived per point, so the cross-section
            // never pops between segments.
            Vector3 u = i == 0
                ? Vector3.Cross(Vector3.up, tan)
                : prevN - tan * Vector3.Dot(prevN, tan);
            // Falls back when the tube runs parallel to up, or when the carried frame lines up
            // with the tangent.
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(Vector3.right, tan);
            u.Normalize();
            prevN = u;
            Vector3 v = Vector3.Cross(tan, u);
            for (int j = 0; j < sides; j++)
            {
                float a = 2f * Mathf.PI * j / sides;
                Vector3 outward = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                verts.Add(points[i] + outward * radius);
                norms.Add(outward);
            }
        }

        // Outward-facing side. Winding is checked per quad against `norms`
        // (always the outward direction per vertex above), since indexing alone
        // can come out inside-out depending on how the ring turns.
        for (int i = 0; i < n - 1; i++)
        for (int j = 0; j < sides; j++)
        {
            int j2 = (j + 1) % sides;
            // a,b are neighbours on ring i and c,d the same pair on ring i+1.
            int a = i * sides + j, b = i * sides + j2, c = (i + 1) * sides + j, d = (i + 1) * sides + j2;
            if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), norms[a]) > 0f)
            { tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c); }
            else
            { tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d); }
        }

        // Flat caps at both ends: a centre vertex fanned to a copy of the end
        // ring, wound to face out along the tube's end direction.
        int[] capRows = { 0, n - 1 };
        for (int ci = 0; ci < 2; ci++)
        {
            int i = capRows[ci];
            // Cap normals point away from the tube along its end segment.
            Vector3 outN = (ci == 0 ? points[0] - points[1] : points[n - 1] - points[n - 2]).normalized;
            int ci0 = verts.Count;
            verts.Add(points[i]);
            norms.Add(outN);
            // Cap rings are duplicates of the end rings, so they carry flat normals while the
            // sides keep smooth ones.
            int ri = verts.Count;
            for (int j = 0; j < sides; j++)
            {
                verts.Add(verts[i * sides + j]);
                norms.Add(outN);
            }
            for (int j = 0; j < sides; j++)
            {
                int a = ri + j, b = ri + (j + 1) % sides;
                if (Vector3.Dot(Vector3.Cross(verts[a] - verts[ci0], verts[b] - verts[ci0]), outN) > 0f)
                { tris.Add(ci0); tris.Add(a); tris.Add(b); }
                else
                { tris.Add(ci0); tris.Add(b); tris.Add(a); }
            }
        }

        // Past 65000 vertices the 16-bit index limit would be reached, so 32-bit indices are used
        // instead.
        mesh.indexFormat = verts.Count > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
