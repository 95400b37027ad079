using System.Collections.Generic;
using UnityEngine;

// Console desk, procedural mesh. Three panels carry pictures (aspect = picture
// height / width, every panel as wide as the desk). Front to back:
//  1. Lower — vertical at z = Depth, from Y=0 up to the lower height.
//  2. Middle — a slanted plane from the top of the lower panel back to z = 0.
//     Its length is the middle height, and its rise = clamp(totalHeight − lower −
//     upper, 0, middle), so Depth = √(middle² − rise²).
//  3. Upper — vertical at z = backGap, from DeskTop = lower + rise up to
//     totalHeight, with a back face that uses mirrored UVs.
// Submesh 3 holds the side caps and the back wall at z = 0.
// Rebuilt on enable.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class ConsoleDesk : MonoBehaviour
{
    public float width = 10f;
    public float totalHeight = 6f;
    [Tooltip("Texture height / width of the lower, middle and upper pictures")]
    public float lowerAspect = 0.23567708f;
    [Tooltip("Texture height / width of the lower, middle and upper pictures")]
    public float middleAspect = 0.25260416f;
    [Tooltip("Texture height / width of the lower, middle and upper pictures")]
    public float upperAspect = 0.21484375f;
    [Tooltip("Gap between the backboard and the wall, m")]
    public float backGap = 0.03f;

    public float Depth { get; private set; }   // z of the front (lower) panel
    public float DeskTop { get; private set; } // height of the top of the middle panel

    Mesh mesh;

    void OnEnable() { Build(); }

    void OnDestroy()
    {
        if (mesh != null)
        {
            // Destroy is deferred and only valid in play mode; in edit mode the mesh must go
            // immediately.
            if (Application.isPlaying) Destroy(mesh);
            else DestroyImmediate(mesh);
        }
    }

    public void Build()
    {
        // HideAndDontSave keeps the generated mesh out of the scene file, which is why OnDestroy
        // frees it by hand.
        if (mesh == null) mesh = new Mesh { name = "ConsoleDesk", hideFlags = HideFlags.HideAndDontSave };

        float hw = width * 0.5f;
        float hL = width * lowerAspect, hM = width * middleAspect, hU = width * upperAspect;
        // The middle panel only climbs what is left after the lower and upper panels, never more
        // than its own length.
        float rise = Mathf.Clamp(totalHeight - hL - hU, 0f, hM); // height gained by the middle panel
        // Clamped at zero so rounding can't take the root of a negative; when rise equals the
        // middle height, depth is 0 and the panel stands vertical.
        float depth = Mathf.Sqrt(Mathf.Max(0f, hM * hM - rise * rise));
        float ySurf = hL + rise;  // top of the middle panel above Y=0
        Depth = depth;
        DeskTop = ySurf;

        // Four submeshes: lower, middle, upper panel pictures, and index 3 for the caps and back
        // wall.
        var mb = new MeshBuilder(4);

        // 1. Lower panel: vertical, at the front
        mb.Quad(0, new Vector3(hw, 0, depth), new Vector3(-hw, 0, depth),
            new Vector3(-hw, hL, depth), new Vector3(hw, hL, depth), Vector3.forward);

        // 2. Middle panel: slanted plane from the top of the lower panel back to z = 0
        Vector3 n2 = Vector3.Cross(new Vector3(-1, 0, 0), new Vector3(0, rise, -depth)).normalized;
        // The cross product's sign depends on operand order, so the normal is forced to face the
        // front (+z).
        if (n2.z < 0) n2 = -n2;
        mb.Quad(1, new Vector3(hw, hL, depth), new Vector3(-hw, hL, depth),
            new Vector3(-hw, ySurf, 0f), new Vector3(hw, ySurf, 0f), n2);

        // 3. Upper panel: vertical, from the desk top up to the total height
        mb.Quad(2, new Vector3(hw, ySurf, backGap), new Vector3(-hw, ySurf, backGap),
            new Vector3(-hw, totalHeight, backGap), new Vector3(hw, totalHeight, backGap), Vector3.forward);

        // 4. Back face of the upper panel, mirrored UVs
        mb.Quad(2, new Vector3(-hw, ySurf, backGap), new Vector3(hw, ySurf, backGap),
            new Vector3(hw, totalHeight, backGap), new Vector3(-hw, totalHeight, backGap), Vector3.back, true);

        // ends (profile side caps)
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s * hw;
            // Side cap profile: floor back, floor front, top of the lower panel, desk top at the
            // back.
            mb.Quad(3, new Vector3(x, 0, 0), new Vector3(x, 0, depth),
                new Vector3(x, hL, depth), new Vector3(x, ySurf, 0), new Vector3(s, 0, 0));
        }
        // back wall
        mb.Quad(3, new Vector3(-hw, 0, 0), new Vector3(hw, 0, 0),
            new Vector3(hw, ySurf, 0), new Vector3(-hw, ySurf, 0), Vector3.back);

        mb.Apply(mesh);
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    // Triangle collector by submeshes with flat normals.
    class MeshBuilder
    {
        readonly List<int>[] t;
        readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();

        public MeshBuilder(int sub)
        {
            t = new List<int>[sub];
            for (int i = 0; i < sub; i++) t[i] = new List<int>();
        }

        public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, bool flipU = false)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            // Every corner gets the face normal, so the faces shade flat with hard edges.
            for (int j = 0; j < 4; j++) n.Add(normal);
            // flipU mirrors U so the back face of the upper panel doesn't read reversed.
            float u0 = flipU ? 1f : 0f, u1 = flipU ? 0f : 1f;
            uv.Add(new Vector2(u0, 0)); uv.Add(new Vector2(u1, 0));
            uv.Add(new Vector2(u1, 1)); uv.Add(new Vector2(u0, 1));
            // winding to the normal
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0)
            {
                t[sub].Add(i);     t[sub].Add(i + 1); t[sub].Add(i + 2);
                t[sub].Add(i);     t[sub].Add(i + 2); t[sub].Add(i + 3);
            }
            else
            {
                t[sub].Add(i);     t[sub].Add(i + 2); t[sub].Add(i + 1);
                t[sub].Add(i);     t[sub].Add(i + 3); t[sub].Add(i + 2);
            }
        }

        public void Apply(Mesh m)
        {
            m.Clear();
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.subMeshCount = t.Length;
            for (int i = 0; i < t.Length; i++) m.SetTriangles(t[i], i);
            m.RecalculateBounds();
        }
    }
}
