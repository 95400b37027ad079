using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ferry: free-floating hovercraft. Crew quadrants are weights that tilt it
/// and set its speed; the electrical bay adds a boost. Mountains (the moon map)
/// block it like walls and slide it along, and hitting one fast enough stops it.
/// </summary>
public class Saucer : MonoBehaviour {
    public Transform disk;
    public Transform rim;
    /// <summary>Electrical bay (set by ShipSystems at start)</summary>
    [Tooltip("Electrical bay (set by ShipSystems at start)")]
    public RingSegment electrical;
    /// <summary>People per quadrant (read only)</summary>
    [Header("Debug (read only)")]
    public float weightNE, weightNW, weightSW, weightSE;

    [Header("Movement")]
    /// <summary>m/s per person in the leading quadrant</summary>
    [Tooltip("m/s per person in the leading quadrant")]
    public float speedPerPerson = 100f;
    /// <summary>Share of speedPerPerson a person in another quadrant adds</summary>
    [Tooltip("Share of speedPerPerson a person in another quadrant adds")]
    public float otherShare = 0.5f;
    /// <summary>Total boost for 1, 2, 3 people in the electrical bay (when it does not lead)</summary>
    [Tooltip("Total boost for 1, 2, 3 people in the electrical bay (when it does not lead)")]
    public float[] electricalBoost = { 0.20f, 0.40f, 0.60f };

    [Header("Tilt")]
    /// <summary>Degrees per 1 person of speed (speed / speedPerPerson)</summary>
    [Tooltip("Degrees per 1 person of speed (speed / speedPerPerson)")]
    public float tiltPerWeight = 1.5f;
    public float maxTilt = 12f;
    /// <summary>How fast speed and tilt follow the weights</summary>
    [Tooltip("How fast speed and tilt follow the weights")]
    public float response = 3f;

    [Header("Rim")]
    /// <summary>Degrees per second</summary>
    [Tooltip("Degrees per second")]
    public float rimSpeed = 6f;

    public int leader = -1;
    public Vector3 velocity;
    /// <summary>Speed multiplier (electrical bay boost)</summary>
    [Tooltip("Speed multiplier (electrical bay boost)")]
    public float speedBoost = 1f;
    [NonSerialized] public float unboostedTargetSpeed;
    [NonSerialized] public bool autopilot;
    [NonSerialized] public Vector3 autopilotTarget;
    public float autopilotSpeed = 8f;

    /// <summary>Mountains and the terminator edges block the ferry: it slides along them</summary>
    [Header("Moon map")]
    [Tooltip("Mountains and the terminator edges block the ferry: it slides along them")]
    public MoonMapData map;
    /// <summary>Ferry footprint radius for obstacles, m</summary>
    [Tooltip("Ferry footprint radius for obstacles, m")]
    public float diskRadius = 35f;
    [NonSerialized] public bool atDarkEdge;

    [Header("Penalties")]
    /// <summary>Hitting a mountain faster than this stops the ferry</summary>
    [Tooltip("Hitting a mountain faster than this stops the ferry")]
    public float crashSpeed = 15f;
    /// <summary>Stop after a crash, s (game time)</summary>
    [Tooltip("Stop after a crash, s (game time)")]
    public float crashStop = 3f;
    [NonSerialized] public float stunned;
    public Action onCrash;
    bool inContact;

    /// <summary>Outward on the floor: NE +x+z, NW -x+z, SW -x-z, SE +x-z</summary>
    static readonly Vector3[] Dirs =
    {
        new Vector3(1, 0,  1).normalized,
        new Vector3(-1, 0,  1).normalized,
        new Vector3(-1, 0, -1).normalized,
        new Vector3(1, 0, -1).normalized,
    };

    Vector3 tilt;
    readonly float[] arrived = new float[4];
    readonly Dictionary<SaucerWeight, int> lastQuad = new Dictionary<SaucerWeight, int>();

    /// <summary>0 NE, 1 NW, 2 SW, 3 SE by the disk's local x and z</summary>
    static int Quadrant(Vector3 lp) => lp.x >= 0f ? (lp.z >= 0f ? 0 : 3) : (lp.z >= 0f ? 1 : 2);
    int BayQuadrant(RingSegment seg)
    {
        var r = seg.GetComponent<Renderer>();
        var c = r != null ? r.bounds.center : seg.transform.position;
        return Quadrant(disk.InverseTransformPoint(c));
    }

