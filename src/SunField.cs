/*
 * Publishes sun, colour and ferry data to shaders as globals each frame while the ferry has a map,
 * and keeps a height texture of big terrain features baked around the ferry. Update calls Bake
 * when there is no texture yet, when the ferry has moved more than rebakeDistance in field
 * coordinates since the last bake, or when the mountain count changes. Bake samples a grid in
 * across/along coordinates and publishes the rectangle it covers.
 */
using System.Collections.Generic;
using UnityEngine;

// Directional sun shading across the field, plus a night fade past its east edge,
// handed to the shaders as globals together with a baked terrain height map.
public class SunField : MonoBehaviour
{
    public Saucer saucer;

    public bool sunOn = true;
    [Header("Sun height, degrees")]
    [Tooltip("At the light (west) edge of the field")]
    public float elevationWest = 9f;
    [Tooltip("At the dark (east) edge of the field")]
    public float elevationEast = 3f;
    [Tooltip("Direction used for the 3 tone steps (flat ground = middle tone), degrees")]
    public float shadeElevation = 25f;
    [Tooltip("Past the east edge everything is night after this, m")]
    public float nightFade = 160f;

    [Header("Colours")]
    public Color day = new Color(1f, 0.93f, 0.80f);
    public Color west = new Color(1f, 0.80f, 0.50f);
    public Color mid = new Color(1f, 0.62f, 0.38f);
    public Color east = new Color(0.98f, 0.42f, 0.48f);
    public Color shadow = new Color(0.22f, 0.25f, 0.52f);
    public Color night = new Color(0.07f, 0.08f, 0.17f);
    public Color rim = new Color(1f, 0.85f, 0.55f);

    [Header("Ferry shadow")]
    [Tooltip("Bottom and top of the ferry above its root, m")]
    public Vector2 shipSpan = new Vector2(1.2f, 9.5f);

    [Header("Terrain shadow map")]
    public int mapAcross = 256, mapAlong = 64;
    public float texel = 8f;       // m per texel
    [Tooltip("The map reaches this far west (toward the sun) of the ferry, m")]
    public float westReach = 1500f;
    public float rebakeDistance = 64f;

    static readonly int SunOn = Shader.PropertyToID("_PSunOn");

    Texture2D heightTex;
    float[] data;
    float rectA0, rectB0;
    /// <summary>
    /// Field coordinates (across, along) of the ferry at the last bake, compared against
    /// rebakeDistance each frame.
    /// </summary>
    Vector2 bakedAt = new Vector2(float.MaxValue, 0);
    /// <summary>
    /// -1 never matches a real count, so any change, such as a newly spawned mountain, forces a
    /// rebake.
    /// </summary>
    int bakedMountains = -1;

    /// <summary>
    /// Shaders stop using the sun data while this component is disabled.
    /// </summary>
    void OnDisable() { Shader.SetGlobalFloat(SunOn, 0f); }

    void Update()
    {
        var map = saucer != null ? saucer.map : null;
        // The flag is off whenever there is no map, even if sunOn is set, because none of the
        // other globals are updated then.
        Shader.SetGlobalFloat(SunOn, sunOn && map != null ? 1f : 0f);
        if (map == null) return;

        var e = map.FieldEast;
        var n = map.FieldNorth;
        Shader.SetGlobalVector("_PFieldEast", e);
        Shader.SetGlobalVector("_PFieldNorth", n);
        Shader.SetGlobalFloat("_PFieldCenter", map.FieldCenterNow);
        Shader.SetGlobalFloat("_PFieldHalf", map.fieldWidth * 0.5f);
        Shader.SetGlobalFloat("_PSunTanWest", Mathf.Tan(elevationWest * Mathf.Deg2Rad));
        Shader.SetGlobalFloat("_PSunTanEast", Mathf.Tan(elevationEast * Mathf.Deg2Rad));
        Shader.SetGlobalFloat("_PShadeLift", Mathf.Sin(shadeElevation * Mathf.Deg2Rad));
        Shader.SetGlobalFloat("_PNightFade", nightFade);
        Shader.SetGlobalColor("_PColDay", day);
        Shader.SetGlobalColor("_PColWest", west);
        Shader.SetGlobalColor("_PColMid", mid);
        Shader.SetGlobalColor("_PColEast", east);
        Shader.SetGlobalColor("_PColShadow", shadow);
        Shader.SetGlobalColor("_PColNight", night);
        Shader.SetGlobalColor("_PColRim", rim);

        var ship = saucer.transform.position;
        Shader.SetGlobalVector("_PShip", new Vector4(ship.x, ship.y, ship.z, saucer.diskRadius));
        // World heights of the ferry's bottom and top: with defaults and a root at y = 0 these are
        // 1.2 m and 9.5 m.
        Shader.SetGlobalVector("_PShipY", new Vector4(ship.y + shipSpan.x, ship.y + shipSpan.y, 0, 0));
        Shader.SetGlobalFloat("_PTime", Time.time);

        float a = map.Across(ship.x, ship.z), b = map.Along(ship.x, ship.z);
        int mCount = map.mountains.Count + (map.spawned != null ? map.spawned.Count : 0);
        if (heightTex == null || Vector2.Distance(bakedAt, new Vector2(a, b)) > rebakeDistance || mCount != bakedMountains)
            Bake(map, a, b, mCount);
    }

