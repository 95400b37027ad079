using System.Collections.Generic;
using UnityEngine;

// Haze puffs strewn over the island: puff pictures from one atlas, each on its own quad that is
// always turned to the camera, so a puff reads as a clump of dust.
//
// The field is a grid around the saucer: cells of `cell` metres, one puff per cell, at a random
// offset, scale, sway axis, phase and roll taken from the cell's coordinates — reproducible, so a
// cell that scrolls into range again shows the same puff. Only `radius` metres out are kept, so
// the scene holds a constant number of quads.
//
// Puffs under the saucer's hull are not drawn.
public class DustSea : MonoBehaviour
{
    public Saucer saucer;
    [Tooltip("Atlas of all puff pictures")] public Texture2D atlas;
    [Tooltip("Per picture: atlas rect (x, y, w, h in 0..1)")] public Vector4[] rects;
    [Tooltip("Per picture: size in metres at scale 1")] public Vector2[] sizes;
    public Material material;

    [Tooltip("One puff per cell, m")] public float cell = 7f;
    [Tooltip("Puffs are kept within this distance of the ferry, m")] public float radius = 220f;
    [Tooltip("Random shift inside the cell (share of the cell)")] public float jitter = 0.9f;
    public Vector2 scaleRange = new Vector2(1.6f, 2.6f);
    [Tooltip("Centre height above the ground, share of the puff height")] public float lift = 0.42f;
    [Tooltip("Sway along a random axis, m")] public float sway = 0.8f;
    public Vector2 swayPeriod = new Vector2(4f, 8f);
    public int seed = 11;

    struct Puff
    {
        public Vector3 pos;
        public Vector2 axis;
        public Vector2 size;
        public float phase;
        public float freq;
        public float roll;
        public int pic;
    }

    readonly Dictionary<long, Puff> live = new Dictionary<long, Puff>();
    readonly List<long> drop = new List<long>();
    readonly List<(float d, Matrix4x4 m, Vector4 uv)> draw = new List<(float, Matrix4x4, Vector4)>();
    Vector2Int lastCell = new Vector2Int(int.MinValue, int.MinValue);
    float nextRebuild;
    Mesh quad;
    MaterialPropertyBlock mpb;
    const int Batch = 1023;
    readonly Matrix4x4[] mats = new Matrix4x4[Batch];
    readonly Vector4[] uvs = new Vector4[Batch];

    /// <summary>
    /// x fills the high 32 bits and z the low 32; the uint cast stops a negative z from
    /// sign-extending over x.
    /// </summary>
    static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

    // A fixed hash in 0..1, so a cell always hands out the same puff.
    float Hash(int x, int z, int s)
    {
        // Integer overflow wraps here and is part of the mix; each salt s gives an independent
        // value for the same cell.
        int h = x * 374761393 + z * 668265263 + (seed + s) * 2147483;
        h = (h ^ (h >> 13)) * 1274126177;
        // Keeps the low 24 bits, which a float holds exactly, and scales them into 0..1.
        return ((h ^ (h >> 16)) & 0xffffff) / (float)0xffffff;
    }

    // Puffs are kept to inside the map's field; off it there are none.
    bool InField(float x, float z)
    {
        return saucer.map == null || saucer.map.InField(x, z, 0f);
    }

    void Awake()
    {
        quad = new Mesh { name = "DustQuad" };
        quad.vertices = new[] {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(-0.5f, 0.5f, 0),  new Vector3(0.5f, 0.5f, 0) };
        quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        mpb = new MaterialPropertyBlock();
    }

