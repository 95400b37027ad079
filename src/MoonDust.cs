/*
 * Spawns count billboarded dust sprites around the saucer in Start and keeps each one's ground
 * position in a Puff record. Each Update moves a puff by a sine sway along its own axis. Within
 * the disk radius it adds an outward push plus the saucer's velocity, and that push then decays
 * exponentially. Height comes from the saucer's map plus a hop. Puffs that drift past 1.1 times
 * the radius are placed again in the outer ring.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

// Puffs of lunar dust drifting a ways off the ferry. Slow back-and-forth sway,
// pushed away under and near the disk, settling once clear of it.
public class MoonDust : MonoBehaviour
{
    public Saucer saucer;
    public Sprite[] sprites;
    public Material material;
    public int count = 70;
    [Tooltip("Puffs live within this distance of the ferry, m")] public float radius = 320f;
    [Tooltip("No puffs spawn closer than this to the ferry, m")] public float clearRadius = 45f;
    public Vector2 scaleRange = new Vector2(1.6f, 2.8f);
    [Tooltip("Back-and-forth drift speed, m/s")] public float driftSpeed = 1.2f;
    [Tooltip("Push from under the disk, m/s²")] public float blowAccel = 30f;
    [Tooltip("How fast blown puffs settle back to drifting, 1/s")] public float damping = 0.8f;
    public Color tint = new Color(1f, 1f, 1f, 0.85f);

    /// <summary>
    /// pos holds ground x/z; vel is only the blown velocity, kept apart from the sway; size is the
    /// sprite's scaled height, used to lift it off the ground.
    /// </summary>
    class Puff
    {
        public Transform t, sprite;
        public Vector2 pos, vel, axis;
        public float phase, freq, size, hop, roll;
    }

    readonly List<Puff> puffs = new List<Puff>();
    /// <summary>
    /// Fixed seed, so every run gives the same layout.
    /// </summary>
    Random rnd = new Random(5);

    /// <summary>
    /// Uniform float from a up to b.
    /// </summary>
    float R(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }

    void Start()
    {
        // Without sprites or a saucer no puffs are made, and Update then loops over an empty list.
        if (sprites == null || sprites.Length == 0 || saucer == null) return;
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Puff");
            go.transform.SetParent(transform, false);
            go.AddComponent<Billboard>().tilt = 1f;
            var s = new GameObject("Sprite");
            s.transform.SetParent(go.transform, false);
            var sr = s.AddComponent<SpriteRenderer>();
            // Sprites are reused in turn when there are fewer sprites than puffs.
            sr.sprite = sprites[i % sprites.Length];
            sr.sharedMaterial = material;
            sr.color = tint;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
            var p = new Puff { t = go.transform, sprite = s.transform };
            Place(p, true);
            puffs.Add(p);
        }
    }

    void Place(Puff p, bool anywhere)
    {
        Vector3 sp = saucer.transform.position;
        float a = R(0, Mathf.PI * 2);
        // The square root of a uniform value spreads puffs evenly by area: with 45 and 320 the
        // value lies in 0.0198..1, so d lies in 45..320. Respawns land at 85-100% of the radius,
        // 272..320 m.
        float d = anywhere ? Mathf.Sqrt(R(clearRadius * clearRadius / (radius * radius), 1f)) * radius
                           : R(radius * 0.85f, radius);
        p.pos = new Vector2(sp.x + Mathf.Cos(a) * d, sp.z + Mathf.Sin(a) * d);
        p.vel = Vector2.zero;
        float dir = R(0, Mathf.PI * 2);
        p.axis = new Vector2(Mathf.Cos(dir), Mathf.Sin(dir));
        p.phase = R(0, 6.28f);
        p.freq = R(0.15f, 0.35f);
        float scale = R(scaleRange.x, scaleRange.y);
        p.t.localScale = Vector3.one * scale;
        var sr = p.sprite.GetComponent<SpriteRenderer>();
        p.size = sr.sprite.bounds.size.y * scale;
        p.roll = R(0, 360f);
        p.hop = 0f;
    }

    void Update()
    {
        if (saucer == null) return;
        float dt = Time.deltaTime, t = Time.time;
        Vector3 sp = saucer.transform.position;
        Vector2 sp2 = new Vector2(sp.x, sp.z);
        Vector2 wind = new Vector2(saucer.velocity.x, saucer.velocity.z);
        var cam = Camera.main;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;
        // The push zone reaches 2 m past the disk edge.
        float under = saucer.diskRadius + 2f;

        foreach (var p in puffs)
        {
            Vector2 rel = p.pos - sp2;
            float d = rel.magnitude;
            // At the defaults a puff respawns beyond 352 m; the 10% margin keeps puffs at the rim
            // from being placed again at once.
            if (d > radius * 1.1f) { Place(p, false); continue; }

            // The ferry pushes the dust away the moment it gets close
            Vector2 sway = p.axis * (Mathf.Sin(t * p.freq * Mathf.PI * 2f + p.phase) * driftSpeed);
            if (d < under)
            {
                // A random direction when the puff sits on the centre, avoiding division by zero.
                Vector2 away = d > 0.01f ? rel / d : (Vector2)UnityEngine.Random.insideUnitCircle.normalized;
                p.vel += (away * blowAccel + wind * 2f) * dt; // the disk also flings it along its own motion
                // Under the disk the hop rises toward 2.5 m at 6 m/s; once clear, it sinks back at
                // 2 m/s.
                p.hop = Mathf.MoveTowards(p.hop, 2.5f, 6f * dt);
            }
            else p.hop = Mathf.MoveTowards(p.hop, 0f, 2f * dt);
            // Frame-rate independent decay: with damping 0.8, about 45% of the blown speed is left
            // after one second.
            p.vel = Vector2.Lerp(p.vel, Vector2.zero, 1f - Mathf.Exp(-damping * dt));

            Vector2 vel = p.vel + sway;
            p.pos += vel * dt;
            float h = saucer.map != null ? saucer.map.Height(p.pos.x, p.pos.y) : 0f;
            // Lifts the puff by 0.42 of its height above the ground; without a map the ground is
            // at 0.
            p.t.position = new Vector3(p.pos.x, h + p.size * 0.42f + p.hop, p.pos.y);

            // rolling forward, faster while blown
            float along = Vector3.Dot(new Vector3(vel.x, 0, vel.y), right);
            // Rolls like a wheel whose radius is half the puff's height, at least 0.5 m, driven by
            // speed along the camera's right, so blown puffs spin faster.
            p.roll -= along / Mathf.Max(0.5f, p.size * 0.5f) * Mathf.Rad2Deg * dt;
            p.sprite.localRotation = Quaternion.Euler(0, 0, p.roll);
        }
    }
}
