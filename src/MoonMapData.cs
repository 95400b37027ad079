/*
 * Holds one map region as data and turns it into a terrain height function and a collision solver.
 * Generate fills the crater and mountain lists from the seed by rejection sampling. Height then
 * adds Perlin bumps, a hashed grid of small craters, the listed craters and the mountains (listed
 * plus spawned) into one value per (x, z). Obstacles and Resolve use the same lists to push a
 * moving point out of blocking features and back inside the drifting field band. The runtime
 * fields are not serialized, so ResetRuntime has to run before each run, and Resolve rewrites the
 * hit flags on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// One region of the moon: where the ground is high, where there are craters, your start.
// Everything is flat on the terrain plane (x,z); the ferry flies above. Procedural:
// Generate() fills the lists from a seed, and you may then tweak the assets by hand.
[CreateAssetMenu(menuName = "Saucer/Moon Map")]
public class MoonMapData : ScriptableObject
{
    /// <summary>
    /// Serializable records so the generated lists are stored in the asset; pos lies on the terrain
    /// plane, with its y component holding world z.
    /// </summary>
    [Serializable] public class Crater { public Vector2 pos; public float radius = 100f; }
    [Serializable] public class Mountain { public Vector2 pos; public float radius = 250f; public float height = 50f; }

    [Tooltip("Field centre line at the start: distance along field east from the world origin, m")]
    public float fieldCenter;
    [Tooltip("Big craters block the ferry")]
    public bool cratersBlock;

    /// <summary>
    /// Seeds both Generate's System.Random and the noise offsets and small-crater hashes in Height,
    /// so changing it reshapes the whole surface, not only the lists.
    /// </summary>
    public int seed = 7;
    public List<Crater> craters = new List<Crater>();
    public List<Mountain> mountains = new List<Mountain>();

    [Header("Terminator field (the ferry stays inside)")]
    public bool bounded = true;
    [Tooltip("Field north, degrees clockwise from world +Z (45 = the recon bay diagonal)")] public float fieldAngle = 45f;
    [Tooltip("Field width, light (west) edge to dark (east) edge, m")] public float fieldWidth = 600f;
    [Tooltip("The field moves west, m/s")] public float fieldSpeed = 40f;
    /// <summary>
    /// FieldCenterNow subtracts this from fieldCenter, so a growing value moves the band toward
    /// negative Across, the light west side.
    /// </summary>
    [NonSerialized] public float fieldShift;
    /// <summary>
    /// Mountains added at runtime: AllMountains folds them into Height and Obstacles, but Generate
    /// never touches them.
    /// </summary>
    [NonSerialized] public List<Mountain> spawned = new List<Mountain>();
    /// <summary>
    /// Set by Resolve on each call, true when any entry of Obstacles pushed the point, including
    /// craters when cratersBlock is on.
    /// </summary>
    [NonSerialized] public bool lastHitMountain;
    /// <summary>
    /// True only when the push came from the east (dark) edge of the band, not the west one.
    /// </summary>
    [NonSerialized] public bool lastHitDarkEdge;

    // Call at the start of every run: the field drift and spawned mountains are per-run.
    public void ResetRuntime()
    {
        fieldShift = 0f;
        if (spawned == null) spawned = new List<Mountain>(); else spawned.Clear();
    }

    [Header("Look")]
    public float bumpHeight = 1f;
    [Header("Look")]
    public float bumpScale = 140f;
    [Tooltip("Grid of small (drivable) craters, m")] public float smallCraterCell = 70f;
    [Range(0f, 1f)] public float smallCraterChance = 0.45f;
    public float smallCraterMaxRadius = 14f;
    [Tooltip("Height of the ground around the ferry is kept under this (the disk floats above)")] public float drivableMax = 1.6f;

    // The terminator field: a band turned by this angle, along [north axis, angle from +z], across.
    public Vector3 FieldNorth { get { float a = fieldAngle * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)); } }
    /// <summary>
    /// Perpendicular to FieldNorth, turned 90° clockwise seen from above: at angle 0, north is +Z
    /// and east is +X; at 45, east is (0.707, 0, -0.707).
    /// </summary>
    public Vector3 FieldEast { get { float a = fieldAngle * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)); } }
    /// <summary>
    /// Across and Along are dot products with unit axes, so they give signed distances in metres
    /// from the world origin along each axis.
    /// </summary>
    public float Across(float x, float z) { Vector3 e = FieldEast; return x * e.x + z * e.z; }
    public float Along(float x, float z) { Vector3 n = FieldNorth; return x * n.x + z * n.z; }
    // The field centre line now, after the drift.
    public float FieldCenterNow { get { return fieldCenter - fieldShift; } }
    /// <summary>
    /// A positive margin shrinks the allowed half-width: with width 600 and margin 50, points up to
    /// 250 m either side of FieldCenterNow pass. When unbounded, every point passes.
    /// </summary>
    public bool InField(float x, float z, float margin = 0f)
    {
        return !bounded || Mathf.Abs(Across(x, z) - FieldCenterNow) <= fieldWidth * 0.5f - margin;
    }
    // A point given along the field axes, m.
    public Vector2 FieldPoint(float along, float across)
    {
        Vector3 n = FieldNorth, e = FieldEast;
        // Inverse of Along and Across: the axes are orthonormal, so Along of the result returns
        // along, and Across returns across.
        return new Vector2(n.x * along + e.x * across, n.z * along + e.z * across);
    }

    /// <summary>
    /// Lazily yields the listed mountains, then the spawned ones; a null spawned list is skipped.
    /// </summary>
    IEnumerable<Mountain> AllMountains()
    {
        foreach (Mountain m in mountains) yield return m;
        if (spawned != null) foreach (Mountain m in spawned) yield return m;
    }

    // --- procedural generation ---
    public void Generate(Rect area, Vector2 start, float clearRadius, int craterCount, int mountainCount)
    {
        // Seeded, so the same seed, area and counts give the same lists.
        System.Random rnd = new System.Random(seed);
        // Uniform float in [a, d).
        float R(float a, float d) { return a + (float)rnd.NextDouble() * (d - a); }
        craters.Clear(); mountains.Clear();
        // Caps the attempts, so a crowded area or a large clearRadius ends with fewer features
        // than asked instead of looping forever.
        int guard = 0;
        while (mountains.Count < mountainCount && guard++ < 5000)
        {
            Mountain m = new Mountain { pos = new Vector2(R(area.xMin, area.xMax), R(area.yMin, area.yMax)),
                                        radius = R(160f, 420f), height = R(30f, 85f) };
            bool bad = Vector2.Distance(m.pos, start) < clearRadius + m.radius;
            // Mountains may overlap by up to 10% of their summed radii: two 200 m peaks need
            // centres at least 360 m apart.
            bad |= mountains.Exists(o => Vector2.Distance(o.pos, m.pos) < (o.radius + m.radius) * 0.9f);
            if (!bad) mountains.Add(m);
        }
        guard = 0;
        while (craters.Count < craterCount && guard++ < 10000)
        {
            Crater c = new Crater { pos = new Vector2(R(area.xMin, area.xMax), R(area.yMin, area.yMax)),
                                    radius = R(50f, 240f) };
            // Craters keep their 1.6×radius rim clear of the start circle and of every mountain
            // disk, and stay 30% beyond touching each other.
            bool bad = Vector2.Distance(c.pos, start) < clearRadius + c.radius * 1.6f;
            bad |= craters.Exists(o => Vector2.Distance(o.pos, c.pos) < (o.radius + c.radius) * 1.3f);
            bad |= mountains.Exists(o => Vector2.Distance(o.pos, c.pos) < o.radius + c.radius * 1.6f);
            if (!bad) craters.Add(c);
        }
    }

    // --- the map formula ---
    // height of the surface over (x, z)
    public float Height(float x, float z)
    {
        float h = 0f;
        // Large-scale noise of roughly ±bumpHeight, offset by the seed so different seeds give
        // different bumps.
        h += (Mathf.PerlinNoise(x / bumpScale + seed * 3.1f, z / bumpScale + seed * 1.7f) - 0.5f) * 2f * bumpHeight;
        // Finer octave at 0.3 of the scale and a quarter of the amplitude each way, with fixed
        // offsets that do not depend on the seed.
        h += (Mathf.PerlinNoise(x / (bumpScale * 0.3f) + 11f, z / (bumpScale * 0.3f) - 5f) - 0.5f) * bumpHeight * 0.5f;

        // small craters: deterministic grid, drivable
        int gx = Mathf.FloorToInt(x / smallCraterCell), gz = Mathf.FloorToInt(z / smallCraterCell);
        // Checks the 3×3 cells around the point. A crater centred in a neighbour cell can reach
        // over, because centres sit in the inner 60% of a cell and influence extends to
        // 1.6×radius.
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                int cx = gx + i, cz = gz + j;
                // A cell holds a crater only when its hash is at most smallCraterChance, so about
                // that fraction of cells have one.
                if (Hash(cx, cz, seed) > smallCraterChance) continue;
                float px = (cx + 0.2f + 0.6f * Hash(cx, cz, seed + 1)) * smallCraterCell;
                float pz = (cz + 0.2f + 0.6f * Hash(cx, cz, seed + 2)) * smallCraterCell;
                // Radius runs from 3 m to smallCraterMaxRadius; depth is 12% of it capped at 1.2
                // m, and the rim is 4% capped at 0.4 m.
                float r = Mathf.Lerp(3f, smallCraterMaxRadius, Hash(cx, cz, seed + 3));
                float dist = Mathf.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                if (dist < r * 1.6f)
                    h += CraterProfile(dist, r, Mathf.Min(r * 0.12f, 1.2f), Mathf.Min(r * 0.04f, 0.4f));
            }

        // Clamps only the noise and small craters; big craters and mountains are added afterwards
        // and are not limited.
        h = Mathf.Min(h, drivableMax);

        foreach (Crater c in craters)
        {
            float dist = Vector2.Distance(new Vector2(x, z), c.pos);
            // Depth is 18% of the radius up to 30 m, and the rim is 5% plus 2 m up to 12 m, so a
            // 100 m crater is 18 m deep with a 7 m rim.
            if (dist < c.radius * 1.6f)
                h += CraterProfile(dist, c.radius, Mathf.Min(c.radius * 0.18f, 30f), Mathf.Min(c.radius * 0.05f + 2f, 12f));
        }

        foreach (Mountain m in AllMountains())
        {
            float dist = Vector2.Distance(new Vector2(x, z), m.pos);
            if (dist >= m.radius) continue;
            // t falls from 1 at the peak to 0 at the radius, and t² gives a smooth bell: at half
            // radius t is 0.75, so the height is 0.5625 of full before the edge factor.
            float t = 1f - (dist / m.radius) * (dist / m.radius);
            // A factor of about 0.75 to 1.25 roughens the slopes; offsetting the noise by the
            // mountain's position gives each mountain its own pattern.
            float edge = 0.75f + 0.5f * Mathf.PerlinNoise(x / 60f + m.pos.x, z / 60f + m.pos.y);
            h += m.height * t * t * edge;
        }
        return h;
    }

    // Height from these lists only, on top of the given ground (small craters and noise excluded).
    public float BigFeatureHeight(float x, float z, List<Crater> cs, List<Mountain> ms, float ground)
    {
        // Uses the same crater and mountain formulas as Height, but over the passed lists and a
        // caller-given base level.
        float h = ground;
        foreach (Crater c in cs)
        {
            float dist = Vector2.Distance(new Vector2(x, z), c.pos);
            if (dist < c.radius * 1.6f)
                h += CraterProfile(dist, c.radius, Mathf.Min(c.radius * 0.18f, 30f), Mathf.Min(c.radius * 0.05f + 2f, 12f));
        }
        foreach (Mountain m in ms)
        {
            float dist = Vector2.Distance(new Vector2(x, z), m.pos);
            if (dist >= m.radius) continue;
            float t = 1f - (dist / m.radius) * (dist / m.radius);
            float edge = 0.75f + 0.5f * Mathf.PerlinNoise(x / 60f + m.pos.x, z / 60f + m.pos.y);
            h += m.height * t * t * edge;
        }
        return h;
    }
    public IEnumerable<Mountain> AllMountainsPublic() { return AllMountains(); }

    /// <summary>
    /// Tests only the listed big craters; the default 1.05 counts points just past the radius,
    /// while the rim reaches 1.6×radius.
    /// </summary>
    public bool InCrater(float x, float z, float scale = 1.05f)
    {
        foreach (Crater c in craters)
            if (Vector2.Distance(new Vector2(x, z), c.pos) < c.radius * scale) return true;
        return false;
    }

    /// <summary>
    /// Integer hash of a cell and a salt into [0, 1]. unchecked lets the products wrap, and keeping
    /// 24 bits gives steps of about 6e-8.
    /// </summary>
    static float Hash(int x, int y, int s)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + s * 2147483;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }

    /// <summary>
    /// Radial profile with t = d/R: -depth at the centre, rising to +rim at t = 1 and easing to 0
    /// at t = 1.6. With depth 18, rim 7 and t = 0.5, this gives -13.5 + 0.44 = -13.06.
    /// </summary>
    static float CraterProfile(float d, float R, float depth, float rim)
    {
        float t = d / R;
        if (t < 1f) return -depth * (1f - t * t) + rim * t * t * t * t;
        if (t < 1.6f)
        {
            // u maps t from 1..1.6 to 0..1, so the outer slope starts at the rim height and
            // flattens to zero.
            float u = (t - 1f) / 0.6f;
            return rim * (1f - u) * (1f - u);
        }
        return 0f;
    }

    // Everything the ferry cannot go over.
    public IEnumerable<(Vector2 pos, float rad)> Obstacles()
    {
        // Craters block with 15% extra radius, and mountains with only 75% of theirs, leaving each
        // mountain's outer quarter passable.
        if (cratersBlock)
            foreach (Crater c in craters) yield return (c.pos, c.radius * 1.15f);
        foreach (Mountain m in AllMountains()) yield return (m.pos, m.radius * 0.75f);
    }
    // Pushes the ferry (point + speed) out of the obstacles and back into the field,
    // cancelling the part of the speed that points into what was hit.
    // Returns whether anything was hit.
    public bool Resolve(ref Vector3 pos, ref Vector3 vel, float radius)
    {
        bool hit = false;
        lastHitMountain = false;
        lastHitDarkEdge = false;
        // Each obstacle sees the position already moved by the ones before it.
        foreach (var (c, rad) in Obstacles())
        {
            Vector2 xz = new Vector2(pos.x, pos.z);
            Vector2 away = xz - c;
            float d = away.magnitude, need = rad + radius;
            // Skips points beyond reach, and points almost at the centre where no push direction
            // exists.
            if (d >= need || d < 1e-3f) continue;
            Vector2 n = away / d;
            // Puts the point exactly on the contact circle, rad + radius from the centre.
            xz = c + n * need;
            pos.x = xz.x; pos.z = xz.y;
            hit = true;
            lastHitMountain = true;
            float vn = vel.x * n.x + vel.z * n.y;
            // Removes only the inward part of the velocity; sliding along the edge and moving away
            // are kept.
            if (vn < 0f) { vel.x -= n.x * vn; vel.z -= n.y * vn; }
        }
        if (bounded)
        {
            Vector3 east = FieldEast;
            float across = Across(pos.x, pos.z);
            float fieldNow = FieldCenterNow;
            // The ferry radius narrows the band on both sides, so its edge, not its centre, stays
            // inside.
            float lo = fieldNow - fieldWidth * 0.5f + radius;
            float hi = fieldNow + fieldWidth * 0.5f - radius;
            float push = 0f;
            if (across < lo) push = lo - across;
            else if (across > hi) { push = hi - across; lastHitDarkEdge = true; }
            if (push != 0f)
            {
                pos.x += east.x * push; pos.z += east.z * push;
                hit = true;
                float vn = vel.x * east.x + vel.z * east.z;
                // A negative product means the velocity points against the push, out of the band.
                // For example, push +5 with vn -3 cancels the across component, while vn +3 is
                // kept.
                if (vn * push < 0f) { vel.x -= east.x * vn; vel.z -= east.z * vn; }
            }
        }
        return hit;
    }
}
