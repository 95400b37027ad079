using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Animated splash art over the loading screen (motions driven per layer, see SplashArt):
/// spin, float, sway, breathe, blink, ripple. One <see cref="Create"/> call gives the game a component
/// to <see cref="Show"/> each moment's art on; pass null to hide.
/// </summary>
public class AnimatedSplash : MonoBehaviour
{
    /// <summary>Creates a full-area component layer under a UI parent (the loading screen).</summary>
    public static AnimatedSplash Create(Transform parent)
    {
        var go = new GameObject("SplashLayers", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var a = go.AddComponent<AnimatedSplash>();
        // The fitter keeps the layer stack at the art's aspect ratio inside the loading screen,
        // letterboxing instead of stretching.
        a.fitter = go.AddComponent<AspectRatioFitter>();
        a.fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        return a;
    }

    readonly List<(Image img, RectTransform rt, SplashArt.Layer l)> items = new List<(Image, RectTransform, SplashArt.Layer)>();
    AspectRatioFitter fitter;
    SplashArt art;
    Color tint = Color.white;

    /// <summary>Shows a splash's layers (null to hide), building each layer's image once.</summary>
    public void Show(SplashArt a)
    {
        // Activation is set before the same-art check so hiding and re-showing the same art still
        // works.
        gameObject.SetActive(a != null);
        // Showing the art already on screen keeps its layers rather than rebuilding them.
        if (a == art) return;
        art = a;
        foreach (var it in items)
            if (it.img != null) Destroy(it.img.gameObject);
        items.Clear();
        if (a == null) return;
        fitter.aspectRatio = a.aspect;
        foreach (var l in a.layers)
        {
            // Layers without a sprite get no image, so items may hold fewer entries than the art
            // has layers.
            if (l.sprite == null) continue;
            var go = new GameObject(l.sprite.name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = l.pivot;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.sprite = l.sprite;
            // Splash images never block clicks meant for loading screen controls.
            img.raycastTarget = false;
            img.color = tint;
            items.Add((img, rt, l));
        }
    }

    /// <summary>Moment colour; alpha keeps each layer's blink.</summary>
    public void SetTint(Color c)
    {
        tint = c;
        foreach (var it in items)
        {
            var col = it.img.color;
            // Keeps each image's current alpha; Update overwrites alpha with the motion's value
            // each frame anyway.
            it.img.color = new Color(c.r, c.g, c.b, col.a);
        }
    }

    void Update()
    {
        float t = Time.unscaledTime; // the loading screen runs under a pause
        foreach (var it in items)
        {
            var img = it.img; var rt = it.rt; var l = it.l;
            float h = ((RectTransform)transform).rect.height; // motion amounts are fractions of the splash height
            float s = Mathf.Sin(t * l.speed + l.phase);
            Vector2 pos = Vector2.zero;
            float rot = 0f;
            Vector3 scale = Vector3.one;
            float alpha = 1f;
            switch (l.motion)
            {
                case SplashArt.Motion.Spin:
                    // Spin is unbounded: amount times speed degrees per second, clockwise for
                    // positive values.
                    rot = -t * l.amount * l.speed;
                    break;
                case SplashArt.Motion.Float:
                    // Amount is a percentage of height: amount 5 on a 1000 px splash bobs 50 px up
                    // and down.
                    pos = new Vector2(0f, s * l.amount * 0.01f * h);
                    rot = Mathf.Sin(t * l.speed * 0.7f + l.phase) * l.amount * 4f;
                    break;
                case SplashArt.Motion.Sway:
                    rot = s * l.amount;
                    break;
                case SplashArt.Motion.Breathe:
                    // Stretches only vertically, between 1 and 1 + amount/100; amount 4 gives 1.00
                    // to 1.04.
                    scale = new Vector3(1f, 1f + (s * 0.5f + 0.5f) * l.amount * 0.01f, 1f);
                    break;
                case SplashArt.Motion.Blink:
                    // Alpha rests at 0.3 for the negative half of the sine and peaks at 1.
                    alpha = 0.3f + 0.7f * Mathf.Max(0f, Mathf.Sin(t * l.speed - l.phase));
                    break;
                case SplashArt.Motion.Ripple:
                    // p runs 0 to 1 each cycle, so one ripple lasts 1/speed seconds, then restarts
                    // at full size zero growth.
                    float p = Mathf.Repeat(t * l.speed + l.phase, 1f);
                    float k = 1f + p * l.amount * 0.01f;
                    scale = new Vector3(k, k, 1f);
                    // The 1.4 factor holds alpha at 1 across the middle of the cycle; it fades in
                    // and out only near p 0 and 1.
                    alpha = Mathf.Clamp01(Mathf.Sin(p * Mathf.PI) * 1.4f);
                    break;
            }
            rt.anchoredPosition = pos;
            rt.localRotation = Quaternion.Euler(0f, 0f, rot);
            rt.localScale = scale;
            img.color = new Color(tint.r, tint.g, tint.b, alpha);
        }
    }
}
