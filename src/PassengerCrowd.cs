using System.Collections.Generic;
using UnityEngine;

// A crowd of road passengers in the upper cab: billboard sprite figures on
// concentric rings around the nearest point of the road, spaced so they don't
// overlap. While idle they shuffle back and forth a little; pay time the driver
// picks one and it walks away.
// Nothing here runs in the editor (there is no camera).
public class PassengerCrowd : MonoBehaviour
{
    public float innerRadius = 2.3f;       // the road's near point: no one stands closer
    public float outerRadius = 8.05f;
    [Tooltip("Distance between rings of people, m")]
    public float ringStep = 0.7f;          // m between rings
    [Tooltip("Distance between neighbours along a ring, m")]
    public float spacing = 0.85f;          // m between neighbours along a ring
    public Vector2 scaleRange = new Vector2(0.90f, 1.04f);
    public Vector2 toneRange  = new Vector2(0.82f, 1.12f); // shade of the sprite's grey shirt

    [Tooltip("Shuffling amplitude, m")]
    public float sway = 0.12f;             // m, shuffling
    [Tooltip("While someone can be chosen: wider and faster back and forth")]
    public float agitatedSway = 0.55f, agitatedSpeed = 3f;
    public int seed = 11;

    public Sprite[] sprites;
    public Material material;

    [System.NonSerialized] public bool agitated;

    class Fig { public Transform t; public Vector3 home, side; public float phase, speed; }
    readonly List<Fig> figs = new List<Fig>();
    float agit, agitClock;
    Transform root;

    void Start()
    {
        Build(seed);
    }

    /// <summary>
    /// Rebuilding destroys the previous root and its figures first, so calling this again replaces
    /// the crowd rather than adding to it. The same seed always gives the same layout.
    /// </summary>
    public void Build(int buildSeed)
    {
        if (root != null) Destroy(root.gameObject);
        figs.Clear();
        // With no sprites there is no root and no figures; Update, Count and the Pop methods then
        // see an empty list.
        if (sprites == null || sprites.Length == 0) return;

        var rnd = new System.Random(buildSeed);
        float R(float a, float o) { return a + (float)rnd.NextDouble() * (o - a); }

        root = new GameObject("Crowd").transform;
        root.SetParent(transform, false);

        int rings = 0;
        // The 0.001 slack keeps the last ring when float steps land just past outerRadius; with
        // the defaults, rings run from 2.3 to 8.0 in steps of 0.7, nine in all.
        for (float r = innerRadius; r <= outerRadius + 0.001f; r += ringStep, rings++)
        {
            // enough slots that they are this far apart along the ring
            int slots = Mathf.Max(6, Mathf.RoundToInt(2f * Mathf.PI * r / spacing));
            float offset = R(0f, 360f);
            for (int k = 0; k < slots; k++)
            {
                // Each figure is jittered by up to 0.3 of a slot, so neighbours stay ordered
                // around the ring and never swap places.
                float ang = (offset + 360f * (k + R(-0.3f, 0.3f)) / slots) * Mathf.Deg2Rad;
                // The radial jitter may step 0.1 inside innerRadius but never past outerRadius.
                float rr = Mathf.Clamp(r + R(-0.2f, 0.2f), innerRadius - 0.1f, outerRadius);

                var go = new GameObject("Fig");
                go.transform.SetParent(root, false);
                var home = new Vector3(Mathf.Cos(ang) * rr, 0f, Mathf.Sin(ang) * rr);
                go.transform.localPosition = home;
                go.transform.localScale = Vector3.one * R(scaleRange.x, scaleRange.y);

                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = sprites[rnd.Next(sprites.Length)];
                sr.sharedMaterial = material;
                sr.flipX = rnd.NextDouble() < 0.5;
                float tone = R(toneRange.x, toneRange.y);
                sr.color = new Color(tone, tone, tone, 1f);
                sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sr.receiveShadows = false;

                var b = go.AddComponent<Billboard>();
                b.tilt = 1f;

                figs.Add(new Fig {
                    t = go.transform, home = home,
                    side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)),
                    phase = R(0f, 6.28f), speed = R(0.3f, 0.7f)
                });
            }
        }
    }

    void Update()
    {
        // Agitation eases between 0 and 1 over about two thirds of a second, so the sway and speed
        // change gradually.
        agit = Mathf.MoveTowards(agit, agitated ? 1f : 0f, Time.deltaTime * 1.5f);
        // A shared clock whose rate is scaled, rather than scaling time inside the sine, keeps
        // figures from jumping when the speed changes.
        agitClock += Time.deltaTime * Mathf.Lerp(1f, agitatedSpeed, agit);
        float a = Mathf.Lerp(sway, agitatedSway, agit);

        foreach (var f in figs)
        {
            // Hidden figures are skipped, so a popped-out figure keeps its last offset until it is
            // shown again.
            if (!f.t.gameObject.activeSelf) continue;
            f.t.localPosition = f.home + f.side * (Mathf.Sin(agitClock * f.speed + f.phase) * a);
        }
    }

    // Shows or hides the whole crowd.
    public void SetVisible(bool on)
    {
        if (root != null) root.gameObject.SetActive(on);
    }

    // Brings back the hidden figure whose spot is nearest to `near`.
    public void PopIn(Vector3 near)
    {
        Fig best = null; float bd = float.MaxValue;
        foreach (var f in figs)
        {
            if (f.t.gameObject.activeSelf) continue;
            float d = (f.home - near).sqrMagnitude;
            if (d < bd) { bd = d; best = f; }
        }
        // If every figure is already showing, this does nothing.
        if (best != null) best.t.gameObject.SetActive(true);
    }
    public int Count { get { int n = 0; foreach (var f in figs) if (f.t.gameObject.activeSelf) n++; return n; } }

    // Pay time: of the passengers still in the crowd, the nearest one leaves it.
    // Returns the spot it stood in, so the caller can send it from there.
    public Vector3 PopOut(Vector3 near)
    {
        Fig best = null; float bd = float.MaxValue;
        foreach (var f in figs)
        {
            if (!f.t.gameObject.activeSelf) continue;
            float d = (f.home - near).sqrMagnitude;
            if (d < bd) { bd = d; best = f; }
        }
        // With no visible figure left, the caller gets back its own point.
        if (best == null) return near;
        best.t.gameObject.SetActive(false);
        return best.home;
    }
}
