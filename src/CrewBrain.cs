using System.Collections.Generic;
using UnityEngine;

// Crew AI driven by the room's activities (BayCrewArea).
//
// An activity is a sequence of steps. A step may go to a station, or to a random
// free spot, along a RoomNav path through the room's free space. It then holds a
// pose for a random time. When the sequence ends, the next activity is picked
// after a short pause. A station stays reserved while it is in use.
//
// A step can swap the activity's first station (SetFull). When the activity is
// dropped, the station is restored.
//
// The character is a SaucerWeight. The brain moves him only while he is neither
// dragged nor seated. Sprites come from the character's outfit for the room:
// walk frames while walking, pose views while standing.
[RequireComponent(typeof(SaucerWeight))]
public class CrewBrain : MonoBehaviour
{
    public float walkSpeed = 1.4f;
    [Tooltip("Seconds per walking frame")] public float frameTime = 0.3f;
    [Tooltip("Clearance from walls and furniture while walking, m")] public float margin = 1f;

    [Header("Sound while holding a pose (e.g. vacuuming)")]
    public AudioClip poseLoopClip;
    public string[] poseLoopPoses = new[] { "clean_drone" };
    [Range(0f, 1f)] public float poseLoopVolume = 0.6f;
    AudioSource poseSrc;

    SaucerWeight w;
    BayCrewArea area;
    BayCrewArea.Activity act;
    int stepIndex = -1;
    BayCrewArea.Spot firstSpot, curSpot; // first station of the activity; station of the current step
    float timer;
    List<Vector3> path = new List<Vector3>();
    float walkClock;
    Vector3 lastMove, facing = Vector3.forward;
    float idle = 0.5f;
    bool walking;
    string pose;
    bool controlling;
    BayCrewArea.Swap pendingSwap;

    void Awake()
    {
        w = GetComponent<SaucerWeight>();
    }

    /// <summary>Currently executed activity (null — between activities).</summary>
    public string CurrentActivity => act == null ? null : act.name;

    /// <summary>Force-run an activity from this room (demo), drop the current one.</summary>
    public bool Force(string activityName)
    {
        if (area == null || w.dragging || w.seat != null) return false;
        var a = area.activities.Find(x => x.name == activityName);
        if (a == null) return false;
        // Restores the first station's swap before switching, so no station is left swapped by the
        // dropped activity.
        Release(true);
        var seg = transform.parent.GetComponent<RingSegment>();
        var rb = transform.parent.GetComponent<RoomBounds>();
        w.autoMoving = true;
        controlling = true;
        act = a;
        stepIndex = -1;
        NextStep(seg, rb);
        // NextStep may already have dropped the activity (no free station or no path), leaving act
        // null.
        return act == a; // false if it couldn't start
    }

