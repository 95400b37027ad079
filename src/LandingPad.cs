using UnityEngine;

/// <summary>
/// Landing pad: stacked discs (dark base, yellow ring, inner base, blinking center
/// spot), a ring of pulsing landing lights, and on start lifted to the highest
/// terrain height under its footprint so it sits on the ground.
/// </summary>
public class LandingPad : MonoBehaviour
{
    public MoonMapData map;
    public float diameter = 20f;
    public bool blinking = true;
    public Color baseColor = new Color(0.16f, 0.17f, 0.19f);
    public Color stripeColor = new Color(0.95f, 0.76f, 0.10f);
    public Color spotColor = new Color(0.35f, 0.85f, 1.0f);
    public Color lightColor = new Color(1.0f, 0.85f, 0.30f);
    public int lights = 12;

    private Material spotMat, lightMat;

    private void Start()
    {
        float radius = diameter * 0.5f;
        float maxH = 0f;
        if (map != null)
        {
            // footprint is a flat disc whose lowest point may stick in a bump: lift by the
            // highest terrain under the disc so nothing is buried
            maxH = float.MinValue;
            var c = transform.position;
            const int n = 8;
            for (int i = 0; i <= n; i++)
            {
                for (int j = 0; j <= n; j++)
                {
                    // A 9 x 9 grid over the footprint's bounding square; with a 20 m diameter,
                    // samples are 2.5 m apart.
                    float px = c.x - radius + diameter * i / n;
                    float pz = c.z - radius + diameter * j / n;
                    // Corner samples outside the disc plus a 0.5 m margin are skipped.
                    if (new Vector2(px - c.x, pz - c.z).magnitude > radius + 0.5f) continue;
                    maxH = Mathf.Max(maxH, map.Height(px, pz));
                }
            }
        }
        // With no map the pad is placed at height 0.
        transform.position = new Vector3(transform.position.x, maxH, transform.position.z);

        Disc("Base", diameter, 0.50f, 0f, Mat(baseColor));
        // Each disc sits 0.02 higher than the last so the stacked tops don't z-fight.
        Disc("Stripe", diameter * 0.86f, 0.52f, 0f, Mat(stripeColor));
        Disc("Inner", diameter * 0.78f, 0.54f, 0f, Mat(baseColor * 1.15f));
        spotMat = Mat(spotColor);
        Disc("Spot", diameter * 0.36f, 0.56f, 0f, spotMat);
        lightMat = Mat(lightColor);
        for (int i = 0; i < lights; i++)
        {
            float a = i * Mathf.PI * 2f / lights;
            var l = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            l.name = "Light_" + i;
            // The colliders are removed so the decoration doesn't block physics.
            Destroy(l.GetComponent<Collider>());
            l.transform.SetParent(transform, false);
            l.transform.localPosition = new Vector3(Mathf.Cos(a) * (radius - 0.4f), 0.6f, Mathf.Sin(a) * (radius - 0.4f));
            l.transform.localScale = new Vector3(0.45f, 0.20f, 0.45f);
            l.GetComponent<MeshRenderer>().sharedMaterial = lightMat;
        }
    }

    // unlit material in the given color
    private Material Mat(Color c)
    {
        return new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = c };
    }

    private void Disc(string name, float d, float top, float y, Material m)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        o.name = name;
        Destroy(o.GetComponent<Collider>());
        o.transform.SetParent(transform, false);
        // The primitive cylinder is 2 units tall, so this height runs from -2 up to top, keeping
        // the disc sunk into uneven ground.
        o.transform.localScale = new Vector3(d, top * 0.5f + 1f, d);
        o.transform.localPosition = new Vector3(0f, top - (top * 0.5f + 1f), 0f);
        var mr = o.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private void Update()
    {
        if (spotMat == null) return;
        // The spot is bright for half of each second and dimmed to a quarter for the rest.
        float on = blinking ? (Mathf.Repeat(Time.time, 1f) < 0.5f ? 1f : 0.25f) : 0.6f;
        spotMat.color = Color.Lerp(baseColor, spotColor, on);
        lightMat.color = blinking
            ? Color.Lerp(baseColor, lightColor, 0.4f + 0.6f * Mathf.Abs(Mathf.Sin(Time.time * 3.0f)))
            : lightColor;
    }
}
