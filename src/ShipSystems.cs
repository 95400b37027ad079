using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Oxygen (%) by the plants bay vs other bays; scanner over moon obstacles ahead;
/// fatigue by work bays vs prayer bay. Crew = weights in the disk (one per person).
/// </summary>
public class ShipSystems : MonoBehaviour
{
    public Saucer saucer;

    [Header("Bays")]
    public RingSegment passenger, recon, engineering, prayer, plants, comms, electrical;

    [Header("Oxygen, %")]
    public bool oxygenActive;
    [Range(0, 100)] public float oxygen = 20f;
    /// <summary>% per second per person in the plants bay</summary>
    [Tooltip("% per second per person in the plants bay")]
    public float oxygenGain = 4f;
    /// <summary>% per second per person outside the plants bay</summary>
    [Tooltip("% per second per person outside the plants bay")]
    public float oxygenUse = 0.5f;

    [Header("Fatigue (per crew member, 100 = rested)")]
    public bool fatigueActive;
    /// <summary>Per second in work bays</summary>
    [Tooltip("Per second in work bays")]
    public float fatigueDrain = 1f;
    /// <summary>Per second in the prayer bay</summary>
    [Tooltip("Per second in the prayer bay")]
    public float fatigueRest = 4f;
    /// <summary>Drain multiplier outside the plants bay while oxygen is 0</summary>
    [Tooltip("Drain multiplier outside the plants bay while oxygen is 0")]
    public float noOxygenFactor = 4f;
    /// <summary>Extra fatigue per second while the dark edge pushes the ferry</summary>
    [Tooltip("Extra fatigue per second while the dark edge pushes the ferry")]
    public float darkDrain = 3f;
    public Action<SaucerWeight> onExhausted;

    [Header("Scanner")]
    /// <summary>Scanner range per person in the recon bay, m</summary>
    [Tooltip("Scanner range per person in the recon bay, m")]
    public float rangePerPerson = 1000f;
    /// <summary>Obstacle counts as behind past this angle from the course (cos): -0.5 = 120°</summary>
    [Tooltip("Obstacle counts as behind past this angle from the course (cos): -0.5 = 120°")]
    public float behindCos = -0.5f;
    /// <summary>A pinned obstacle stays tracked (even with nobody in recon) until it is behind or farther than this, m</summary>
    [Tooltip("A pinned obstacle stays tracked (even with nobody in recon) until it is behind or farther than this, m")]
    public float pinnedRange = 2000f;
    /// <summary>Remaining distance shows (and the arrow blinks) under this, m</summary>
    [Tooltip("Remaining distance shows (and the arrow blinks) under this, m")]
    public float closeDistance = 500f;
    /// <summary>Pinned obstacle, or -1</summary>
    public int pinnedId = -1;
    [System.NonSerialized] public int targetId = -1;

    [Header("Base (relative to the start)")]
    public Vector2 baseOffset = new Vector2(0f, 3000f);
    public float baseArriveRadius = 60f;
    [System.NonSerialized] public bool hasTarget;
    [System.NonSerialized] public bool targetFacing;
    [System.NonSerialized] public Vector3 targetWorld;
    [System.NonSerialized] public float targetDistance;
    [System.NonSerialized] public Vector3 heading = Vector3.forward;
    [System.NonSerialized] public Vector2 baseWorld;
    [System.NonSerialized] public bool baseArrow;

    public void SetBase(Vector2 worldXZ) { baseWorld = worldXZ; }

    void Start()
    {
        var col = saucer.transform.position;
        // The base is placed relative to the ferry's position at start, not at the world origin.
        baseWorld = new Vector2(col.x, col.z) + baseOffset;
        saucer.electrical = electrical;   // the boost issues from this bay
    }

    /// <summary>Figures in the bay (dragged and inactive ones not counted)</summary>
    public static int Count(RingSegment bay)
    {
        if (bay == null) return 0;
        int n = 0;
        foreach (var sw in bay.GetComponentsInChildren<SaucerWeight>())
            if (!sw.dragging && !sw.npc && sw.gameObject.activeInHierarchy) n++;
        return n;
    }

    public int CrewTotal()
    {
        int n = 0;
        foreach (var sw in saucer.disk.GetComponentsInChildren<SaucerWeight>())
            if (!sw.npc && sw.gameObject.activeInHierarchy) n++;
        return n;
    }

    /// <summary>Speed multiplier from the people in the electrical bay</summary>
    public float Boost => saucer.speedBoost;

    /// <summary>Actual speed as % of the expected for the current crew and bays (up to 150)</summary>
    public float SpeedPercent
    {
        get
        {
            float target = saucer.unboostedTargetSpeed;
            // With no crew speed expected, the actual speed is measured against one person's speed
            // so the gauge still moves. The result is capped at 150%.
            if (target < 0.01f) return Mathf.Clamp(saucer.velocity.magnitude / Mathf.Max(0.01f, saucer.speedPerPerson) * 100f, 0f, 150f);
            return Mathf.Clamp(saucer.velocity.magnitude / target * 100f, 0f, 150f);
        }
    }

    public float BaseDistance
    {
        get
        {
            var c = saucer.transform.position;
            return Vector2.Distance(new Vector2(c.x, c.z), baseWorld);
        }
    }

