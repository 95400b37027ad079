/*
 * Streams the MoonMapData height field as square mesh chunks around a followed transform, in play
 * and in the editor. Update builds missing chunks nearest first, capped per frame after the first
 * fill, and destroys chunks well past the load radius. Invalidate drops chunks near an edited spot
 * so the next Update rebuilds them. Build samples map.Height at jittered grid points, emits
 * unshared upward-wound triangles with a per-face crater colour, and adds a child mesh of decal
 * quads. The chunks dictionary owns each chunk object and its meshes, which are freed together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The surface of MoonMapData, built as mesh chunks around a point (the ferry).
// Grid points are jittered sideways and the diagonal of each cell is picked at random;
// every vertex takes the height at its own point.
[ExecuteAlways]
public class MoonTerrain : MonoBehaviour
{
    /// <summary>
    /// One picture in the decal sheet. Its weight counts relative to the sum over all entries, so
    /// weights 1 and 3 draw the second three times as often.
    /// </summary>
    [Serializable]
    public class Decal
    {
        public string name;
        public Rect uv;            // the picture in the sheet, 0..1
        public Vector2 size;       // on the ground, m (rotated at random)
        public float weight = 1f;  // how often it is drawn
    }

    public MoonMapData map;
    public Transform follow;
    public float chunkSize = 200f;
    /// <summary>
    /// Build uses round(chunkSize / cell) cells per side; with the defaults that is 20 cells and
    /// 21×21 grid points.
    /// </summary>
    public float cell = 10f;
    public float loadRadius = 700f;
    public float editorLoadRadius = 400f;
    [Tooltip("Random sideways jitter of grid points, fraction of a cell (less regular facets)")]
    [Range(0f, 0.45f)] public float jitter = 0.3f;
    /// <summary>
    /// Chunk builds per Update in play once the first fill is done; the first fill and edit mode
    /// allow up to 1000.
    /// </summary>
    public int chunksPerFrame = 2;
    public Material material;

    [Header("Decals (pictures lying on the ground)")]
    public Material decalMaterial;
    public uint renderingLayerMask = 1;
    public int decalsPerChunk = 14;
    public List<Decal> decals = new List<Decal>();

    /// <summary>
    /// Keyed by chunk coordinate, floor(position / chunkSize) on x and z; this is the only record
    /// used to free each chunk's meshes.
    /// </summary>
    readonly Dictionary<Vector2Int, GameObject> chunks = new Dictionary<Vector2Int, GameObject>();
    /// <summary>
    /// Lets the first Update of this component fill the whole load area at once.
    /// </summary>
    bool firstFill = true;

    void OnDisable() { Clear(); }

    public void Clear()
    {
        foreach (var kv in chunks)
        {
            if (kv.Value == null) continue;
            foreach (MeshFilter mf in kv.Value.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh) DestroyImmediate(mf.sharedMesh);
            DestroyImmediate(kv.Value);
        }
        chunks.Clear();
        // Also removes any child not tracked by the dictionary.
        for (int i = transform.childCount - 1; i >= 0; i--) DestroyImmediate(transform.GetChild(i).gameObject);
    }

    void Update()
    {
        // Both references must be set, or nothing is built or removed.
        if (map == null || follow == null) return;
        float r = Application.isPlaying ? loadRadius : editorLoadRadius;
        Vector2 c = new Vector2(follow.position.x, follow.position.z);
        // range chunks each way cover the radius: 700 / 200 rounds up to 4, so a 9×9 block of keys
        // is checked.
        int range = Mathf.CeilToInt(r / chunkSize);
        Vector2Int center = new Vector2Int(Mathf.FloorToInt(c.x / chunkSize), Mathf.FloorToInt(c.y / chunkSize));

        // create a few missing chunks, nearest first
        int made = 0;
        List<Vector2Int> candidates = new List<Vector2Int>();
        for (int i = -range; i <= range; i++)
            for (int j = -range; j <= range; j++)
            {
                Vector2Int k = new Vector2Int(center.x + i, center.y + j);
                Vector2 centre = (new Vector2(k.x, k.y) + Vector2.one * 0.5f) * chunkSize;
                // A chunk qualifies when its centre is within r plus 0.75 chunk, slightly more
                // than the half-diagonal of about 0.71, so chunks whose corners reach the circle
                // are included.
                if (Vector2.Distance(centre, c) <= r + chunkSize * 0.75f) candidates.Add(k);
            }
        // Sorted by grid distance to the centre chunk, so the nearest ones are built first when
        // the per-frame cap is hit.
        candidates.Sort((a, b) => (a - center).sqrMagnitude.CompareTo((b - center).sqrMagnitude));
        foreach (Vector2Int k in candidates)
        {
            if (chunks.ContainsKey(k)) continue;
            // made counts only chunks actually built, because existing ones are skipped before the
            // check.
            if (made++ >= (Application.isPlaying && !firstFill ? chunksPerFrame : 1000)) break;
            chunks[k] = Build(k);
        }
        firstFill = false;

        // destroy distant
        List<Vector2Int> dead = new List<Vector2Int>();
        foreach (var kv in chunks)
        {
            Vector2 centre = (new Vector2(kv.Key.x, kv.Key.y) + Vector2.one * 0.5f) * chunkSize;
            // Removal waits until r + 1.5 chunk, beyond the 0.75 used for creation, so a follower
            // moving to and fro near the boundary does not rebuild and destroy the same chunk
            // repeatedly.
            if (Vector2.Distance(centre, c) > r + chunkSize * 1.5f) dead.Add(kv.Key);
        }
        foreach (Vector2Int k in dead)
        {
            GameObject go = chunks[k];
            chunks.Remove(k);
            if (go)
            {
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
                    if (mf.sharedMesh) DestroyImmediate(mf.sharedMesh);
                DestroyImmediate(go);
            }
        }
    }

    // Drop the chunks touching a changed area; Update builds them again.
    public void Invalidate(Vector2 centre, float radius)
    {
        List<Vector2Int> stale = new List<Vector2Int>();
        foreach (var kv in chunks)
        {
            Vector2 c0 = new Vector2(kv.Key.x, kv.Key.y) * chunkSize;
            Vector2 c1 = c0 + Vector2.one * chunkSize;
            // Distance from the centre to the nearest point of the chunk square, found by clamping
            // the centre into it; it is zero inside. The extra cell of margin catches grid points
            // jittered across the edge.
            float d = Vector2.Distance(new Vector2(Mathf.Clamp(centre.x, c0.x, c1.x), Mathf.Clamp(centre.y, c0.y, c1.y)), centre);
            if (d <= radius + cell) stale.Add(kv.Key);
        }
        foreach (Vector2Int k in stale)
        {
            GameObject go = chunks[k];
            chunks.Remove(k);
            if (go)
            {
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
                    if (mf.sharedMesh) DestroyImmediate(mf.sharedMesh);
                DestroyImmediate(go);
            }
        }
    }

    // height at the jittered grid point (ix, iz)
    float H(int ix, int iz)
    {
        Vector2 p = P(ix, iz);
        return map.Height(p.x, p.y);
    }
    Vector2 P(int ix, int iz)
    {
        // Offsets each grid point by up to ±jitter cells in x and z, hashed from its global index,
        // so neighbouring chunks place shared border points identically and meet without seams.
        float jx = Hash(ix, iz, 1) - 0.5f, jz = Hash(ix, iz, 2) - 0.5f;
        return new Vector2((ix + jx * 2f * jitter) * cell, (iz + jz * 2f * jitter) * cell);
    }
    static float Hash(int x, int y, int s)
    {
        unchecked
        {
            // Keeps 16 bits, so results step by 1/65535 and span [0, 1].
            int h = x * 73856093 ^ y * 19349663 ^ s * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }

    GameObject Build(Vector2Int k)
    {
        int n = Mathf.RoundToInt(chunkSize / cell);
        int ox = k.x * n, oz = k.y * n;
        // Row-major (n+1)² grid indexed i*(n+1)+j, where i steps x and j steps z; border rows
        // repeat the neighbour chunk's points.
        Vector3[] g = new Vector3[(n + 1) * (n + 1)];
        for (int i = 0; i <= n; i++)
            for (int j = 0; j <= n; j++)
            {
                Vector2 p = P(ox + i, oz + j);
                g[i * (n + 1) + j] = new Vector3(p.x, map.Height(p.x, p.y), p.y);
            }
        List<Vector3> v = new List<Vector3>(n * n * 6);
        List<int> t = new List<int>(n * n * 6);
        List<Color32> cols = new List<Color32>(n * n * 6);
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                Vector3 a = g[i * (n + 1) + j], b = g[(i + 1) * (n + 1) + j], c = g[i * (n + 1) + j + 1], d = g[(i + 1) * (n + 1) + j + 1];
                // A hash of the global cell index picks which diagonal splits the cell; Tri fixes
                // the winding, so corner order here does not matter.
                if (Hash(ox + i, oz + j, 3) > 0.5f) { Tri(v, t, a, c, b); Tri(v, t, b, c, d); }
                else { Tri(v, t, a, c, d); Tri(v, t, a, d, b); }
                // Visits only the six vertices just added for this cell, three per triangle,
                // giving each face one colour and keeping cols aligned with v.
                for (int q = cols.Count; q < v.Count; q += 3)
                {
                    Vector3 ctr = (v[q] + v[q + 1] + v[q + 2]) / 3f;
                    // The red channel is 255 for faces whose centroid lies within 1.05×radius of a
                    // listed big crater, and 0 otherwise.
                    byte m = (byte)(map.InCrater(ctr.x, ctr.z) ? 255 : 0);
                    Color32 cc = new Color32(m, 0, 0, 255);
                    cols.Add(cc); cols.Add(cc); cols.Add(cc);
                }
            }
        Mesh mesh = new Mesh { name = "MoonChunk", hideFlags = HideFlags.DontSave };
        // Each cell adds 6 vertices, so 32-bit indices are needed only from 105 cells a side (6 ×
        // 105² = 66150).
        mesh.indexFormat = v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.SetColors(cols);
        // No vertex is shared between triangles, so the recalculated normals are per face and the
        // facets shade flat.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject go = new GameObject("Chunk_" + k.x + "_" + k.y) { hideFlags = HideFlags.DontSave };
        // Vertices are in world x and z, so the mesh lines up with the world only while this
        // transform has no offset, rotation or scale.
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.renderingLayerMask = renderingLayerMask;
        BuildDecals(k, go.transform);
        return go;
    }

    // Pictures lying on the ground: only where the surface is flat (no craters, not on a slope).
    void BuildDecals(Vector2Int k, Transform parent)
    {
        if (decalMaterial == null || decals.Count == 0 || decalsPerChunk <= 0) return;
        // Seeded from the chunk key and the map seed, so a rebuilt chunk gets the same decals.
        System.Random rnd = new System.Random(unchecked(k.x * 92821 ^ k.y * 68917 ^ map.seed));
        float total = 0f;
        foreach (Decal d in decals) total += d.weight;
        List<Vector3> v = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> t = new List<int>();
        for (int i = 0; i < decalsPerChunk; i++)
        {
            float cx = (k.x + (float)rnd.NextDouble()) * chunkSize;
            float cz = (k.y + (float)rnd.NextDouble()) * chunkSize;
            // which picture
            float pick = (float)rnd.NextDouble() * total;
            // The last entry is the fallback when float rounding leaves pick just above zero after
            // subtracting every weight.
            Decal decal = decals[decals.Count - 1];
            foreach (Decal d in decals)
            {
                pick -= d.weight;
                // Roulette choice: with weights 1 and 3 (total 4), a pick of 0.5 lands on the
                // first entry and 2.5 on the second.
                if (pick <= 0f) { decal = d; break; }
            }
            float size = 0.8f + (float)rnd.NextDouble() * 0.6f;
            // Every random value is drawn before the rejection checks, so a skipped decal does not
            // shift the ones after it.
            float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
            // only on undisturbed ground
            if (map.InCrater(cx, cz, 1.25f)) continue;
            float h0 = map.Height(cx, cz);
            // Rejects slopes of more than 1.2 m over 3 m, measured only toward +x and +z.
            if (Mathf.Abs(map.Height(cx + 3f, cz) - h0) > 1.2f || Mathf.Abs(map.Height(cx, cz + 3f) - h0) > 1.2f) continue;

            Vector2 half = decal.size * size * 0.5f;
            // u and w are the rotated local axes of the quad; the corners lie at ±half along each.
            Vector2 u = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 w = new Vector2(-u.y, u.x);
            int b = v.Count;
            Vector2[] corner = {
                -u * half.x - w * half.y, u * half.x - w * half.y,
                u * half.x + w * half.y, -u * half.x + w * half.y };
            Vector2[] cuv = {
                new Vector2(decal.uv.xMin, decal.uv.yMin), new Vector2(decal.uv.xMax, decal.uv.yMin),
                new Vector2(decal.uv.xMax, decal.uv.yMax), new Vector2(decal.uv.xMin, decal.uv.yMax) };
            for (int q = 0; q < 4; q++)
            {
                float px = cx + corner[q].x, pz = cz + corner[q].y;
                // Each corner sits 8 cm above the higher of its own ground and the centre's, so
                // the quad stays above the surface at both points.
                v.Add(new Vector3(px, Mathf.Max(map.Height(px, pz), h0) + 0.08f, pz));
                uv.Add(cuv[q]);
            }
            // facing up, whatever the winding
            if (Vector3.Cross(v[b + 1] - v[b], v[b + 2] - v[b]).y > 0f) { t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3); }
            else { t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b + 2); }
        }
        // When every decal is rejected, no mesh or object is made.
        if (v.Count == 0) return;
        Mesh mesh = new Mesh { name = "MoonDecals", hideFlags = HideFlags.DontSave };
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject go = new GameObject("Decals") { hideFlags = HideFlags.DontSave };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = decalMaterial;
        mr.renderingLayerMask = renderingLayerMask;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // triangle with upward-facing normal
    static void Tri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
    {
        // Swaps two corners when the cross product points down, so no face normal has a negative y
        // and RecalculateNormals points every facet upward.
        if (Vector3.Cross(b - a, c - a).y < 0f) { Vector3 s = b; b = c; c = s; }
        int i = v.Count;
        v.Add(a); v.Add(b); v.Add(c);
        t.Add(i); t.Add(i + 1); t.Add(i + 2);
    }
}
