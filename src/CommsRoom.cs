using System.Collections.Generic;
using UnityEngine;

// Comms room: the chairs roll freely on the floor. The horizontal part of gravity in
// the room's frame (the ring's tilt) pushes them, and per-chair friction and drag slow
// them down. A random sideways wobble is added while they roll. They bump into each
// other, the room walls and the table.
// NearestFreeChair / ChooseChair hand chairs to the crew.
// Room and table bounds are polar coordinates in the local xz plane. The room is a ring
// sector r ∈ [wallInner, wallOuter], θ ∈ [wallStartAngle, wallEndAngle]. The table is a
// ring sector r ∈ [tableInner, tableOuter], θ ∈ [tableStart, tableEnd].
public class CommsRoom : MonoBehaviour
{
    public List<Transform> chairs = new List<Transform>(); // free furniture, surface = floor
    [Tooltip("Chair footprint radius, m")]
    public float chairRadius = 0.6f;

    [Header("Room (local polar)")] public float wallInner = 8.9f, wallOuter = 19.1f;
    public float wallStartAngle = 45f;
    public float wallEndAngle = 225f;
    public float sideWallHalf = 0.15f;  // half thickness of a side wall

    [Header("Table (local polar)")] public float tableInner = 11f, tableOuter = 17f, tableStart = 60f, tableEnd = 210f;

    [Header("Physics")]
    [Tooltip("Friction range per chair (random per chair, so they do not move in lockstep)")]
    public Vector2 frictionRange = new Vector2(0.015f, 0.04f);
    [Tooltip("Random sideways wobble while rolling, m/s²")]
    public float wobble = 0.6f;
    public float bounce = 0.1f;
    [Tooltip("Velocity loss per second while rolling")] public float drag = 0.6f;

    [Tooltip("Map hologram whose towers give the signal")]
    public HoloMapTable holoMap;

    /// <summary>Comes from the map hologram (any tower built and verified).</summary>
    public bool signal
    {
        get
        {
            // Looked up lazily and cached, because the field may be left empty in the inspector.
            if (holoMap == null) holoMap = GetComponentInChildren<HoloMapTable>();
            if (holoMap == null) return false;
            foreach (var t in holoMap.towers)
                if (t != null && t.verified) return true;
            return false;
        }
    }

    Vector2[] vel;
    float[] mu;

    void Start()
    {
        vel = new Vector2[chairs.Count];
        mu = new float[chairs.Count];
        // A fixed seed gives every chair the same friction on each run.
        var rng = new System.Random(1234); // same from run to run
        for (int i = 0; i < mu.Length; i++) mu[i] = Mathf.Lerp(frictionRange.x, frictionRange.y, (float)rng.NextDouble());
    }

