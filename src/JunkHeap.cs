/*
 * Builds a heap-shaped heightfield mesh over an annular sector between innerRadius and
 * outerRadius. The sector runs from wallAngle to an end angle that is either the constant
 * roomAngle or, at each radius, the value of a curve. HeightAt combines a profile, which falls
 * along the angle and near the radial edges, with stepped two-octave Perlin noise. Build resets
 * the transform, samples HeightAt on a grid with about cell spacing in both arc and radius, gives
 * UVs across the real X-Z bounds, winds the triangles upward and recalculates the normals. It runs
 * on enable in the editor and at play time, and can be called again after fields change.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Lunar junk dump along the inner wall of the ship: from the wall angle it spreads
/// toward the room, flattening toward its end, with lumps from two octaves of
/// Perlin noise, stepped into clods. Built as a grid mesh on the CPU.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class JunkHeap : MonoBehaviour
{
    public float innerRadius = 20f;
    public float outerRadius = 29f;
    /// <summary>
    /// Both angles are in degrees in the object's X-Z plane.
    /// </summary>
    [Tooltip("Angle at the wall the heap leans on")] public float wallAngle = 180.5f;
    [Tooltip("Angle where the heap ends toward the room")] public float roomAngle = 197f;
    [Tooltip("Optional: end angle by radius (e.g. along bench backs); empty = roomAngle")]
    public AnimationCurve roomAngleByRadius = new AnimationCurve();
    public float maxHeight = 3f;
    [Tooltip("Size of the lumps, m")] public float lump = 1.1f;
    public int seed = 1;
    /// <summary>
    /// Target grid spacing in meters, both along the arc and across the radius.
    /// </summary>
    public float cell = 0.25f;

    private Mesh mesh;

    private void OnEnable()
    {
        Build();
    }

    private void OnDestroy()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }

    private float Noise(float x, float z, float s)
    {
        // The seed moves the sampling origin, so each seed gives a different lump pattern.
        return Mathf.PerlinNoise(x / s + seed * 13.1f, z / s + seed * 7.3f);
    }

    private float RoomAngleAt(float r)
    {
        if (roomAngleByRadius == null || roomAngleByRadius.length <= 0) return roomAngle;
        return roomAngleByRadius.Evaluate(r);
    }

    public float HeightAt(float r, float a)
    {
        float span = RoomAngleAt(r) - wallAngle;
        // 0 at the wall and 1 at the room end; dividing by the signed span also handles an end
        // angle below wallAngle.
        float along = Mathf.Clamp01((a - wallAngle) / span);
        float radial = Mathf.InverseLerp(innerRadius, outerRadius, r);
        // Ramps from 0 to 1 over the first and last sixth of the radial range: radial 0.1 gives
        // 0.6.
        float edge = Mathf.Min(Mathf.Min(radial, 1f - radial) * 6f, 1f);
        // The 0.35 floor keeps the heap from falling to zero at the inner and outer radii; near
        // the wall in mid-radius, profile is about 1.
        float profile = Mathf.Clamp01(1f - along * along) * Mathf.Clamp01(edge + 0.35f);
        float rad = a * Mathf.Deg2Rad;
        float x = Mathf.Cos(rad) * r, z = Mathf.Sin(rad) * r;
        // Broad lumps at 2.5 times lump size weighted 0.6, plus detail at lump size weighted 0.4.
        float n = Noise(x, z, lump * 2.5f) * 0.6f + Noise(x, z, lump) * 0.4f;
        // lunar clods: stepped quantization
        n = Mathf.Floor(n * 6f) / 6f;
        // Noise 0 gives 35 % and noise 1 gives 115 % of maxHeight times the profile.
        float h = maxHeight * profile * Mathf.Lerp(0.35f, 1.15f, n);
        // Forced to zero at and past the room end so that edge meets the floor.
        return along >= 1f ? 0f : Mathf.Max(0f, h);
    }

    public void Build()
    {
        if (mesh == null)
        {
            mesh = new Mesh { name = "JunkHeap", hideFlags = HideFlags.HideAndDontSave };
        }
        // Vertices come straight from radius and angle, so an identity transform puts the heap in
        // the parent's frame.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        float rMid = (innerRadius + outerRadius) * 0.5f;
        // Default: 9 m / 0.25 gives 36 rows.
        int rows = Mathf.Max(2, Mathf.CeilToInt((outerRadius - innerRadius) / cell));
        float span = Mathf.Max(Mathf.Abs(RoomAngleAt(innerRadius) - wallAngle),
            Mathf.Abs(RoomAngleAt(outerRadius) - wallAngle),
            Mathf.Abs(RoomAngleAt(rMid) - wallAngle));
        // Columns come from the widest of three sampled spans at the mid radius: 16.5 degrees at
        // 24.5 m is about 7.06 m, giving 29 columns.
        int cols = Mathf.Max(2, Mathf.CeilToInt(span * Mathf.Deg2Rad * rMid / cell));
        var verts = new Vector3[(rows + 1) * (cols + 1)];
        var uvs = new Vector2[verts.Length];
        var tris = new int[rows * cols * 6];
        // UV normalized over the TRUE x,z bounds (not the radial frame) -> no stretching on steep walls
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        // First pass only finds the X-Z bounds used for the UVs in the second pass.
        for (int i = 0; i <= cols; i++)
        {
            for (int j = 0; j <= rows; j++)
            {
                float r = Mathf.Lerp(innerRadius, outerRadius, (float)j / rows);
                float a = Mathf.Lerp(wallAngle, RoomAngleAt(r), (float)i / cols) * Mathf.Deg2Rad;
                var p = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }
        for (int i = 0; i <= cols; i++)
        {
            for (int j = 0; j <= rows; j++)
            {
                float r = Mathf.Lerp(innerRadius, outerRadius, (float)j / rows);
                // Each radius runs its own wall-to-end span, so the grid follows a curved end
                // edge.
                float a = Mathf.Lerp(wallAngle, RoomAngleAt(r), (float)i / cols);
                float rad = a * Mathf.Deg2Rad;
                float x = Mathf.Cos(rad) * r, z = Mathf.Sin(rad) * r;
                // Column-major layout: each column holds rows + 1 vertices running outward in
                // radius.
                int idx = i * (rows + 1) + j;
                // Lifted 1 cm so the heap's zero-height edges sit just above the floor.
                verts[idx] = new Vector3(x, HeightAt(r, a) + 0.01f, z);
                uvs[idx] = new Vector2(Mathf.InverseLerp(min.x, max.x, x), Mathf.InverseLerp(min.y, max.y, z));
            }
        }
        int t = 0;
        for (int i = 0; i < cols; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                // b is the next radius, c the next column, dd the diagonal corner.
                int a = i * (rows + 1) + j, b = a + 1, c = a + rows + 1, dd = c + 1;
                // wind triangles so the top normals face UP regardless of mirroring
                if (Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).y > 0f)
                {
                    tris[t++] = a; tris[t++] = b; tris[t++] = c;
                    tris[t++] = b; tris[t++] = dd; tris[t++] = c;
                }
                else
                {
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = dd;
                }
            }
        }
        mesh.Clear();
        // 32-bit indices only for dense meshes
        mesh.indexFormat = verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris;
        // Normals follow the winding chosen above, so they point upward.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
