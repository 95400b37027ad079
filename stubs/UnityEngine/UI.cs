// Stand-in for the Unity engine (no Unity on these machines): the UI (canvas, graphics, buttons,
// events, the event system), written from the way src/ calls them. Nothing is drawn; the canvas
// sizes itself for the screen and clicks reach buttons as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
    }

    // A root screen-space canvas covers the screen: its rect is the screen size divided by the
    // scale factor, drawn scaled back up, with the bottom-left corner at screen pixel 0,0.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode mode;
        public RenderMode renderMode { get => mode; set { mode = value; Fit(); } }
        public int sortingOrder { get; set; }

        internal override void Attached() => Fit();

        internal void Fit()
        {
            // A screen-space-camera canvas is left unsized here, while Unity sizes it to the
            // screen just as it does an overlay canvas.
            if (mode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rt)) return;
            if (rt.parent != null && rt.parent.gameObject.GetComponentInParent<Canvas>(true) != null) return;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            float s = scaler != null && scaler.enabled ? scaler.Factor() : 1f;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = new Vector3(s, s, s);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        // Overlay canvases only (the camera is not used): the screen point is carried along the
        // view axis onto the rect's plane and tested inside the rect there.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector3 n = rect.rotation * Vector3.forward, o = rect.position, s = rect.lossyScale;
            if (Mathf.Abs(n.z) < 1e-6f || s.x == 0f || s.y == 0f) return false;
            float z = o.z - ((screenPoint.x - o.x) * n.x + (screenPoint.y - o.y) * n.y) / n.z;
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, z));
            Rect r = rect.rect;
            return p.x >= r.xMin && p.x < r.xMax && p.y >= r.yMin && p.y < r.yMax;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    // Without a sprite an image draws a plain rect of its colour.
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;

        // No font data: the longest line, rich-text tags left out, at an average glyph width of
        // 0.55 of the font size.
        public virtual float preferredWidth => Regex.Replace(content, "<[^>]*>", "").Split('\n').Max(l => l.Length) * fontSize * 0.55f;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        ScaleMode mode;
        Vector2 reference = new Vector2(800f, 600f);
        float match;
        public ScaleMode uiScaleMode { get => mode; set { mode = value; Refit(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Refit(); } }
        public float matchWidthOrHeight { get => match; set { match = value; Refit(); } }

        internal override void Attached() => Refit();
        void Update() => Refit();
        void Refit()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null) c.Fit();
        }

        // Width and height ratios to the reference resolution, blended in log space by the match.
        internal float Factor()
        {
            // Any mode other than scaling with screen size gives 1 here. In Unity, constant
            // physical size derives the factor from the screen's DPI, and constant pixel size uses
            // the scaler's scale factor, a property this stub does not have.
            if (mode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = MathF.Log2(Screen.width / reference.x), h = MathF.Log2(Screen.height / reference.y);
            return MathF.Pow(2f, w + (h - w) * match);
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        AspectMode mode;
        float ratio = 1f;
        public AspectMode aspectMode { get => mode; set { mode = value; Fit(); } }
        public float aspectRatio { get => ratio; set { ratio = value; Fit(); } }

        void OnEnable() => Fit();
        void Update() => Fit();

        void Fit()
        {
            if (mode == AspectMode.None || !isActiveAndEnabled || !(transform is RectTransform rt)) return;
            Vector2 parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero;
            float k = Mathf.Max(0.001f, ratio);
            if (mode == AspectMode.WidthControlsHeight)
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.rect.width / k - parent.y * (rt.anchorMax.y - rt.anchorMin.y));
            else if (mode == AspectMode.HeightControlsWidth)
                rt.sizeDelta = new Vector2(rt.rect.height * k - parent.x * (rt.anchorMax.x - rt.anchorMin.x), rt.sizeDelta.y);
            else
            {
                // Fit: the parent's height bounds a wider parent, its width a taller one; Envelope
                // the other way round, so the rect covers the parent.
                bool byHeight = parent.x > parent.y * k == (mode == AspectMode.FitInParent);
                Vector2 size = byHeight ? new Vector2(parent.y * k, parent.y) : new Vector2(parent.x, parent.x / k);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = size - parent;
            }
        }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    // What the screen shows, for the start program's `screen` command: every visible graphic in
    // draw order with its screen rect, and whether a click at its centre presses a button.
    public static class UIScreen
    {
        public static IEnumerable<(Graphic g, Rect screenRect, bool button)> Visible()
        {
            List<(Graphic g, Canvas c)> drawn = UIRaycast.Drawn();
            foreach (var (g, _) in drawn)
            {
                if (g.color.a <= 0f || g is Text t && t.text.Length == 0 || g is Image i && i.type == Image.Type.Filled && i.fillAmount <= 0f) continue;
                RectTransform rt = g.rectTransform;
                Rect r = rt.rect;
                Vector3[] corners = { rt.TransformPoint(new Vector2(r.xMin, r.yMin)), rt.TransformPoint(new Vector2(r.xMax, r.yMin)), rt.TransformPoint(new Vector2(r.xMin, r.yMax)), rt.TransformPoint(new Vector2(r.xMax, r.yMax)) };
                float x0 = corners.Min(c => c.x), y0 = corners.Min(c => c.y);
                Rect screen = new Rect(x0, y0, corners.Max(c => c.x) - x0, corners.Max(c => c.y) - y0);
                Button b = UIRaycast.ButtonAt(drawn, rt.TransformPoint(new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f)));
                yield return (g, screen, b != null && b.isActiveAndEnabled && b.interactable && g.GetComponentInParent<Button>() == b);
            }
        }
    }

    // Draw order: root canvases by sortingOrder, then hierarchy order; inside a canvas depth first,
    // later siblings on top. Raycasts take the topmost target of canvases with a GraphicRaycaster.
    static class UIRaycast
    {
        internal static List<(Graphic g, Canvas c)> Drawn()
        {
            var canvases = new List<Canvas>();
            foreach (GameObject go in Engine.objects)
                if (!go.destroyed && go.transform.parent == null) FindCanvases(go.transform, canvases);
            var drawn = new List<(Graphic, Canvas)>();
            foreach (Canvas c in canvases.OrderBy(c => c.sortingOrder))
                if (c.enabled) CollectGraphics(c.transform, c, drawn);
            return drawn;
        }

        static void FindCanvases(Transform t, List<Canvas> found)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas c = t.gameObject.GetComponent<Canvas>();
            if (c != null) found.Add(c);
            else foreach (Transform child in t.children) FindCanvases(child, found);
        }

        static void CollectGraphics(Transform t, Canvas c, List<(Graphic, Canvas)> found)
        {
            if (!t.gameObject.activeSelf) return;
            Graphic g = t.gameObject.GetComponent<Graphic>();
            if (g != null && g.enabled) found.Add((g, c));
            foreach (Transform child in t.children) CollectGraphics(child, c, found);
        }

        static bool Raycasts(Canvas c)
        {
            GraphicRaycaster r = c.GetComponent<GraphicRaycaster>();
            return r != null && r.enabled;
        }

        internal static Graphic Top(Vector2 screenPoint) => Top(Drawn(), screenPoint);
        /// <summary>
        /// Only the graphic's own rect is tested. Unity's graphic raycaster also lets masks and
        /// canvas groups on the graphic's parents filter out a hit.
        /// </summary>
        static Graphic Top(List<(Graphic g, Canvas c)> drawn, Vector2 screenPoint) =>
            drawn.LastOrDefault(d => d.g.raycastTarget && Raycasts(d.c) && RectTransformUtility.RectangleContainsScreenPoint(d.g.rectTransform, screenPoint)).g;

        internal static Button ButtonAt(Vector2 screenPoint) => ButtonAt(Drawn(), screenPoint);
        internal static Button ButtonAt(List<(Graphic g, Canvas c)> drawn, Vector2 screenPoint)
        {
            Graphic g = Top(drawn, screenPoint);
            return g != null ? g.GetComponentInParent<Button>() : null;
        }
    }
}