    readonly List<(Vector2 pos, float radius)> obstacles = new List<(Vector2, float)>();

    /// <summary>Nearest obstacle to a world XZ point, or -1</summary>
    public int ObstacleAt(Vector2 worldXZ)
    {
        // Rebuilt on each call, so the indices always match the current map's obstacle list.
        RefreshObstacles();
        int best = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < obstacles.Count; i++)
        {
            float d = Vector2.Distance(obstacles[i].pos, worldXZ);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    void RefreshObstacles()
    {
        obstacles.Clear();
        if (saucer != null && saucer.map != null)
            foreach (var o in saucer.map.Obstacles()) obstacles.Add(o);
    }

    void Update()
    {
        if (saucer == null) return;
        RefreshObstacles();
        float dt = GameClock.Delta;   // frozen game = nothing changes

        if (oxygenActive)
        {
            int inPlants = Count(plants);
            int total = CrewTotal();
            // Oxygen gain and use are net per person. Example: 1 in plants out of 4 crew gives 4 −
            // 3 × 0.5 = +2.5% per second.
            float rate = inPlants * oxygenGain - (total - inPlants) * oxygenUse;
            oxygen = Mathf.Clamp(oxygen + rate * dt, 0f, 100f);
        }

        if (fatigueActive)
            foreach (var sw in saucer.disk.GetComponentsInChildren<SaucerWeight>())
            {
                if (sw.npc || sw.dragging || !sw.gameObject.activeInHierarchy) continue;
                var seg = sw.transform.parent != null ? sw.transform.parent.GetComponent<RingSegment>() : null;
                // Only the direct parent counts, so a figure held in a child of a bay gets no
                // fatigue.
                if (seg == null || seg == passenger) continue;     // in transit / passenger room: no fatigue
                if (seg == prayer) sw.fatigue = Mathf.Min(100f, sw.fatigue + fatigueRest * dt);
                else if (seg.isWorkBay) sw.fatigue -= fatigueDrain * (oxygenActive && oxygen <= 0f && seg != plants ? noOxygenFactor : 1f) * dt;
                // The dark-edge drain also reaches the passenger room is skipped above, but it
                // does hit bays that are not work bays; only prayer is exempt.
                if (saucer.atDarkEdge && seg != prayer) sw.fatigue -= darkDrain * dt;   // dark edge pushes the ferry
                if (sw.fatigue <= 0f)
                {
                    sw.fatigue = 0f;
                    // This fires on every frame a crew member stays at zero, not just once.
                    onExhausted?.Invoke(sw);
                }
            }

        // heading: the moving course, not the wobbling ring (held while stopped)
        var v = saucer.velocity; v.y = 0f;
        // Below the threshold the last course is kept, so a stopped ferry keeps pointing the way
        // it was going.
        if (v.magnitude > 0.05f) heading = v.normalized;

        bool moving = v.magnitude > 0.05f;
        var colPos = saucer.transform.position;
        var col2 = new Vector2(colPos.x, colPos.z);
        var fwd = new Vector2(heading.x, heading.z);
        float range = Count(recon) * rangePerPerson;

        // target: obstacles in the course's path first, then the pinned one, then the nearest in range
        int best = -1;
        float bestDist = float.MaxValue;
        bool facing = false;
        float dist = 0f;
        for (int i = 0; i < obstacles.Count; i++)
        {
            var to = obstacles[i].pos - col2;
            float len = to.magnitude;
            // The gap is measured edge to edge, minus both radii, so it goes negative on overlap;
            // the shown distance is clamped to zero.
            float d = len - obstacles[i].radius - saucer.diskRadius;
            bool pinned = i == pinnedId;
            // An obstacle whose direction is more than about 120° off the course is behind. A
            // pinned one is released here, even when nobody is in recon.
            if (Vector2.Dot(to.normalized, fwd) < behindCos)   // behind: not shown, a pinned one is released
            {
                if (pinned) pinnedId = -1;
                continue;
            }
            if (pinned && d > pinnedRange) { pinnedId = -1; pinned = false; }
            // A pinned obstacle bypasses scanner range, so it stays tracked with an empty recon
            // bay until pinnedRange is passed.
            if (!pinned && d > range) continue;   // out of scanner range
            float along = Vector2.Dot(to, fwd);
            // The lateral offset from the course line; the obstacle is in the path when this is
            // less than the two radii combined.
            float side = Mathf.Sqrt(Mathf.Max(0f, len * len - along * along));
            bool inPath = moving && side < obstacles[i].radius + saucer.diskRadius;
            // Large offsets rank groups: in-path first, then pinned, then nearest, as long as real
            // distances stay under 50000 m.
            float score = d - (inPath ? 100000f : 0f) - (pinned ? 50000f : 0f);
            if (score < bestDist) { bestDist = score; best = i; facing = inPath; dist = Mathf.Max(0f, d); }
        }
        hasTarget = best >= 0;
        targetId = best;
        targetFacing = facing;
        targetDistance = dist;
        if (hasTarget)
        {
            var p2 = obstacles[best].pos;
            targetWorld = new Vector3(p2.x, colPos.y, p2.y);
        }
    }
}
