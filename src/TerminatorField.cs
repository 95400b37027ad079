using UnityEngine;

// Drifts the light/dark field while it is moving and spawns mountains at random
// distances ahead of the ferry along it.
public class TerminatorField : MonoBehaviour
{
    public Saucer saucer;
    public MoonTerrain terrain;
    [Tooltip("Off until the tutorial ends (it turns it on)")]
    public bool moving;

    [Header("Mountains")]
    public bool spawnMountains = true;
    [Tooltip("Seconds between mountains")]
    public Vector2 spawnInterval = new Vector2(20f, 40f);
    [Tooltip("Distance ahead of the ferry along the field, m")]
    public Vector2 spawnDistance = new Vector2(3000f, 6000f);
    [Tooltip("Mountain foot radius, m (width up to 300 m)")]
    public Vector2 mountainRadius = new Vector2(100f, 150f);
    public Vector2 mountainHeight = new Vector2(40f, 90f);
    [Tooltip("Speed along the field assumed for the arrival time when the ferry is slower, m/s")]
    public float minAssumedSpeed = 100f;

    float nextSpawn;
    bool started;

    MoonMapData Map => saucer != null ? saucer.map : null;

    void Awake()
    {
        // Clears runtime state left from earlier runs, such as spawned mountains and drift, before
        // play starts.
        if (Map != null) Map.ResetRuntime();
    }

    void Update()
    {
        var map = Map;
        if (map == null || GameClock.Paused) return;
        if (!started)
        {
            // the first mountain comes after a normal wait, not immediately
            started = true;
            // Time runs on GameClock, so a pause stops both drift and spawn timers.
            nextSpawn = GameClock.Time + UnityEngine.Random.Range(spawnInterval.x, spawnInterval.y);
        }
        if (moving) map.fieldShift += map.fieldSpeed * GameClock.Delta;

        if (spawnMountains && GameClock.Time >= nextSpawn)
        {
            nextSpawn = GameClock.Time + UnityEngine.Random.Range(spawnInterval.x, spawnInterval.y);
            // random position across the field, at the chosen distance along it
            float distance = UnityEngine.Random.Range(spawnDistance.x, spawnDistance.y);
            SpawnMountain(distance, null,
                          UnityEngine.Random.Range(mountainRadius.x, mountainRadius.y),
                          UnityEngine.Random.Range(mountainHeight.x, mountainHeight.y));
        }
    }

    // Which way is "ahead" along the field: toward the ship's travel.
    public float AheadSign()
    {
        var map = Map;
        Vector3 v = saucer.velocity;
        // Only a northward speed below -1 m/s counts as backward; a stopped or slow ferry is
        // treated as heading forward.
        return v.x * map.FieldNorth.x + v.z * map.FieldNorth.z < -1f ? -1f : 1f;
    }

    // A point the given distance ahead of the ferry, at the given place across the field
    // (random when not given), allowing for the field's drift until the ferry gets there.
    public Vector2 AheadPoint(float distance, float? acrossInField, float margin)
    {
        var map = Map;
        Vector3 v = saucer.transform.position;
        float speed = saucer.velocity.x * map.FieldNorth.x + saucer.velocity.z * map.FieldNorth.z;
        float sign = AheadSign();
        // A slow or stopped ferry still gets a finite arrival time: 3000 m at minAssumedSpeed 100
        // gives 30 s.
        float assumed = Mathf.Max(minAssumedSpeed, Mathf.Abs(speed));
        float arrive = distance / assumed;          // seconds until the ferry gets there
        // Keeps the point at least margin from the field edge; a margin larger than half the width
        // pins it to the centre.
        float wide = Mathf.Max(0f, map.fieldWidth * 0.5f - margin);
        float a = acrossInField ?? UnityEngine.Random.Range(-wide, wide);
        // The field centre is moved back by the drift expected before arrival, so the point is
        // still inside the field when the ferry reaches it; with no drift it uses the current
        // centre.
        float b = map.FieldCenterNow - map.fieldSpeed * (moving ? arrive : 0f)
                + Mathf.Clamp(a, -wide, wide);
        float c = map.Along(v.x, v.z) + sign * distance;
        return map.FieldPoint(c, b);
    }

    // A mountain ahead, kept clear of obstacles when its place across the field is picked
    // at random (null after eight failed tries). The terrain is invalidated around it.
    public MoonMapData.Mountain SpawnMountain(float distance, float? acrossInField,
                                              float radius, float height)
    {
        var map = Map;
        MoonMapData.Mountain spawned = null;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector2 point = AheadPoint(distance, acrossInField, radius);
            bool clear = true;
            foreach (var o in map.Obstacles())
                if (Vector2.Distance(o.Item1, point) < o.Item2 / 0.75f + radius)
                { clear = false; break; }
            // A fixed across position is accepted even when blocked; only random placement
            // retries.
            if (!clear && !acrossInField.HasValue) continue;
            spawned = new MoonMapData.Mountain { pos = point, radius = radius, height = height };
            break;
        }
        if (spawned == null) return null;
        map.spawned.Add(spawned);
        if (terrain != null) terrain.Invalidate(spawned.pos, spawned.radius);
        return spawned;
    }
}