namespace UnityEngine.EventSystems
{
    // A left click presses the button under the pointer on release, if the press began on the same
    // button. Only the current (last enabled) event system handles input.
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        Button pressed;

        public static EventSystem current => systems.LastOrDefault(s => s != null && s.isActiveAndEnabled);

        void OnEnable() { systems.Remove(this); systems.Add(this); }
        void OnDisable() => systems.Remove(this);

        public bool IsPointerOverGameObject() => Mouse.current != null && UIRaycast.Top(Mouse.current.position.ReadValue()) != null;

        /// <summary>
        /// Reads the mouse directly, so no input module is needed. In Unity an EventSystem handles
        /// input only through an input module component on its object, and touch, keyboard and
        /// gamepad submit also reach buttons, which they never do here.
        /// </summary>
        void Update()
        {
            Mouse m = Mouse.current;
            if (current != this || m == null) return;
            Vector2 p = m.position.ReadValue();
            if (m.leftButton.wasPressedThisFrame) pressed = UIRaycast.ButtonAt(p);
            if (!m.leftButton.wasReleasedThisFrame) return;
            Button b = pressed;
            pressed = null;
            if (b == null || b != UIRaycast.ButtonAt(p) || !b.isActiveAndEnabled || !b.interactable) return;
            try { b.onClick.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