    // Drop the activity and free the stations; optionally restore the first station's swap.
    void Release(bool restoreStations)
    {
        // Restoring means setting the first station back to full.
        if (restoreStations && firstSpot != null && firstSpot.swap != null) firstSpot.swap.SetFull(true);
        // A spot is freed only if this brain holds it, so another crew member's reservation is
        // left alone.
        if (firstSpot != null && firstSpot.user == this) firstSpot.user = null;
        if (curSpot != null && curSpot.user == this) curSpot.user = null;
        firstSpot = curSpot = null;
        act = null;
        stepIndex = -1;
        path.Clear();
        walking = false;
        pose = null;
        // Control is handed back only if this brain took it, so a dragged or seated weight keeps
        // its own sprite.
        if (controlling) { w.autoMoving = false; w.spriteOverride = false; }
        controlling = false;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        var ring = transform.parent;
        var area2 = ring != null ? ring.GetComponent<BayCrewArea>() : null;
        bool eligible = area2 != null && !w.dragging && w.seat == null;
        // A room change, or losing eligibility while controlling, drops the activity so no
        // stations stay reserved.
        if (area2 != area || (!eligible && controlling)) // room changed or got away — forget the activity
        {
            Release(true);
            area = area2;
            idle = Random.Range(0.5f, 1.5f);
        }
        if (!eligible) return;
        var seg = ring.GetComponent<RingSegment>();
        var rb = ring.GetComponent<RoomBounds>();
        // Without a RingSegment there is no frame for the path, so the brain doesn't take control.
        if (seg == null) return;
        w.autoMoving = true;
        controlling = true;

        if (act == null)
        {
            // Between activities — a pause, then pick something new
            idle -= Time.deltaTime;
            if (idle > 0f) return;
            act = area.PickActivity(this);
            // Retries every 2 s when PickActivity finds nothing.
            if (act == null) { idle = 2f; return; } // everything is occupied — we wait a bit
            stepIndex = -1;
            NextStep(seg, rb);
            return;
        }
        if (walking)
        {
            if (path.Count == 0) { walking = false; return; }
            Vector3 p = transform.localPosition;
            Vector3 d = path[0] - p; d.y = 0;
            float step = walkSpeed * Time.deltaTime;
            // Snaps onto the waypoint when it is within this frame's step, so the character can't
            // overshoot and oscillate.
            if (d.magnitude <= step)
            {
                p.x = path[0].x; p.z = path[0].z;
                transform.localPosition = p;
                path.RemoveAt(0);
                if (path.Count == 0) { walking = false; StartPose(); } // arrived — start the step's pose
            }
            else
            {
                var dir = d.normalized;
                p += dir * step;
                // Keeps the character at half its size in height so it stands on the floor.
                p.y = w.size * 0.5f; // on the floor
                transform.localPosition = p;
                lastMove = seg.transform.TransformDirection(dir);
                walkClock += Time.deltaTime;
            }
            return;
        }
        timer -= Time.deltaTime;
        if (timer <= 0f) NextStep(seg, rb);
    }

    // Looping sound while holding one of poseLoopPoses. It is mostly 3D with linear
    // rolloff and starts at a random point of the clip.
    void UpdatePoseSound()
    {
        bool want = poseLoopClip != null && !walking && !string.IsNullOrEmpty(pose)
                    && System.Array.IndexOf(poseLoopPoses, pose) >= 0;
        // The AudioSource is created only the first time a looping pose is wanted, then reused.
        if (want && poseSrc == null)
        {
            poseSrc = gameObject.AddComponent<AudioSource>();
            poseSrc.clip = poseLoopClip;
            poseSrc.loop = true;
            poseSrc.playOnAwake = false;
            poseSrc.spatialBlend = 0.8f;
            poseSrc.rolloffMode = AudioRolloffMode.Linear;
            poseSrc.minDistance = 30f;
            poseSrc.maxDistance = 160f;
        }
        if (poseSrc == null) return;
        poseSrc.volume = poseLoopVolume * GameAudio.FxMul;
        // Starting anywhere in the first 80% of the clip keeps several crew on the same loop out
        // of sync.
        if (want && !poseSrc.isPlaying) { poseSrc.time = Random.Range(0f, poseLoopClip.length * 0.8f); poseSrc.Play(); }
        else if (!want && poseSrc.isPlaying) poseSrc.Stop();
    }

    void OnDisable()
    {
        if (poseSrc != null) poseSrc.Stop();
        Release(true);
    }

