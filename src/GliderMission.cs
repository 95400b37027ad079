using System.Linq;
using UnityEngine;

/// The drone mission:
/// inflate in the bay → appear by sinking from the disk's top down into the bay →
/// fly outward, clear of the ship → hover away while a rover is summoned → fly back →
/// [circle in a radius when the rover hasn't shown / will never show] → a crew member
/// finds her in the drone-ready area → drone ready → she flies to the bay they're
/// standing in → hatch opens, the drone sinks in →
/// stows, hatch closes, deflates, crew frees.
public class GliderMission : MonoBehaviour
{
    public enum State { Home, Inflating, Sinking, Leaving, Away, Returning, Circling, ToHatch, Rising, Deflating }

    public DroneEglider drone;      // the bay drone
    public Saucer saucer;
    public Transform hatch;         // bay ceiling point over the hatch — find target
    public Transform leafA, leafB;  // the hatch's two doors
    public RingSegment bay;         // the bay with the ready area

    public float awaySeconds = 30f;
    public float flySpeed = 20f;
    public float outDistance = 220f;
    public float circleRadius = 52f;
    public float circleSpeed = 14f;
    [Tooltip("Under the disk the drone sinks this far below the bay floor, m")]
    public float sinkDepth = 5f;

    public State state;
    public bool IsHome => state == State.Home;
    public bool IsCircling => state == State.Circling;
    public System.Action onLanded;

    Vector3 homeLocal;
    Quaternion homeRot;
    Vector3 leafAHome, leafBHome;
    float timer, hatchOpen, hatchTarget;
    float circleAngle;
    Vector3 outDir;
    GameObject hole;            // dark plane in the open hatch
    float[] savedWeights;       // drone activities' weights, suppressed while she's away
    float lastHatchTarget;
    AudioSource flightSrc;      // her thruster loop, spatialised on the drone

    /// The drone's drive: an AudioSource on her, looping the booster while she's
    /// sunk or flying.
    void UpdateFlightSound()
    {
        // Without a loop clip configured the drone stays silent instead of throwing.
        var g = GameAudio.I;
        if (g == null || g.droneLoop == null) return;
        // Home, Inflating, Away and Deflating count as not flying; Away is silent because the
        // drone is hidden then.
        bool flying = state == State.Sinking || state == State.Leaving || state == State.Returning
            || state == State.Circling || state == State.ToHatch || state == State.Rising;
        // The source is created lazily on the first frame a clip exists and then reused for the
        // whole mission.
        if (flightSrc == null)
        {
            flightSrc = drone.gameObject.AddComponent<AudioSource>();
            flightSrc.clip = g.droneLoop;
            flightSrc.loop = true;
            flightSrc.playOnAwake = false;
            flightSrc.spatialBlend = 0.8f;
            flightSrc.rolloffMode = AudioRolloffMode.Linear;
            flightSrc.minDistance = 30f;
            flightSrc.maxDistance = 250f;
        }
        flightSrc.volume = GameAudio.EffectsVolume;
        // activeInHierarchy is checked because an AudioSource on an inactive object cannot play.
        if (flying && drone.gameObject.activeInHierarchy && !flightSrc.isPlaying) flightSrc.Play();
        else if (!flying && flightSrc.isPlaying) flightSrc.Stop();
    }