    void Bake(MoonMapData map, float a, float b, int mCount)
    {
        if (heightTex == null)
        {
            // Single-channel float with no mipmaps and linear data; clamping makes samples outside
            // the baked rectangle repeat its edge heights.
            heightTex = new Texture2D(mapAcross, mapAlong, TextureFormat.RFloat, false, true);
            heightTex.wrapMode = TextureWrapMode.Clamp;
            heightTex.filterMode = FilterMode.Bilinear;
            heightTex.name = "PenumbraSunHeight";
            data = new float[mapAcross * mapAlong];
        }
        float across = mapAcross * texel, along = mapAlong * texel;
        // With defaults the map is 256 × 8 = 2048 m across and 64 × 8 = 512 m along. Because it
        // starts westReach west of the ferry, it covers 1500 m toward the sun, 548 m east, and 256
        // m either way along the field.
        rectA0 = a - westReach;
        rectB0 = b - along * 0.5f;
        var nearCraters = new List<MoonMapData.Crater>();
        var nearMounts = new List<MoonMapData.Mountain>();
        var ea = map.FieldEast; var eb = new Vector2(ea.x, ea.z);
        var nn = map.FieldNorth; var nb = new Vector2(nn.x, nn.z);
        foreach (var c in map.craters)
        {
            float aa = Vector2.Dot(c.pos, eb), bb = Vector2.Dot(c.pos, nb);
            // Only features whose centre lies inside the rectangle grown by a margin are passed to
            // the height sampling: craters get 1.6 times their radius, mountains get their radius.
            if (aa > rectA0 - c.radius * 1.6f && aa < rectA0 + across + c.radius * 1.6f
             && bb > rectB0 - c.radius * 1.6f && bb < rectB0 + along + c.radius * 1.6f)
                nearCraters.Add(c);
        }
        foreach (var m in map.AllMountainsPublic())
        {
            float aa = Vector2.Dot(m.pos, eb), bb = Vector2.Dot(m.pos, nb);
            if (aa > rectA0 - m.radius && aa < rectA0 + across + m.radius
             && bb > rectB0 - m.radius && bb < rectB0 + along + m.radius)
                nearMounts.Add(m);
        }

        for (int j = 0; j < mapAlong; j++)
            for (int i = 0; i < mapAcross; i++)
            {
                // Samples each texel centre; FieldPoint takes the along coordinate first and the
                // across coordinate second, and returns a world XZ point.
                var s = map.FieldPoint(rectB0 + (j + 0.5f) * texel, rectA0 + (i + 0.5f) * texel);
                // Row-major with across along each row, matching the texture width.
                data[j * mapAcross + i] = map.BigFeatureHeight(s.x, s.y, nearCraters, nearMounts, 0.8f);
            }
        heightTex.SetPixelData(data, 0);
        heightTex.Apply(false);
        Shader.SetGlobalTexture("_PHeightTex", heightTex);
        // The origin and reciprocal sizes let a shader turn field coordinates into UV as (a −
        // rectA0) / across and (b − rectB0) / along.
        Shader.SetGlobalVector("_PHeightRect",
                               new Vector4(rectA0, rectB0, 1f / across, 1f / along));
        bakedAt = new Vector2(a, b);
        bakedMountains = mCount;
    }
}