    void LateUpdate()
    {
        if (saucer == null || atlas == null || material == null || rects == null || rects.Length == 0) return;

        Vector3 ship = saucer.transform.position;
        Vector2Int cc = new Vector2Int(Mathf.FloorToInt(ship.x / cell), Mathf.FloorToInt(ship.z / cell));
        // Rebuilt when the saucer enters a new cell and at least every 0.25 s, so field changes
        // under a still saucer are still picked up.
        if (cc != lastCell || Time.time >= nextRebuild)
        {
            Rebuild(cc, new Vector2(ship.x, ship.z));
            lastCell = cc;
            nextRebuild = Time.time + 0.25f;
        }

        Camera cam = Camera.main;
        if (cam == null) return;
        Quaternion look = cam.transform.rotation;
        Vector3 camPos = cam.transform.position;
        float t = Time.time;

        draw.Clear();
        float cull = saucer.diskRadius;
        foreach (Puff s in live.Values)
        {
            float ox = s.pos.x - ship.x, oz = s.pos.z - ship.z;
            if (ox * ox + oz * oz < cull * cull) continue;          // under the hull
            float off = Mathf.Sin(t * s.freq + s.phase) * sway;
            Vector3 pos = new Vector3(s.pos.x + s.axis.x * off, s.pos.y, s.pos.z + s.axis.y * off);
            // The camera rotation makes every quad face the view; the roll about the view axis
            // varies the look of repeated pictures.
            Matrix4x4 m = Matrix4x4.TRS(pos, look * Quaternion.Euler(0, 0, s.roll),
                                        new Vector3(s.size.x, s.size.y, 1f));
            draw.Add((((pos - camPos)).sqrMagnitude, m, rects[s.pic]));
        }
        // Further first: the nearer puff alpha-blends over the one behind it.
        draw.Sort((x, y) => y.d.CompareTo(x.d));

        mpb.SetTexture("_MainTex", atlas);
        RenderParams rp = new RenderParams(material) {
            matProps = mpb, shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows = false,
            worldBounds = new Bounds(ship, Vector3.one * (radius * 2.5f)) };
        // Instances go out in batches of up to 1023 per call; each batch's UV rects are set in the
        // same block just before it is drawn.
        for (int i = 0; i < draw.Count; i += Batch)
        {
            int n = Mathf.Min(Batch, draw.Count - i);
            for (int k = 0; k < n; k++) { mats[k] = draw[i + k].m; uvs[k] = draw[i + k].uv; }
            mpb.SetVectorArray("_UVRect", uvs);
            Graphics.RenderMeshInstanced(rp, quad, 0, mats, n, 0);
        }
    }

    void Rebuild(Vector2Int c, Vector2 ship)
    {
        // With radius 220 and cell 7 the span is 32 cells each way, a 65 by 65 grid checked
        // against the circle.
        int span = Mathf.CeilToInt(radius / cell);
        float r2 = radius * radius;
        drop.Clear();
        foreach (KeyValuePair<long, Puff> kv in live)
        {
            Vector3 p = kv.Value.pos;
            // ship is a Vector2 of world x and z, so its y component holds z.
            float ox = p.x - ship.x, oz = p.z - ship.y;
            // Puffs are dropped only beyond 1.1 times the squared radius, about 5% further out
            // than they are added, so puffs on the edge do not churn on small moves.
            if (ox * ox + oz * oz > r2 * 1.1f || !InField(p.x, p.z)) drop.Add(kv.Key);
        }
        foreach (long k in drop) live.Remove(k);

        for (int dx = -span; dx <= span; dx++)
            for (int dz = -span; dz <= span; dz++)
            {
                int gx = c.x + dx, gz = c.y + dz;
                long key = Key(gx, gz);
                if (live.ContainsKey(key)) continue;
                // Cell centre plus a jitter of up to half of jitter of a cell either way: with
                // jitter 0.9 and cell 7 the shift is within about ±3.15 m.
                float x = (gx + 0.5f + (Hash(gx, gz, 1) - 0.5f) * jitter) * cell;
                float z = (gz + 0.5f + (Hash(gx, gz, 2) - 0.5f) * jitter) * cell;
                float ox = x - ship.x, oz = z - ship.y;
                if (ox * ox + oz * oz > r2) continue;
                if (!InField(x, z)) continue;
                live[key] = Make(gx, gz, x, z);
            }
    }

    Puff Make(int gx, int gz, float x, float z)
    {
        // The Min guards a hash of exactly 1, which would index one past the last picture.
        int pic = Mathf.Min(rects.Length - 1, (int)(Hash(gx, gz, 3) * rects.Length));
        float s = Mathf.Lerp(scaleRange.x, scaleRange.y, Hash(gx, gz, 4));
        // sizes is indexed by picture, so it needs at least as many entries as rects.
        Vector2 size = sizes[pic] * s;
        float h = saucer.map != null ? saucer.map.Height(x, z) : 0f;
        float a = Hash(gx, gz, 5) * Mathf.PI * 2f;
        return new Puff {
            pic = pic, size = size,
            pos = new Vector3(x, h + size.y * lift, z),
            axis = new Vector2(Mathf.Cos(a), Mathf.Sin(a)),
            phase = Hash(gx, gz, 6) * 6.28f,
            freq = 2f * Mathf.PI / Mathf.Lerp(swayPeriod.x, swayPeriod.y, Hash(gx, gz, 7)),
            roll = Hash(gx, gz, 8) * 360f };
    }
}
