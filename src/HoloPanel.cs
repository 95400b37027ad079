/*
 * Builds a vertical strip mesh shaped as a sector of a cylinder around the local Y axis, and sends
 * its shader the panel's size in meters and a scroll offset taken from the mover's world X and Z.
 * Rebuild creates the mesh once, fills it and attaches it to the MeshFilter. LateUpdate calls
 * Apply every frame, so the scroll follows the mover after it has moved. Changing the shape fields
 * takes effect only after Rebuild, because arcLength is recomputed there.
 */
using UnityEngine;

/// <summary>
/// Vertical strip of surface seen through the holo-windows: a cylinder sector
/// standing around the ship, textured with an image that scrolls with the
/// ship's world position.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class HoloPanel : MonoBehaviour
{
    /// <summary>
    /// Also sets which way the vertices run around the arc, so the clockwise triangles face the
    /// same side as the normals and the image is not mirrored.
    /// </summary>
    public bool facingOutward;
    /// <summary>
    /// When null, Apply sends a zero scroll.
    /// </summary>
    [Tooltip("Ship root whose world position scrolls the image")] public Transform mover;
    public float radius = 29.5f;
    /// <summary>
    /// Angles are in degrees, measured from local +X toward +Z.
    /// </summary>
    public float startAngle = 13.5f;
    public float endAngle = 76.5f;
    public float bottomY = 0.375f;
    public float topY = 7.125f;
    [Tooltip("Image meters scrolled per meter of ship travel")] public float scrollScale = 1f;

    private Mesh mesh;
    private MaterialPropertyBlock mpb;
    /// <summary>
    /// Written by Rebuild and read every frame by Apply.
    /// </summary>
    private float arcLength;
    private static readonly int PanelSize = Shader.PropertyToID("_PanelSize");
    private static readonly int Scroll = Shader.PropertyToID("_Scroll");

    private void OnEnable()
    {
        Rebuild();
    }

    private void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }

    public void Rebuild()
    {
        if (mesh == null)
        {
            mesh = new Mesh { name = "HoloPanel", hideFlags = HideFlags.HideAndDontSave };
        }

        float span = endAngle - startAngle;
        // One segment per two degrees, at least four; the default 63 degree span gives 32 segments
        // and 66 vertices.
        int segments = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(span) / 2f));
        var vertices = new Vector3[(segments + 1) * 2];
        var normals = new Vector3[vertices.Length];
        var uvs = new Vector2[vertices.Length];
        var triangles = new int[segments * 6];

        // Default example: 63 degrees times 0.01745 times 29.5 is about 32.4 m.
        arcLength = Mathf.Abs(span) * Mathf.Deg2Rad * radius;
        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            float angle = (facingOutward ? startAngle + span * t : endAngle - span * t) * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float arc = arcLength * t;
            vertices[i * 2] = dir * radius + Vector3.up * bottomY;
            vertices[i * 2 + 1] = dir * radius + Vector3.up * topY;
            normals[i * 2] = normals[i * 2 + 1] = facingOutward ? dir : -dir;
            // UVs are in meters (arc distance, height), not 0 to 1.
            uvs[i * 2] = new Vector2(arc, 0f);
            uvs[i * 2 + 1] = new Vector2(arc, topY - bottomY);
        }

        for (int i = 0; i < segments; i++)
        {
            int bl = i * 2;
            int d = i * 6;
            triangles[d] = bl;
            triangles[d + 1] = bl + 1;
            triangles[d + 2] = bl + 3;
            triangles[d + 3] = bl;
            triangles[d + 4] = bl + 3;
            triangles[d + 5] = bl + 2;
        }

        // Clearing first keeps the old triangles from indexing a smaller new vertex array.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
        Apply();
    }

    private void LateUpdate()
    {
        Apply();
    }

    private void Apply()
    {
        var mr = GetComponent<MeshRenderer>();
        if (mpb == null) mpb = new MaterialPropertyBlock();
        // Reading the block first keeps other properties already set on the renderer.
        mr.GetPropertyBlock(mpb);
        mpb.SetVector(PanelSize, new Vector4(arcLength, topY - bottomY, 0f, 0f));
        var pos = mover != null ? mover.position : Vector3.zero;
        // Only X and Z scroll the image; height is ignored.
        mpb.SetVector(Scroll, new Vector4(pos.x * scrollScale, pos.z * scrollScale, 0f, 0f));
        mr.SetPropertyBlock(mpb);
    }
}
