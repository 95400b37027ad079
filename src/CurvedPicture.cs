using UnityEngine;

// A picture bent along a circular arc, so it can hang on a curving wall instead of a flat quad.
// The mesh is built on enable, also in the editor.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class CurvedPicture : MonoBehaviour
{
    public float radius = 8.93f;
    public float centerAngle = 315f;
    [Tooltip("Width along the arc, m")] public float width = 6.6f;
    public float bottom = 0.2f;
    public float height = 4.05f;
    public bool faceOutward = true;
    public int steps = 32;

    Mesh mesh;

    void OnEnable()  { Build(); }

    void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }

    public void Build()
    {
        if (mesh == null)
            mesh = new Mesh { name = "CurvedPicture", hideFlags = HideFlags.HideAndDontSave };

        // The vertices are placed in the parent's space around its origin, so the transform is
        // reset on every build; any offset, turn or scale set on this object is overwritten.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;

        // Arc angle in degrees from arc length over radius: 6.6 m on radius 8.93 gives 0.739 rad,
        // about 42.3 degrees; the radius floor of 0.01 keeps a zero radius from dividing by zero.
        float arc = width / Mathf.Max(0.01f, radius) * Mathf.Rad2Deg;

        // Two vertices, bottom and top, per step boundary; steps must be at least 1, or t divides
        // by zero and the mesh has no triangles.
        Vector3[] v = new Vector3[(steps + 1) * 2];
        Vector3[] n = new Vector3[v.Length];
        Vector2[] uv = new Vector2[v.Length];
        int[] tri = new int[steps * 6];

        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            // Facing outward the sweep runs from the low angle up, so u runs left to right for a
            // viewer outside the circle; facing inward it runs from the high angle down.
            float a = (faceOutward ? centerAngle - arc * 0.5f + arc * t
                                   : centerAngle + arc * 0.5f - arc * t) * Mathf.Deg2Rad;
            Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));

            v[i * 2 + 0] = outward * radius + Vector3.up * bottom;
            v[i * 2 + 1] = outward * radius + Vector3.up * (bottom + height);
            n[i * 2 + 0] = n[i * 2 + 1] = faceOutward ? outward : -outward;
            uv[i * 2 + 0] = new Vector2(t, 0f);
            uv[i * 2 + 1] = new Vector2(t, 1f);
        }

        for (int i = 0, k = 0; i < steps; i++)
        {
            int bl = i * 2, tl = i * 2 + 1, br = i * 2 + 2, tr = i * 2 + 3;
            // The winding is chosen from the geometry, so the front face agrees with the normals
            // whichever way the sweep runs.
            bool frontFacing = Vector3.Dot(Vector3.Cross(v[br] - v[bl], v[tl] - v[bl]), n[bl]) > 0f;
            if (frontFacing)
            {
                tri[k++] = bl; tri[k++] = br; tri[k++] = tl;
                tri[k++] = tl; tri[k++] = br; tri[k++] = tr;
            }
            else
            {
                tri[k++] = bl; tri[k++] = tl; tri[k++] = br;
                tri[k++] = tl; tri[k++] = tr; tri[k++] = br;
            }
        }

        mesh.Clear();
        mesh.vertices = v;
        mesh.normals = n;
        mesh.uv = uv;
        mesh.triangles = tri;
        mesh.RecalculateBounds();

        // The mesh is hidden and not saved with the scene, so it is rebuilt on each enable rather
        // than stored.
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