    /// <summary>Closest chair in the room that no one is sitting on.</summary>
    public Transform NearestFreeChair(Vector3 localPos, SaucerWeight forWeight)
    {
        Transform best = null;
        float bestD = float.MaxValue;
        foreach (var c in chairs)
        {
            if (c == null || IsTaken(c, forWeight)) continue;
            float d = new Vector2(c.localPosition.x - localPos.x, c.localPosition.z - localPos.z).sqrMagnitude;
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    /// <summary>Crew member picks a free chair and takes it. He also becomes
    /// its owner (CommsChair.owner).
    /// Prefers a chair no one has claimed yet; if there are none, anyone's will do —
    /// otherwise the crew would free up one by one and end up with none.</summary>
    public Transform ChooseChair(SaucerWeight w)
    {
        var free = new List<CommsChair>();
        foreach (var c in chairs)
        {
            if (c == null || IsTaken(c, w)) continue;
            var ch = c.GetComponent<CommsChair>();
            if (ch != null) free.Add(ch);
        }
        if (free.Count == 0) return null;
        // Prefers chairs with no owner, so crew spread over the chairs before sharing them.
        var unowned = free.FindAll(c => c.owner == null);
        var pool = unowned.Count > 0 ? unowned : free;
        var take = pool[Random.Range(0, pool.Count)];
        // A weight with no character takes the seat but claims no ownership.
        if (w.character != null) take.owner = w.character;
        take.occupant = w;
        return take.transform;
    }

    /// <summary>
    /// Scans every SaucerWeight under the room each call; a chair being dragged does not count as
    /// taken.
    /// </summary>
    bool IsTaken(Transform chair, SaucerWeight except)
    {
        foreach (var o in GetComponentsInChildren<SaucerWeight>())
            if (o != except && o.seat == chair && !o.dragging) return true;
        return false;
    }

    void Update()
    {
        // Only runs after Start has sized the per-chair arrays; chairs added to the list later
        // would index past vel and mu.
        if (!Application.isPlaying || vel == null) return;
        // Frame time is capped at 0.05 s so a long hitch can't fling a chair through a wall in one
        // step.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Gravity reaction horizontally, module frame
        Vector3 g = transform.InverseTransformDirection(Physics.gravity);
        // The horizontal gravity in the room's frame is what rolls the chairs; on a level floor it
        // is zero.
        var down = new Vector2(g.x, g.z);
        // The vertical part presses chairs to the floor, so friction scales with it.
        float lift = Mathf.Abs(g.y);

        for (int i = 0; i < chairs.Count; i++)
        {
            var c = chairs[i];
            if (c == null) continue;
            var p = new Vector2(c.localPosition.x, c.localPosition.z);
            var v = vel[i];
            float f = mu[i] * lift;
            // A nearly still chair stays put unless the tilt beats its static friction, e.g. mu
            // 0.03 × lift 9.81 ≈ 0.29 m/s².
            if (v.magnitude < 0.05f && down.magnitude <= f) { v = Vector2.zero; }
            else
            {
                var accel = down;
                // Rolling friction is 70% of the static value, so a chair that has started keeps
                // moving more easily.
                if (v.magnitude > 0.001f) accel -= v.normalized * f * 0.7f; // friction
                // Wobble is perpendicular to motion and fades out below 1 m/s, so chairs at rest
                // do not jitter.
                accel += new Vector2(-v.y, v.x).normalized * Random.Range(-wobble, wobble) * Mathf.Clamp01(v.magnitude); // wobble
                v += accel * dt;
                // Exponential drag is frame-rate independent: with drag 0.6, speed falls to e^-0.6
                // ≈ 55% after one second.
                v *= Mathf.Exp(-drag * dt);
            }
            p += v * dt;
            Collide(ref p, ref v);
            vel[i] = v;
            c.localPosition = new Vector3(p.x, c.localPosition.y, p.y);
        }

        // Chair-chair: push apart, slightly rolling off towards each other
        for (int i = 0; i < chairs.Count; i++)
            for (int j = i + 1; j < chairs.Count; j++)
            {
                if (chairs[i] == null || chairs[j] == null) continue;
                var pi = new Vector2(chairs[i].localPosition.x, chairs[i].localPosition.z);
                var pj = new Vector2(chairs[j].localPosition.x, chairs[j].localPosition.z);
                var d = pj - pi;
                float dist = d.magnitude, min = chairRadius * 2f;
                // Coincident chairs have no direction to push along and are skipped.
                if (dist >= min || dist < 0.0001f) continue;
                var n = d / dist;
                // Each chair moves half the overlap, e.g. radius 0.6 at distance 1.0 gives 0.1
                // each.
                float sep = (min - dist) * 0.5f;
                pi -= n * sep; pj += n * sep;
                float close = Vector2.Dot(vel[j] - vel[i], n); // closing speed
                if (close < 0f)
                {
                    // Equal-mass exchange: each chair gets half of (1 + bounce) times the closing
                    // speed along the normal.
                    var imp = n * close * (1f + bounce) * 0.5f;
                    vel[i] += imp; vel[j] -= imp;
                }
                chairs[i].localPosition = new Vector3(pi.x, chairs[i].localPosition.y, pi.y);
                chairs[j].localPosition = new Vector3(pj.x, chairs[j].localPosition.y, pj.y);
            }
    }

    static float Ang(Vector2 p)
    {
        float a = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
        // Maps atan2's (-180, 180] to [0, 360) so it compares with the wall and table angles.
        return a < 0f ? a + 360f : a;
    }
    static Vector2 Pol(float r, float a)
    {
        a *= Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
    }

    void Collide(ref Vector2 p, ref Vector2 v)
    {
        float r = chairRadius;
        // Inner and outer arc walls: r ∈ [wallInner, wallOuter]
        float dist = p.magnitude;
        // At the exact centre there is no radial direction, so +x is used.
        var n = dist > 0.0001f ? p / dist : Vector2.right;
        if (dist < wallInner + r) { p = n * (wallInner + r); v = Reflect(v, n); }
        if (dist > wallOuter - r) { p = n * (wallOuter - r); v = Reflect(v, -n); }

        // Side walls: rays at wallStartAngle and wallEndAngle
        dist = p.magnitude;
        float ang = Ang(p);
        // Converts the wall half thickness plus chair radius into degrees at this radius, e.g.
        // 0.75 m at r 10 ≈ 4.3°.
        float pad = (sideWallHalf + r) / Mathf.Max(dist, 0.1f) * Mathf.Rad2Deg;
        if (ang < wallStartAngle + pad || ang > wallEndAngle - pad)
        {
            // Picks whichever side wall is closer by angle, which also covers angles outside the
            // room sector.
            bool nearStart = Mathf.Abs(Mathf.DeltaAngle(ang, wallStartAngle)) < Mathf.Abs(Mathf.DeltaAngle(ang, wallEndAngle));
            float a2 = nearStart ? wallStartAngle + pad : wallEndAngle - pad;
            p = Pol(dist, a2);
            // Normal of the side wall, pointing into the room
            var nn = Pol(1f, (nearStart ? wallStartAngle : wallEndAngle) + (nearStart ? 90f : -90f));
            v = Reflect(v, nn);
        }

        // Table: ring sector, pushed out through the nearest edge
        dist = p.magnitude;
        ang = Ang(p);
        // Angular padding of one chair radius at this distance, so the table ends grow with the
        // chair.
        float padA = r / Mathf.Max(dist, 0.1f) * Mathf.Rad2Deg;
        if (dist > tableInner - r && dist < tableOuter + r && ang > tableStart - padA && ang < tableEnd + padA)
        {
            // Candidates: table inner/outer edge, and the two ends of the arc
            float dIn = dist - (tableInner - r), dOut = tableOuter + r - dist;
            float dBeg = (ang - (tableStart - padA)) * Mathf.Deg2Rad * dist;
            float dEnd = (tableEnd + padA - ang) * Mathf.Deg2Rad * dist;
            // The chair leaves through the edge it has penetrated least, which avoids snapping
            // across the table.
            float m = Mathf.Min(Mathf.Min(dIn, dOut), Mathf.Min(dBeg, dEnd));
            n = p / dist;
            if (m == dIn) { p = n * (tableInner - r); v = Reflect(v, -n); }
            else if (m == dOut) { p = n * (tableOuter + r); v = Reflect(v, n); }
            else if (m == dBeg) { p = Pol(dist, tableStart - padA); v = Reflect(v, Pol(1f, tableStart - 90f)); }
            else { p = Pol(dist, tableEnd + padA); v = Reflect(v, Pol(1f, tableEnd + 90f)); }
        }
    }
    Vector2 Reflect(Vector2 v, Vector2 n)
    {
        float dot = Vector2.Dot(v, n);
        // Only velocity moving into the surface is reflected; with bounce 0 that component is
        // simply removed.
        return dot < 0f ? v - n * dot * (1f + bounce) : v;
    }
}