    void Start()
    {
        homeLocal = drone.transform.localPosition;
        homeRot = drone.transform.localRotation;
        if (leafA) leafAHome = leafA.localPosition;
        if (leafB) leafBHome = leafB.localPosition;
        // A dark plane just under the doors when open.
        hole = GameObject.CreatePrimitive(PrimitiveType.Plane);
        hole.name = "HatchHole";
        Destroy(hole.GetComponent<Collider>());
        hole.transform.SetParent(hatch, false);
        hole.transform.localPosition = new Vector3(0, 0.006f, 0);
        hole.transform.localScale = new Vector3(11.9f, 0.01f, 4.9f);
        var m = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = new Color(0.02f, 0.02f, 0.025f) };
        var mr = hole.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        hole.SetActive(false);
    }

    public void Launch()
    {
        // A launch request is ignored unless the drone is stowed, so repeated calls do not restart
        // the mission.
        if (state != State.Home) return;
        drone.onMission = true;
        state = State.Inflating;
        // The extra 0.2 s gives the inflate animation time to finish before the hatch starts
        // opening.
        timer = drone.inflateSeconds + 0.2f;
        SetDroneActivities(false);   // no vacuum duty while she's out on her rounds
    }

    public void ResetHome()
    {
        drone.gameObject.SetActive(true);
        drone.transform.SetParent(bay.transform, false);
        drone.transform.localPosition = homeLocal;
        drone.transform.localRotation = homeRot;
        drone.onMission = false;
        drone.ResetMotion();
        hatchTarget = 0f;
        state = State.Home;
        SetDroneActivities(true);
    }

    bool CrewInBay => ShipSystems.Count(bay) > 0;

    void Update()
    {
        float dt = Time.deltaTime;
        // The sound plays once per change of target, not every frame that the doors are moving.
        if (hatchTarget != lastHatchTarget)
        {
            // Any request to move the hatch doors — the sound is one, the motion chases.
            lastHatchTarget = hatchTarget;
            GameAudio.Play(GameAudio.Fx.Hatch);
        }
        // MoveTowards with step dt moves hatchOpen by one unit per second, so a full open or close
        // takes about 1 s.
        hatchOpen = Mathf.MoveTowards(hatchOpen, hatchTarget, dt);      // ~1s door travel
        UpdateFlightSound();
        if (leafA) leafA.localPosition = leafAHome + Vector3.forward * 2.6f * hatchOpen;
        if (leafB) leafB.localPosition = leafBHome - Vector3.forward * 2.6f * hatchOpen;
        if (hole) hole.SetActive(hatchOpen > 0.01f);

        var dt_ = drone.transform;
        var t = saucer.transform;          // mission local space = the disk's
        switch (state)
        {
            case State.Home: break;

            case State.Inflating:
                timer -= dt;
                if (timer <= 0f)
                {
                    hatchTarget = 1f;
                    if (hatchOpen >= 1f) { state = State.Sinking; }
                }
                break;

            case State.Sinking:
                // Sinks at sinkDepth/2 per second, so the descent always takes about 2 s whatever
                // the depth.
                dt_.localPosition = Vector3.MoveTowards(dt_.localPosition, homeLocal + Vector3.down * sinkDepth, sinkDepth / 2f * dt);
                if (dt_.localPosition.y <= homeLocal.y - sinkDepth + 0.01f)
                {
                    // From here the drone lives in the saucer's space, so outDir and every later
                    // target are saucer-local.
                    dt_.SetParent(t, true);   // free, keep world position
                    drone.ResetMotion();
                    Vector3 flat = dt_.localPosition;
                    flat.y = 0;
                    // Near the disk centre (within 1 m) the horizontal direction is unreliable, so
                    // it falls back to forward.
                    outDir = flat.sqrMagnitude > 1f ? flat.normalized : Vector3.forward;
                    state = State.Leaving;
                    // With the defaults, 220 / 20 gives 11 s of flying outward.
                    timer = outDistance / flySpeed;
                    hatchTarget = 0f;   // doors close behind her
                }
                break;

            case State.Leaving:
                Fly(dt_, dt_.localPosition + outDir * 10f, flySpeed);
                timer -= dt;
                if (timer <= 0f)
                {
                    drone.gameObject.SetActive(false);   // out of sight; not drawn while away
                    state = State.Away;
                    timer = awaySeconds;
                }
                break;

            case State.Away:
                timer -= dt;   // hovering out at outDistance; rover "summoned" in spirit
                if (timer <= 0f)
                {
                    drone.gameObject.SetActive(true);
                    // Reappears on the same ray it left by, at outDistance, at a safe height from
                    // LowY.
                    dt_.localPosition = outDir * outDistance + Vector3.up * LowY(outDir * outDistance);
                    drone.ResetMotion();
                    state = State.Returning;
                }
                break;

            case State.Returning:
                Vector3 cir = outDir * circleRadius;
                // Heads for the point on the circle along outDir, so Circling can start from the
                // matching angle.
                if (Fly(dt_, cir, flySpeed))
                {
                    if (CrewInBay) state = State.ToHatch;       // the retrieval crew made it back
                    else
                    {
                        state = State.Circling;                 // nobody to retrieve — radius until someone does
                        circleAngle = Mathf.Atan2(outDir.z, outDir.x);
                    }
                }
                break;

            case State.Circling:
                // Angular speed = linear speed / radius: 14 / 52 ≈ 0.27 rad/s, one lap in about 23
                // s.
                circleAngle -= circleSpeed / circleRadius * dt;   // clockwise from above
                var p = new Vector3(Mathf.Cos(circleAngle), 0, Mathf.Sin(circleAngle)) * circleRadius;
                Fly(dt_, p, flySpeed);
                if (CrewInBay) state = State.ToHatch;     // a crew member found her
                break;

            case State.ToHatch:
                var hatchLocal = t.InverseTransformPoint(hatch.position);
                hatchLocal.y = 0;
                // Only horizontal distance counts; within 12 m the doors are asked to open.
                if ((new Vector3(dt_.localPosition.x, 0, dt_.localPosition.z) - hatchLocal).magnitude < 12f)
                    hatchTarget = 1f;   // doors start opening as she comes over
                // She waits over the hatch until the doors are fully open before she is reparented
                // and starts rising.
                if (Fly(dt_, hatchLocal, flySpeed * 0.6f) && hatchOpen >= 1f)
                {
                    dt_.SetParent(bay.transform, true);
                    drone.ResetMotion();
                    // Snaps to the sunk pose under home, in bay space, mirroring where Sinking
                    // ended.
                    dt_.localPosition = homeLocal + Vector3.down * sinkDepth;
                    dt_.localRotation = homeRot;
                    state = State.Rising;
                }
                break;

            case State.Rising:
                dt_.localPosition = Vector3.MoveTowards(dt_.localPosition, homeLocal, sinkDepth / 2f * dt);
                dt_.localRotation = homeRot;
                if ((dt_.localPosition - homeLocal).sqrMagnitude < 1e-4f)
                {
                    hatchTarget = 0f;
                    drone.onMission = false;
                    state = State.Deflating;
                    timer = drone.inflateSeconds + 0.2f;
                }
                break;

            case State.Deflating:
                timer -= dt;
                if (timer <= 0f)
                {
                    state = State.Home;
                    SetDroneActivities(true);
                    onLanded?.Invoke();
                }
                break;
        }
    }

    float LowY(Vector3 local)
    {
        var t = saucer.transform;
        var w = t.TransformPoint(local);
        float gw = saucer.map != null ? saucer.map.Height(w.x, w.z) : 0f;
        // Keeps her 0.4 m above the terrain and never lower than the sunk depth under the disk
        // origin plus 1.47; the result is relative to the saucer's y.
        return Mathf.Max(gw + 0.4f, t.TransformPoint(Vector3.zero).y + 1.47f - sinkDepth) - t.position.y;
    }

    /// Move the local-space transform toward target, at speed, turning the nose toward it. Returns true on arrival (xz).
    bool Fly(Transform t, Vector3 target, float speed)
    {
        float dt = Time.deltaTime;
        Vector3 pos = t.localPosition;
        Vector3 to = target - pos;
        // Only XZ is steered; height is eased separately toward LowY.
        to.y = 0;
        float step = speed * dt;
        bool arrived = to.magnitude <= step;
        Vector3 next = arrived ? new Vector3(target.x, pos.y, target.z) : pos + to.normalized * step;
        // Height follows the terrain with a rate of 4/s, so it does not jump over sudden steps.
        next.y = Mathf.Lerp(pos.y, LowY(next), 1f - Mathf.Exp(-4f * dt));
        t.localPosition = next;
        // A zero direction is skipped because LookRotation needs a non-zero vector.
        if (to.sqrMagnitude > 1e-4f)
            t.localRotation = Quaternion.Slerp(t.localRotation, Quaternion.LookRotation(to.normalized, Vector3.up), 1f - Mathf.Exp(-6f * dt));
        return arrived;
    }

    // Vacuuming and kicking the drone make no sense while she's outdoors — the
    // bay's activity pool would pick them; they return with her next round.
    public string[] droneActivities = { "Пылесосить дрон", "Пнуть дрон" };

    void SetDroneActivities(bool on)
    {
        var bayArea = bay.GetComponent<BayCrewArea>();
        if (bayArea == null) return;
        // Weights are captured only once, on the first call, so a second disable cannot overwrite
        // them with zeros.
        if (savedWeights == null)
        {
            savedWeights = new float[droneActivities.Length];
            for (int i = 0; i < droneActivities.Length; i++)
            {
                var a = bayArea.activities.Find(x => x.name == droneActivities[i]);
                savedWeights[i] = a != null ? a.weight : 0f;
            }
        }
        for (int i = 0; i < droneActivities.Length; i++)
        {
            var a = bayArea.activities.Find(x => x.name == droneActivities[i]);
            // Activities missing from the pool are skipped; a name with no match stays 0 when
            // restored.
            if (a != null) a.weight = on ? savedWeights[i] : 0f;
        }
    }
}
