using UnityEngine;

/// <summary>
/// A unit cube wrapped in a spritesheet grid of <see cref="columns"/> by <see cref="rows"/> cells: the front face
/// samples <see cref="frontCell"/>, the other five faces <see cref="sideCell"/>. The mesh is built here, also in the editor.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter))]
public class AtlasBox : MonoBehaviour
{
    public int columns = 3;
    public int rows = 2;
    public Vector2Int frontCell = new Vector2Int(0, 0);
    public Vector2Int sideCell = new Vector2Int(1, 0);
    [Tooltip("Inset from cell edges, in fractions of a cell (avoids bleeding of neighbours)")]
    public float inset = 0.004f;

    Mesh mesh;

    void OnEnable()
    {
        Build();
    }

    void OnDestroy()
    {
        if (mesh == null) return;
        // The editor path needs DestroyImmediate because Destroy is not allowed outside play mode.
        if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
    }

    public void Build()
    {
        if (mesh == null)
            mesh = new Mesh { name = "AtlasBox", hideFlags = HideFlags.HideAndDontSave };
        var verts = new Vector3[24];
        var normals = new Vector3[24];
        var uvs = new Vector2[24];
        var tris = new int[36];
        // per face: normal plus the tangent/bitangent spanning it
        (Vector3 n, Vector3 u, Vector3 v)[] faces =
        {
            (Vector3.forward, Vector3.left, Vector3.up),    // front  +z
            (Vector3.back, Vector3.right, Vector3.up),      // back   -z
            (Vector3.right, Vector3.forward, Vector3.up),   // right  +x
            (Vector3.left, Vector3.back, Vector3.up),       // left   -x
            (Vector3.up, Vector3.right, Vector3.forward),   // top    +y
            (Vector3.down, Vector3.right, Vector3.back),    // bottom -y
        };
        for (int f = 0; f < 6; f++)
        {
            var (n, u, v) = faces[f];
            var cell = f == 0 ? frontCell : sideCell;
            // Columns or rows of zero give infinite UVs, so both must be at least 1.
            float cw = 1f / columns, ch = 1f / rows;
            // Inset 0.004 on a 3 column sheet narrows cell 0 to u 0.00133..0.332.
            float u0 = (cell.x + inset) * cw, u1 = (cell.x + 1 - inset) * cw;
            // cell rows count from the top of the sheet, UV v grows upwards
            float v1 = 1f - (cell.y + inset) * ch, v0 = 1f - (cell.y + 1 - inset) * ch;
            var c = n * 0.5f;
            int i = f * 4;
            verts[i + 0] = c - u * 0.5f - v * 0.5f; uvs[i + 0] = new Vector2(u0, v0);
            verts[i + 1] = c + u * 0.5f - v * 0.5f; uvs[i + 1] = new Vector2(u1, v0);
            verts[i + 2] = c + u * 0.5f + v * 0.5f; uvs[i + 2] = new Vector2(u1, v1);
            verts[i + 3] = c - u * 0.5f + v * 0.5f; uvs[i + 3] = new Vector2(u0, v1);
            for (int k = 0; k < 4; k++) normals[i + k] = n;
            // triangles face outward however the corners are wound
            bool cw2 = Vector3.Dot(Vector3.Cross(verts[i + 1] - verts[i + 0], verts[i + 2] - verts[i + 0]), n) > 0;
            int t = f * 6;
            if (cw2) { tris[t] = i; tris[t + 1] = i + 1; tris[t + 2] = i + 2; tris[t + 3] = i; tris[t + 4] = i + 2; tris[t + 5] = i + 3; }
            else { tris[t] = i; tris[t + 1] = i + 2; tris[t + 2] = i + 1; tris[t + 3] = i; tris[t + 4] = i + 3; tris[t + 5] = i + 2; }
        }
        // Clear first so assigning new arrays never meets stale triangle indices.
        mesh.Clear();
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
