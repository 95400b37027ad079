/*
 * Drives every direct child that has a SaucerWeight through a cycle: pause, walk, and sometimes
 * sit on a bench. Each figure has a State entry keyed by its component. Update works through the
 * steps each frame. A dragged figure is reset. A seated figure counts down its sit time. A
 * standing figure counts down, then picks a free seat or a free random spot, and Route lays a path
 * along one of two aisles. A walking figure then moves towards the first waypoint. LateUpdate then
 * picks a sprite from the figure's outfit based on the main camera. All positions are in this
 * node's local space, and a RoomBounds on the same object marks the blocked areas.
 */
using System.Collections.Generic;
using UnityEngine;

// Crew figures walking about the prayer room: after each walk some go and sit
// on a free bench for a while, then stand up and walk on. The figures live
// under this node, so the room is set by moving or turning one thing.
public class PrayerRoom : MonoBehaviour
{
    /// <summary>
    /// A figure walks to, and later gets up at, a spot 1.2 m in front of a seat along its forward
    /// axis.
    /// </summary>
    public List<Transform> seats = new List<Transform>();

    [Tooltip("Walking speed, m/s")]
    public float walkSpeed = 1.4f;
    [Tooltip("Seconds standing still between walks")]
    public Vector2 pause = new Vector2(1f, 3f);
    [Tooltip("Seconds sitting on a bench")]
    public Vector2 sitTime = new Vector2(6f, 14f);
    [Tooltip("Chance to go and sit after each walk")]
    [Range(0f, 1f)] public float sitChance = 0.45f;

    /// <summary>
    /// Angles are in degrees from +X towards +Z, the same as Pol and Ang.
    /// </summary>
    [Header("Where to walk (local polar)")]
    public float innerRadius = 20.2f, outerRadius = 28.8f,
        startAngle = 199f, endAngle = 251f;

    /// <summary>
    /// Radii along which figures walk around the room.
    /// </summary>
    [Tooltip("Aisles inside and outside the benches")]
    public float innerAisle = 21.3f, outerAisle = 28.1f;
    [Tooltip("Half width of a standing figure, m")]
    public float figureHalfWidth = 1.3f;

    [Header("Look")]
    [Tooltip("Outfit key in CrewCharacter.outfits")]
    public string outfitKey = "prayer";
    [Tooltip("Poses when sitting (one picked per sit)")]
    public string[] sitPoses = { "sad", "dream" };
    [Tooltip("Pose while standing between walks")]
    public string standPose = "stretch";
    public float frameTime = 0.25f;

    class State
    {
        /// <summary>
        /// Seconds left either to pause or to sit, depending on the phase.
        /// </summary>
        public float wait;
        /// <summary>
        /// The target seat while walking; sw.seat is set only on arrival.
        /// </summary>
        public Transform seat;
        public bool walking;
        public Vector3 move;            // travel direction in the room (for facing)
        /// <summary>
        /// Advances only while stepping and picks the walk frame.
        /// </summary>
        public float clock;
        public List<Vector3> path = new List<Vector3>();
        public string sitPose; // pose picked for the current sit
    }
    /// <summary>
    /// Entries are created the first time a child is seen and removed once it is no longer a child.
    /// </summary>
    readonly Dictionary<SaucerWeight, State> states = new Dictionary<SaucerWeight, State>();

    // A seat is in use while someone is either there or walking to it, or they
    // would both take it and meet in the middle of the bench.
    bool SeatTaken(Transform s, SaucerWeight except)
    {
        // Covers figures already seated (sw.seat). The second loop covers figures still walking to
        // the seat, but only those that are direct children.
        foreach (var o in GetComponentsInChildren<SaucerWeight>())
            if (o != except && o.seat == s && !o.dragging) return true;
        foreach (var kv in states)
            if (kv.Key != except && kv.Value.seat == s && kv.Key != null && kv.Key.transform.parent == transform)
                return true;
        return false;
    }