    void NextStep(RingSegment seg, RoomBounds rb)
    {
        stepIndex++;
        // The normal end leaves the first station's swap as it is; only an interrupted activity
        // restores it.
        if (act == null || stepIndex >= act.steps.Count) // the sequence is over — free the stations, pick the next activity after a pause
        {
            if (firstSpot != null && firstSpot.user == this) firstSpot.user = null;
            if (curSpot != null && curSpot.user == this) curSpot.user = null;
            firstSpot = curSpot = null;
            act = null;
            pose = null;
            idle = Random.Range(0.5f, 2f);
            return;
        }
        var st = act.steps[stepIndex];
        Vector3 target = transform.localPosition;
        bool walk = false;
        if (!string.IsNullOrEmpty(st.goTo))
        {
            BayCrewArea.Spot s = null;
            // "@first" goes back to the activity's first station; if there is none yet, the whole
            // activity is dropped.
            if (st.goTo == "@first") s = firstSpot;
            else if (st.goTo == "@random") // a random free spot
            {
                // wandering "in the middle of the room", not on the furniture
                target = RoomNav.RandomFree(seg, rb, margin);
                walk = true;
                // The first station stays reserved while the character wanders; only an
                // intermediate one is freed.
                if (curSpot != null && curSpot != firstSpot && curSpot.user == this) curSpot.user = null;
                curSpot = null;
            }
            else s = area.FreeSpot(st.goTo, this);
            if (s != null)
            {
                // The previous intermediate station is freed before the new one is claimed, while
                // the first is kept.
                if (curSpot != null && curSpot != firstSpot && curSpot.user == this) curSpot.user = null;
                s.user = this;
                curSpot = s;
                // The first station claimed becomes the activity's first station and is the one
                // swaps apply to.
                if (firstSpot == null) firstSpot = s;
                target = s.standLocal;
                walk = true;
            }
            else if (st.goTo != "@random")
            {
                Release(true); // no free station — drop the whole activity
                idle = 1f;
                return;
            }
        }
        pose = st.pose;
        timer = Random.Range(st.seconds.x, st.seconds.y);
        // The swap waits for arrival and is applied in StartPose, not while walking.
        pendingSwap = st.swap;

        if (walk)
        {
            Vector3 from = transform.localPosition;
            from.y = 0;
            target.y = 0;
            path = RoomNav.Path(seg, rb, from, target, margin); // around the whole room, through the passages between furniture
            // An unreachable target drops the activity instead of leaving the character stuck
            // mid-step.
            if (path.Count == 0) { Release(true); idle = 1f; return; }
            walking = true;
        }
        else StartPose();
    }

    // A pose step has started: apply the pending swap to the first station and turn
    // towards the station's target (or keep the last walking direction).
    void StartPose()
    {
        if (pose == "kick") GameAudio.Play(GameAudio.Fx.Kick);
        if (pendingSwap != BayCrewArea.Swap.None && firstSpot != null && firstSpot.swap != null)
            firstSpot.swap.SetFull(pendingSwap == BayCrewArea.Swap.MakeFull);
        pendingSwap = BayCrewArea.Swap.None;
        if (curSpot == null && lastMove.sqrMagnitude > 0.0001f) facing = lastMove;
        if (curSpot != null && curSpot.target != null) // at a station the character faces its target
        {
            var dir = curSpot.target.position - transform.position;
            dir.y = 0;
            if (dir.sqrMagnitude > 0.0001f) facing = dir.normalized;
        }
    }

    void LateUpdate()
    {
        if (Application.isPlaying) UpdatePoseSound();
        if (!Application.isPlaying || area == null || w.dragging || w.seat != null) return;
        var cam = Camera.main;
        // No main camera means no facing to choose sprites from, so the sprite is left unchanged
        // this frame.
        if (cam == null) return;

        var o = w.character != null ? w.character.Outfit(area.outfitKey) : null;
        Sprite sprite = null;
        bool flip = false;
        if (walking && o != null)
        {
            // Cross-direction: with a missing side we use the opposite one with flip
            float sign = Vector3.Dot(lastMove, cam.transform.right);
            var arr = sign >= 0f ? o.walkRight : o.walkLeft;
            // With no frames for the needed side, the other side's frames are shown mirrored.
            if (arr == null || arr.Length == 0) { if (sign < 0f && o.walkRight != null && o.walkRight.Length > 0) { arr = o.walkRight; flip = true; } }
            if (arr == null || arr.Length == 0) { if (sign >= 0f && o.walkLeft != null && o.walkLeft.Length > 0) { arr = o.walkLeft; flip = true; } }
            // Frame index advances every frameTime seconds of walking, e.g. 0.9 s at 0.3 s gives
            // frame 3 mod the count.
            if (arr != null && arr.Length > 0) sprite = arr[((int)(walkClock / frameTime)) % arr.Length];
        }
        else if (!walking && o != null && !string.IsNullOrEmpty(pose))
        {
            var ps = o.Pose(pose);
            if (ps != null) sprite = ps.Pick(CrewPose.YawToCamera(facing, transform, cam), out flip);
        }
        if (sprite != null)
        {
            w.spriteOverride = true;
            w.ShowSprite(sprite, flip);
        }
        else w.spriteOverride = false;
    }
}