    void Update()
    {
        // Outside play mode nothing moves, so edit-mode execution cannot drift the ferry or spin
        // the rim.
        if (!Application.isPlaying || disk == null) return;
        if (rim != null) rim.Rotate(0f, rimSpeed * Time.deltaTime, 0f);
        float dt = Time.deltaTime;

        // weights from the crew: the bay they are in, at the moment they stop dragging
        var w = new float[4];
        float total = 0f, elW = 0f;
        int elQ = -1;
        foreach (var sw in disk.GetComponentsInChildren<SaucerWeight>())
        {
            // A figure being dragged or with no mass drops its remembered quadrant, so placing it
            // again counts as a fresh arrival.
            if (sw.dragging || sw.mass <= 0f) { lastQuad.Remove(sw); continue; }      // only crew: in the saucer
            var seg = sw.GetComponentInParent<RingSegment>();
            if (seg == null || !seg.isWorkBay) { lastQuad.Remove(sw); continue; }      // only work bays count
            int q = BayQuadrant(seg);
            // The arrival time is stamped only when a figure enters a new quadrant; it breaks ties
            // for the leader, so the most recently filled quadrant wins.
            if (!lastQuad.TryGetValue(sw, out int prev) || prev != q) { arrived[q] = Time.time; lastQuad[sw] = q; }
            w[q] += sw.mass;
            total += sw.mass;
            if (seg == electrical) { elW += sw.mass; elQ = q; }
        }
        weightNE = w[0]; weightNW = w[1]; weightSW = w[2]; weightSE = w[3];

        // leading quadrant: most weight; tie goes to the one that got it last
        float maxW = Mathf.Max(Mathf.Max(w[0], w[1]), Mathf.Max(w[2], w[3]));
        // An empty ferry has no leader; otherwise the leader changes only when another quadrant
        // strictly outweighs it, so equal weights never flip the course.
        if (total <= 0) leader = -1;
        else if (leader < 0 || w[leader] < maxW)
        {
            int pick = -1;
            for (int i = 0; i < 4; i++)
                if (w[i] == maxW && (pick < 0 || arrived[i] > arrived[pick])) pick = i;
            leader = pick;
        }

        float target = 0f, boost = 1f;
        if (leader >= 0)
        {
            // When the electrical bay leads, or is empty, its people count as ordinary weight and
            // no boost applies.
            bool elPart = elQ == leader || elW <= 0f;                       // electrical bay that leads: no boost
            // A boosting electrical bay adds only its multiplier, not its share of speed. Example:
            // leader 2, one other, electrical 1 gives (2 + 1 × 0.5) × 100 = 250 m/s, then × 1.2 =
            // 300.
            float others = total - w[leader] - (elPart ? 0f : elW);         // others count, ordinary or electrical
            target = (w[leader] + others * otherShare) * speedPerPerson;
            if (!elPart)
            {
                // The boost table is indexed by rounded head count and clamped to its length, so 4
                // or more people get the last entry.
                int n = Mathf.Clamp(Mathf.RoundToInt(elW), 0, electricalBoost.Length);
                if (n > 0) boost = 1f + electricalBoost[n - 1];
            }
        }
        speedBoost = boost;
        // The speed before the boost is kept so SpeedPercent can compare actual speed against crew
        // speed alone.
        unboostedTargetSpeed = target;

        var dir = leader >= 0 ? Dirs[leader] : Vector3.zero;

        // frozen game: the ferry stays where it is
        if (GameClock.Paused) return;

        // An exponential blend keeps the easing the same at any frame rate. Example: response 3 at
        // 60 fps gives k ≈ 0.049 per frame.
        float k = 1f - Mathf.Exp(-response * dt);                                          // framerate-independent response

        var worldVel = transform.TransformDirection(dir * target * boost);
        worldVel.y = 0f;

        // Tilt grows with speed measured in persons and is capped at maxTilt. Example: 250 / 100 ×
        // 1.5 = 3.75°. The 0.01 floor prevents a division by zero.
        Vector3 wantedTilt = Vector3.ClampMagnitude(dir * (target / Mathf.Max(0.01f, speedPerPerson)) * tiltPerWeight, maxTilt);
        if (autopilot)
        {
            var toT = autopilotTarget - transform.position; toT.y = 0f;
            // Autopilot ignores the crew and heads at 0.8 of the remaining distance per second,
            // capped at autopilotSpeed, so it slows as it nears the target.
            worldVel = Vector3.ClampMagnitude(toT * 0.8f, autopilotSpeed);
            wantedTilt = Vector3.zero;
        }

        // stats: distance and max speed of the run
        RunStats.distance += velocity.magnitude * dt;
        RunStats.maxSpeed = Mathf.Max(RunStats.maxSpeed, velocity.magnitude);
        // While stunned, velocity is zeroed every frame and only the tilt eases back to flat.
        if (stunned > 0f)    // crash recovery: frozen, tilt eased flat
        {
            stunned -= dt;
            worldVel = Vector3.zero; velocity = Vector3.zero; wantedTilt = Vector3.zero;
        }

        velocity = Vector3.Lerp(velocity, worldVel, k);
        // The crash check uses the speed before map resolution, because Resolve may already have
        // cut the velocity against the wall.
        float speedNow = velocity.magnitude;
        transform.position += velocity * dt;

        if (map != null)    // slide along mountains and the terminator edges; sudden stop on mountain impact
        {
            var p = transform.position;
            if (map.Resolve(ref p, ref velocity, diskRadius)) transform.position = p;
            atDarkEdge = map.lastHitDarkEdge;
            // A crash counts only on first contact with a mountain, above crashSpeed and not on
            // autopilot, so sliding along a wall never crashes again.
            if (map.lastHitMountain && !inContact && speedNow > crashSpeed && !autopilot)
            {
                stunned = crashStop; velocity = Vector3.zero;
                RunStats.crashes++;
                onCrash?.Invoke();
            }
            inContact = map.lastHitMountain;
        }
        tilt = Vector3.Lerp(tilt, wantedTilt, k);
        var pos = disk.localPosition;
        // Tilt is a vector in the floor plane: its length is the angle and it leans about the
        // horizontal axis at right angles to it. A near-zero vector falls back to level, since
        // normalizing it would be unstable.
        disk.localRotation = tilt.sqrMagnitude > 1e-8f
            ? Quaternion.AngleAxis(tilt.magnitude, Vector3.Cross(Vector3.up, tilt.normalized))
            : Quaternion.identity;
        // Rotating the disk must not shift it, so its local position is restored after the
        // rotation is set.
        disk.localPosition = pos;   // never move the floor's stand
    }
}
