using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A cover over a bay: a prism over a ring sector whose own material copy fades through dust, dark and glow
/// amounts, with optional dust puff sprites drifting above it while the dust clears.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class BayCover : MonoBehaviour
{
    public float innerRadius;
    public float outerRadius = 10f;
    public float startAngle;
    public float endAngle = 90;
    public float bottom = -0.5f;
    public float top = 6.5f;
    /// <summary>0..1 dust amount fed to the material.</summary>
    [Range(0f, 1f)] public float dust;
    /// <summary>0..1 dark amount fed to the material.</summary>
    [Range(0f, 1f)] public float dark;
    public float fadeSpeed = 2.5f;
    /// <summary>Seconds for a full dust fade.</summary>
    public float dustClearSeconds = 3f;

    [Header("Dust puffs drifting over the haze (optional)")]
    public Sprite[] puffSprites;
    public Material puffMaterial;
    [Tooltip("Floor area per puff, m²")]
    public float puffArea = 9f;
    public float puffDrift = 0.8f;
    [Range(0f, 1f)] public float glow;

    float dustTarget;
    float darkTarget;
    float glowTarget;
    Material mat;
    Mesh mesh;

    /// <summary>True while the dust is set on.</summary>
    public bool Locked => dustTarget > 0.5f;

    static readonly int DustId = Shader.PropertyToID("_Dust");
    static readonly int DarkId = Shader.PropertyToID("_Dark");
    static readonly int GlowId = Shader.PropertyToID("_Glow");

    /// <summary>Gives the cover its own copy of the material, builds the mesh and the puffs.</summary>
    public void Build(Material template)
    {
        var r = GetComponent<MeshRenderer>();
        // A private copy lets each cover fade independently without changing the shared template.
        mat = new Material(template);
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Rendering layer 1 is assigned explicitly; changing it affects which URP light and
        // renderer features see the cover.
        r.renderingLayerMask = 1;
        GetComponent<MeshFilter>().sharedMesh = mesh = Prism();
        // Targets start at the inspector values so the cover does not fade on its first frame.
        dustTarget = dust;
        darkTarget = dark;
        glowTarget = glow;
        BuildPuffs();
        Apply();
    }

    // The material copy and the mesh are this cover's own, so they go with it.
    void OnDestroy()
    {
        if (mat != null) Destroy(mat);
        if (mesh != null) Destroy(mesh);
    }

    /// <summary>Dust puff sprites scattered over the sector, their number set by the floor area.</summary>
    void BuildPuffs()
    {
        if (puffSprites == null || puffSprites.Length == 0 || puffMaterial == null) return;
        // Count follows sector area over puffArea: a 90 degree sector, radii 0 and 10, gives about
        // 78.5/9, so 9 puffs, kept within 4 to 120.
        int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(endAngle - startAngle) / 360f
            * Mathf.PI * (outerRadius * outerRadius - innerRadius * innerRadius) / puffArea), 4, 120);
        // Seeding by instance ID gives each cover a stable layout within a session.
        var rnd = new System.Random(GetInstanceID());
        float Rn(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
        for (int i = 0; i < n; i++)
        {
            // Three degrees of margin keeps puffs off the end walls.
            float a = Rn(startAngle + 3f, endAngle - 3f) * Mathf.Deg2Rad;
            // Square root of a uniform squared radius spreads puffs evenly by area rather than
            // bunching at the centre.
            float r = Mathf.Sqrt(Rn(innerRadius * innerRadius, outerRadius * outerRadius));
            // Sectors narrower than 3 m push every puff to the same clamp, and an inverted range
            // puts them at outerRadius - 1.5.
            r = Mathf.Clamp(r, innerRadius + 1.5f, outerRadius - 1.5f);
            var t = new GameObject("Puff").transform;
            t.SetParent(transform, false);
            var bb = t.gameObject.AddComponent<Billboard>();
            bb.tilt = 1f;
            var ch = new GameObject("Sprite").transform;
            ch.SetParent(t, false);
            var sr = ch.gameObject.AddComponent<SpriteRenderer>();
            sr.sprite = puffSprites[rnd.Next(puffSprites.Length)];
            sr.sharedMaterial = puffMaterial;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
            t.localScale = Vector3.one * Rn(0.9f, 1.5f);
            float ax = Rn(0f, 6.28f);
            puffs.Add(new Puff
            {
                t = t, sprite = ch, sr = sr,
                home = new Vector3(Mathf.Cos(a) * r, top + Rn(0.3f, 1.6f), Mathf.Sin(a) * r), // some float higher than others
                axis = new Vector3(Mathf.Cos(ax), 0, Mathf.Sin(ax)),
                outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)),
                phase = Rn(0f, 6.28f), freq = Rn(0.1f, 0.25f), roll = Rn(0f, 360f), spin = Rn(-12f, 12f)
            });
        }
    }

    class Puff
    {
        public Transform t, sprite;
        public SpriteRenderer sr;
        public Vector3 home, axis, outward;
        public float phase, freq, roll, spin;
    }
    readonly List<Puff> puffs = new List<Puff>();

    /// <summary>Puffs show only while the dust is clearing, drifting outward and up as it thins.</summary>
    void UpdatePuffs()
    {
        if (puffs.Count == 0) return;
        // Puffs appear only while dust is falling toward zero, not while it builds up or stays on.
        bool show = dust > 0.001f && dustTarget < 0.5f;
        float now = Time.time;
        float lit = 1f - dust, f = 1f - 0.6f * dark;
        foreach (var p in puffs)
        {
            if (p.t.gameObject.activeSelf != show) p.t.gameObject.SetActive(show);
            if (!show) continue;
            p.t.localPosition = p.home + p.axis * (Mathf.Sin(now * p.freq * 6.283f + p.phase) * puffDrift * 3f)
                + p.outward * (lit * lit * 18f) + Vector3.up * (lit * 5f);
            p.roll += p.spin * Time.deltaTime;
            p.sprite.localRotation = Quaternion.Euler(0, 0, p.roll);
            // Darkness dims puffs to at most 40 percent brightness; alpha fades out with the dust.
            p.sr.color = new Color(f, f, f, 0.95f * dust);
        }
    }

    /// <summary>Sets the dust target; instant jumps straight to it.</summary>
    public void SetDust(bool on, bool instant = false) { dustTarget = on ? 1f : 0f; if (instant) dust = dustTarget; Apply(); }

    public void SetDark(bool on) { darkTarget = on ? 1f : 0f; }
    public void SetGlow(bool on) { glowTarget = on ? 1f : 0f; }

    void Update()
    {
        // Dust fades at a fixed rate, so a full 0 to 1 change takes dustClearSeconds; the 0.01
        // floor avoids dividing by zero.
        dust = Mathf.MoveTowards(dust, dustTarget, Time.deltaTime / Mathf.Max(0.01f, dustClearSeconds));
        dark = Mathf.MoveTowards(dark, darkTarget, Time.deltaTime * fadeSpeed);
        glow = Mathf.MoveTowards(glow, glowTarget, Time.deltaTime * fadeSpeed);
        Apply();
        UpdatePuffs();
    }

    void Apply()
    {
        if (mat == null) return;
        mat.SetFloat(DustId, dust);
        mat.SetFloat(DarkId, dark);
        mat.SetFloat(GlowId, glow);
        // The renderer turns off once every amount is effectively zero, skipping draws of an
        // invisible cover.
        GetComponent<MeshRenderer>().enabled = dust > 0.001f || dark > 0.001f || glow > 0.001f;
    }

    /// <summary>Prism over the sector: top cap, outer wall, inner wall if any, and end walls unless it is a full ring.</summary>
    Mesh Prism()
    {
        Vector3 P(float r, float a, float y)
        {
            a *= Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
        }
        float span = endAngle - startAngle;
        // About one segment per 3 degrees, at least 4: a 90 degree sector gets 30.
        int segs = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(span) / 3f));
        var v = new List<Vector3>();
        var t = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
            t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }
        // A near-full ring gets no end walls, which would otherwise sit inside the ring.
        bool full = Mathf.Abs(span) >= 359.9f;
        for (int i = 0; i < segs; i++)
        {
            float a = startAngle + span * i / segs, b = startAngle + span * (i + 1) / segs;
            Quad(P(innerRadius, a, top), P(innerRadius, b, top), P(outerRadius, b, top), P(outerRadius, a, top));
            Quad(P(outerRadius, a, bottom), P(outerRadius, a, top), P(outerRadius, b, top), P(outerRadius, b, bottom));
            if (innerRadius > 0.01f) Quad(P(innerRadius, b, bottom), P(innerRadius, b, top), P(innerRadius, a, top), P(innerRadius, a, bottom));
        }
        if (!full)
        {
            Quad(P(innerRadius, startAngle, bottom), P(innerRadius, startAngle, top), P(outerRadius, startAngle, top), P(outerRadius, startAngle, bottom));
            Quad(P(outerRadius, endAngle, bottom), P(outerRadius, endAngle, top), P(innerRadius, endAngle, top), P(innerRadius, endAngle, bottom));
        }
        // 32-bit indices allow large sectors beyond the 65535 vertex limit of 16-bit indices.
        var mesh = new Mesh { name = "BayCover", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
