using UnityEngine;

/// <summary>
/// Solar storm: the rings spin in opposite ways for the storm's duration, then
/// stop on a quarter turn. Waves sweep the field from the light to the dark;
/// each wave that reaches the ferry tires every crew member a little.
/// </summary>
public class SolarStorm : MonoBehaviour
{
    public Saucer saucer;
    public ShipSystems ship;
    public GameHud hud;
    public SaucerRing[] rings;

    [Tooltip("First storm this long after it is turned on, s")] public float firstDelay = 20f;
    [Tooltip("Calm between storms, s (game time)")] public Vector2 calm = new Vector2(50f, 80f);
    public float duration = 18f;
    [Tooltip("Ring spin during a storm, degrees per second (rings turn opposite ways)")] public float ringSpin = 22f;
    public int waves = 3;
    [Tooltip("Wave speed across the field toward the dark, m/s")] public float waveSpeed = 140f;
    [Tooltip("Waves start this far west of the field's light edge, m")] public float waveStart = 500f;
    public float waveFatigue = 10f;
    [System.NonSerialized] public bool active;
    float nextStorm = -1f;
    float stormT = -1f;
    readonly float[] waveAcross = new float[3];
    readonly bool[] waveHit = new bool[3];
    readonly float[] waveLaunch = new float[3];
    float level;
    public bool Raging => stormT >= 0f;
    float[] startYaw;

    void Start()
    {
        startYaw = new float[rings != null ? rings.Length : 0];
        for (int i = 0; i < startYaw.Length; i++) startYaw[i] = rings[i].transform.localEulerAngles.y;
        for (int i = 0; i < 3; i++) waveAcross[i] = -1e6f;
    }

    void Update()
    {
        var map = saucer != null ? saucer.map : null;
        if (map == null) return;
        float dt = GameClock.Delta;

        if (active && !Raging)
        {
            // The first storm is scheduled only once the system is active; later storms are
            // scheduled by End.
            if (nextStorm < 0f) nextStorm = GameClock.Time + firstDelay;
            if (GameClock.Time >= nextStorm) Begin(map);
        }

        if (Raging)
        {
            stormT += dt;
            // waves start west of the field and move east; others wait for their launch time
            float from = map.FieldCenterNow - map.fieldWidth * 0.5f - waveStart;
            // The wave arrays hold three entries, so any waves above three are ignored.
            for (int w = 0; w < Mathf.Min(waves, 3); w++)
            {
                if (stormT < waveLaunch[w]) continue;
                // The sentinel -1e6 marks an unlaunched wave; it also places the wave far off the
                // field for the shader.
                if (waveAcross[w] < -1e5f) waveAcross[w] = from;
                waveAcross[w] += waveSpeed * dt;
                var p = saucer.transform.position;
                // Each wave hits once, when its front passes the ferry's across coordinate.
                if (!waveHit[w] && waveAcross[w] >= map.Across(p.x, p.z))
                {
                    waveHit[w] = true;
                    Hit();
                }
            }
            // The storm ends once its duration is over and every wave has passed the ferry.
            if (stormT >= duration && System.Array.IndexOf(waveHit, false, 0, Mathf.Min(waves, 3)) < 0) End();
        }

        // The visual level ramps over two real seconds, so it eases even while game time is
        // paused.
        level = Mathf.MoveTowards(level, Raging ? 1f : 0f, Time.deltaTime / 2f);
        Shader.SetGlobalFloat("_PStorm", level);   // the atmosphere thickens
        Shader.SetGlobalVector("_PWaves", new Vector4(waveAcross[0], waveAcross[1], waveAcross[2], 0f));   // storm fire waves
    }

    void Begin(MoonMapData map)
    {
        stormT = 0f;
        RunStats.storms++;
        for (int w = 0; w < 3; w++) { waveAcross[w] = -1e6f; waveHit[w] = false;
            // Waves are spread from 3 s up to duration − 3 s. Example: duration 18 with 3 waves
            // gives launches at 3, 9 and 15 s.
            waveLaunch[w] = 3f + w * (duration - 6f) / Mathf.Max(1, waves - 1); }
        for (int i = 0; i < startYaw.Length; i++)
            rings[i].spinSpeed = (i % 2 == 0 ? 1f : -1f) * ringSpin;   // pairs turn opposite ways
        if (hud != null) hud.Toast("Солнечный шторм!", 3f);
        GameAudio.Play(GameAudio.Fx.Alarm);
    }

    void End()
    {
        stormT = -1f;
        // The calm length is random between calm.x and calm.y.
        nextStorm = GameClock.Time + Random.Range(calm.x, calm.y);
        for (int w = 0; w < 3; w++) waveAcross[w] = -1e6f;
        for (int i = 0; i < startYaw.Length; i++)
        {
            // finish the turn in the spin direction to the nearest quarter from the start yaw
            float dir = Mathf.Sign(rings[i].spinSpeed);
            rings[i].spinSpeed = 0f;
            // The offset from the start yaw, folded into 0 to 90°.
            float cur = Mathf.Repeat(rings[i].transform.localEulerAngles.y - startYaw[i], 90f);
            // Forward spin turns ahead to the next quarter and reverse spin turns back, so the
            // rings never reverse. Example: cur 30 gives +60 forward or −30 reverse.
            float fix = dir > 0 ? (cur < 0.01f ? 0f : 90f - cur) : -cur;
            rings[i].RotateBy(fix);
        }
    }

    void Hit()
    {
        foreach (var sw in saucer.disk.GetComponentsInChildren<SaucerWeight>())
        {
            if (sw.npc || !sw.gameObject.activeInHierarchy) continue;
            // Clamped at zero, so a wave never triggers onExhausted by itself.
            sw.fatigue = Mathf.Max(0f, sw.fatigue - waveFatigue);
        }
        RunStats.waves++;
        if (hud != null) hud.Toast("Волна шторма: экипаж устал", 2f);
        GameAudio.Play(GameAudio.Fx.Beep);
    }

    void OnDisable() { Shader.SetGlobalFloat("_PStorm", 0f); }   // the global value outlives scene reloads
}
