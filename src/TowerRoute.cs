/*
 * Schedules towers beside the route ahead while running is set, and keeps the holo table's tower
 * list pruned. A weight dropped on the engineering table becomes a glider flight toward the
 * nearest unverified tower. OnDropped picks that tower, Send stores it as target and launches the
 * glider, and OnLanded marks the same target verified. The target is exempt from pruning until
 * then, and sending blocks a second launch while one is pending.
 */
using UnityEngine;

// Towers: periodically one appears beside the route some way ahead. Dropping a weight
// on the engineering table sends the glider toward the nearest unchecked tower within
// reach; when the glider lands, that tower counts as verified.
public class TowerRoute : MonoBehaviour
{
    public ShipSystems ship;
    public HoloMapTable holo;
    public GliderMission glider;
    public TerminatorField field;
    public GameHud hud;

    [Tooltip("Seconds of game time between towers")]
    public Vector2 interval = new Vector2(40f, 80f);
    [Tooltip("Ahead along the field, m")]
    public Vector2 ahead = new Vector2(1500f, 3000f);
    [Tooltip("Past the field edge, m")]
    public Vector2 beside = new Vector2(100f, 400f);
    [Tooltip("At most this many unchecked towers at once")]
    public int maxUnchecked = 3;
    [Tooltip("The drone reaches towers this close, m")]
    public float droneReach = 4000f;
    [Tooltip("Towers this far behind leave the table, m")]
    public float forgetBehind = 4000f;

    [System.NonSerialized] public bool running;    // the field is moving

    float next = -1f;
    bool sending;
    HoloMapTable.Tower target;

    void Start()
    {
        // Subscribed here and removed in OnDestroy, so the static event keeps no handler once this
        // object is gone.
        WeightDragger.onDropped += OnDropped;
        if (glider != null) glider.onLanded += OnLanded;
    }

    void OnDestroy()
    {
        WeightDragger.onDropped -= OnDropped;
        if (glider != null) glider.onLanded -= OnLanded;
    }

    void Update()
    {
        if (!running || ship == null || holo == null) return;
        // A negative value means nothing is scheduled yet; the first tower comes after half a
        // normal wait, 20 to 40 s with defaults.
        if (next < 0f) next = GameClock.Time + UnityEngine.Random.Range(interval.x, interval.y) * 0.5f;
        var map = ship.saucer.map;
        if (GameClock.Time >= next)
        {
            next = GameClock.Time + UnityEngine.Random.Range(interval.x, interval.y);
            // The timer restarts even when the cap on unchecked towers skips this spawn.
            if (holo.towers.FindAll(t => !t.verified).Count < maxUnchecked) Spawn(map);
        }
        Vector3 pos = ship.saucer.transform.position;
        float along = map.Along(pos.x, pos.z);
        float sign = field != null ? field.AheadSign() : 1f;
        // Drops towers more than forgetBehind behind the ferry along the field, measured in its
        // direction of travel, except the one the glider is heading for.
        holo.towers.RemoveAll(t => t != target
            && (map.Along(t.worldXZ.x, t.worldXZ.y) - along) * sign < -forgetBehind);
    }

    void Spawn(MoonMapData map)
    {
        // An across position of 0 places the base point at the field centre expected when the
        // ferry arrives. The point is then pushed to a random side, 100 to 400 m past the edge
        // with defaults.
        Vector2 p = field.AheadPoint(UnityEngine.Random.Range(ahead.x, ahead.y), 0f, 0f);
        float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        float edge = map.fieldWidth * 0.5f + UnityEngine.Random.Range(beside.x, beside.y);
        Vector3 e = map.FieldEast;
        p += new Vector2(e.x, e.z) * side * edge;
        holo.towers.Add(new HoloMapTable.Tower { worldXZ = p, verified = false });
        if (ShipSystems.Count(ship.comms) > 0 && hud != null)
            hud.Toast("На столе связи новая вышка", 2.5f);
    }

    HoloMapTable.Tower Nearest()
    {
        Vector3 pos = ship.saucer.transform.position;
        Vector2 here = new Vector2(pos.x, pos.z);
        HoloMapTable.Tower best = null;
        // Starting at droneReach means towers farther away than that in straight-line XZ distance
        // are never chosen; null is returned when none qualifies.
        float bestD = droneReach;
        foreach (var t in holo.towers)
        {
            if (t.verified) continue;
            float d = Vector2.Distance(t.worldXZ, here);
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    void OnDropped(SaucerWeight w)
    {
        if (!running || sending || w == null || w.npc || glider == null || !glider.IsHome) return;
        // Only a weight whose parent is the engineering object counts as dropped on the table.
        if (w.transform.parent != ship.engineering.transform) return;   // on the table
        var toward = Nearest();
        if (toward == null) return;
        StartCoroutine(Send(w, toward));
    }

    System.Collections.IEnumerator Send(SaucerWeight kicker, HoloMapTable.Tower t)
    {
        sending = true;
        target = t;
        // a crew member who dropped the weight goes to kick the drone before it launches
        var brain = kicker.GetComponent<CrewBrain>();
        yield return null;       // let the drop finish first
        if (brain != null && brain.Force("Пнуть дрон"))
        {
            float limit = 20f;
            // Waits until the crew member leaves the forced activity, or at most 20 s of scaled
            // time, before launching.
            while (brain != null && brain.CurrentActivity == "Пнуть дрон" && limit > 0f)
            {
                limit -= Time.deltaTime;
                yield return null;
            }
        }
        glider.Launch();
        sending = false;
    }

    void OnLanded()
    {
        if (target == null) return;
        target.verified = true;
        target = null;
        RunStats.towers++;
        if (hud != null) hud.Toast("Вышка проверена", 2.5f);
    }
}