    // Local polar helpers (radius, angle in degrees)
    static Vector3 Pol(float r, float a) { a *= Mathf.Deg2Rad; return new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r); }
    /// <summary>
    /// Wrapped into [0, 360) to match startAngle and endAngle.
    /// </summary>
    static float Ang(Vector3 v) { float a = Mathf.Atan2(v.z, v.x) * Mathf.Rad2Deg; return a < 0 ? a + 360 : a; }
    static float Rad(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }

    bool IsFree(Vector3 lp, float margin)
    {
        var bounds = GetComponent<RoomBounds>();
        // Without a RoomBounds, every point counts as free.
        if (bounds == null) return true;
        float r = Rad(lp), a = Ang(lp);
        foreach (var c in bounds.circles)
            if (c != null && (new Vector2(lp.x, lp.z) - c.center).magnitude < c.radius + margin) return false;
        foreach (var ab in bounds.arcs)
            if (ab != null)
            {
                // Turns the margin into degrees at this radius (arc = r·angle); for example, 1.3 m
                // at r = 26 is 0.05 rad ≈ 2.9°. The 0.1 floor avoids dividing by zero near the
                // origin.
                float angMargin = margin / Mathf.Max(r, 0.1f) * Mathf.Rad2Deg;
                if (r > ab.innerRadius - margin && r < ab.outerRadius + margin && a > ab.startAngle - angMargin && a < ab.endAngle + angMargin) return false;
            }
        return true;
    }

    bool RadialBlocked(float a, float r1, float r2)
    {
        float lo = Mathf.Min(r1, r2), hi = Mathf.Max(r1, r2);
        // Samples the radial line every 0.3 m with a 0.4 m margin.
        for (float r = lo; r <= hi; r += 0.3f)
            if (!IsFree(Pol(r, a), 0.4f)) return true;
        return false;
    }

    Vector3 RandomSpot()
    {
        // Up to 40 random tries; after that, a point on the inner aisle at the mid-angle is
        // returned without checking.
        for (int i = 0; i < 40; i++)
        {
            var p = Pol(Random.Range(innerRadius, outerRadius), Random.Range(startAngle, endAngle));
            if (IsFree(p, figureHalfWidth)) return p;
        }
        return Pol(innerAisle, (startAngle + endAngle) * 0.5f);
    }
    void Route(List<Vector3> path, Vector3 from, Vector3 to)
    {
        path.Clear();
        float a0 = Ang(from), a1 = Ang(to);
        float best = float.MaxValue, aisle = innerAisle;
        foreach (float cand in new[] { innerAisle, outerAisle })
        {
            bool blocked = RadialBlocked(a0, Rad(from), cand) || RadialBlocked(a1, cand, Rad(to));
            // Cost is the radial distance to the aisle and back out; a blocked radial adds 1000,
            // so a clear aisle wins. From r = 22 to r = 27: inner 0.7 + 5.7 = 6.4 and outer 6.1 +
            // 1.1 = 7.2, so the inner aisle is chosen. Ties keep the inner aisle.
            float extra = Mathf.Abs(Rad(from) - cand) + Mathf.Abs(Rad(to) - cand) + (blocked ? 1000f : 0f);
            if (extra < best) { best = extra; aisle = cand; }
        }
        // The path goes out to the aisle at the start angle, along it in 4° steps, then to the
        // target. For example, 200°→215° adds 204° and 208°, stops at 212° because it is within
        // 4°, then adds 215°.
        path.Add(Pol(aisle, a0));
        float st = 4f * Mathf.Sign(a1 - a0);
        for (float a = a0 + st; Mathf.Abs(a1 - a) > 4f; a += st) path.Add(Pol(aisle, a));
        path.Add(Pol(aisle, a1));
        path.Add(to);
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        float dt = Time.deltaTime;
        // Direct children seen this frame, used for the cleanup below.
        var live = new HashSet<SaucerWeight>();

        foreach (Transform c in transform)
        {
            var sw = c.GetComponent<SaucerWeight>();
            if (sw == null) continue;
            live.Add(sw);
            // A newly seen figure starts standing, with a random pause.
            if (!states.TryGetValue(sw, out var st)) states[sw] = st = new State { wait = Random.Range(pause.x, pause.y) };

            // While dragged, the figure drops its target seat. After release it pauses, then walks
            // on from where it was dropped.
            if (sw.dragging) { st.seat = null; st.walking = false; sw.autoMoving = false; st.wait = Random.Range(pause.x, pause.y); continue; }

            if (sw.seat != null)
            {
                // sitting
                st.wait -= dt;
                if (st.wait <= 0f)
                {
                    // get up: one step in front of the seat
                    var spot = transform.InverseTransformPoint(sw.seat.position) + transform.InverseTransformDirection(sw.seat.forward) * 1.2f;
                    sw.seat = null; st.seat = null;
                    // The same height rule used while walking.
                    spot.y = sw.size * .5f;
                    sw.transform.localPosition = spot;
                    st.wait = Random.Range(pause.x, pause.y);
                }
                continue;
            }

            if (!st.walking)
            {
                sw.autoMoving = false;
                st.wait -= dt;
                if (st.wait > 0f) continue;
                // start a walk
                st.seat = null;
                var from = sw.transform.localPosition; from.y = 0;
                Vector3 to;
                // Sitting is tried only if the character has this room's outfit.
                if (Random.value < sitChance && sw.character != null && sw.character.Outfit(outfitKey) != null)
                {
                    // Free at this moment only; another figure may claim the seat before this one
                    // arrives, hence the check on arrival.
                    var free = seats.FindAll(s => s != null && !SeatTaken(s, sw));
                    if (free.Count > 0)
                    {
                        st.seat = free[Random.Range(0, free.Count)];
                        to = transform.InverseTransformPoint(st.seat.position) + transform.InverseTransformDirection(st.seat.forward) * 1.2f;
                        to.y = 0;
                    }
                    else to = RandomSpot();
                }
                else to = RandomSpot();

                Route(st.path, from, to);
                st.walking = true; sw.autoMoving = true;
            }

            // walk along the path
            var pos = sw.transform.localPosition;
            // Only horizontal distance counts; the height is set separately.
            var to2 = st.path[0] - pos; to2.y = 0;
            float step = walkSpeed * dt;
            // Snapping within step + 0.05 m keeps the figure from overshooting and jittering
            // around the waypoint.
            if (to2.magnitude <= step + 0.05f)
            {
                pos.x = st.path[0].x; pos.z = st.path[0].z;
                sw.transform.localPosition = pos;
                st.path.RemoveAt(0);
                if (st.path.Count == 0)
                {
                    st.walking = false; sw.autoMoving = false;
                    // SeatTaken skips this figure, so only someone else who is already there or
                    // heading there blocks the sit.
                    if (st.seat != null && !SeatTaken(st.seat, sw))
                    {
                        // at a free seat: sit down
                        sw.seat = st.seat;
                        st.wait = Random.Range(sitTime.x, sitTime.y);
                        st.sitPose = sitPoses.Length > 0 ? sitPoses[Random.Range(0, sitPoses.Length)] : null;
                    }
                    else { st.seat = null; st.wait = Random.Range(pause.x, pause.y); }
                }
            }
            else
            {
                pos += to2.normalized * step;
                pos.y = sw.size * .5f;
                sw.transform.localPosition = pos;
                // Stored in world space because LateUpdate compares it with the camera's right
                // vector.
                st.move = transform.TransformDirection(to2.normalized);
                st.clock += dt;
            }
        }

        // Figures taken away: release them.
        var gone = new List<SaucerWeight>();
        // Keys are collected first because the dictionary cannot be changed while it is being
        // looped over; `k == null` catches destroyed components.
        foreach (var k in states.Keys) if (k == null || !live.Contains(k)) gone.Add(k);
        foreach (var k in gone)
        {
            // Hands movement and sprite control back to the figure itself.
            if (k != null) { k.autoMoving = false; k.spriteOverride = false; }
            states.Remove(k);
        }
    }

    void LateUpdate()
    {
        if (!Application.isPlaying) return;
        var cam = Camera.main;
        if (cam == null) return;

        foreach (var kv in states)
        {
            var sw = kv.Key; var st = kv.Value;
            // Only figures that are still direct children are drawn from here.
            if (sw == null || sw.transform.parent != transform) continue;
            var outfit = sw.character != null ? sw.character.Outfit(outfitKey) : null;
            Sprite sprite = null; bool hm = false; // flip the sprite horizontally

            // With no outfit, or while dragged, spriteOverride is cleared below and the figure
            // shows its own sprite.
            if (outfit != null && !sw.dragging)
            {
                if (sw.seat != null)
                {
                    // seated: face along the seat
                    var pose = outfit.Pose(st.sitPose);
                    if (pose != null)
                        sprite = pose.Pick(CrewPose.YawToCamera(sw.seat.forward, sw.transform, cam), out hm);
                }
                else if (st.walking)
                {
                    // walking: left/right to match direction of travel in camera space (fall back to the other side, flipped, if missing)
                    float side = Vector3.Dot(st.move, cam.transform.right);
                    var m = side >= 0 ? outfit.walkRight : outfit.walkLeft;
                    if (m == null || m.Length == 0) { m = side >= 0 ? outfit.walkLeft : outfit.walkRight; hm = true; }
                    // For example, clock 1.1 with frameTime 0.25 gives frame 4; with 4 frames that
                    // wraps to frame 0.
                    if (m != null && m.Length > 0) sprite = m[((int)(st.clock / frameTime)) % m.Length];
                }
                else
                {
                    // standing between walks: facing the last direction of travel
                    var pose = outfit.Pose(standPose);
                    // Before any walk, move is still zero, so the figure faces along the room's
                    // forward axis.
                    var fwd = st.move.sqrMagnitude > 1e-4f ? st.move : transform.forward;
                    if (pose != null)
                        sprite = pose.Pick(CrewPose.YawToCamera(fwd, sw.transform, cam), out hm);
                }
            }

            if (sprite != null) { sw.spriteOverride = true; sw.ShowSprite(sprite, hm); }
            else sw.spriteOverride = false;
        }
    }
}
