/*
 * While Alt is held, a main camera exists and the intro is not running, each unlocked bay gets a
 * coloured label over its middle showing a live figure. Resting the pointer on a label shows that
 * bay's fixed hint in a panel beside the pointer. Start creates every label hidden, plus the hint
 * panel, all under the HUD's RectTransform. LateUpdate then projects each bay to the screen and
 * converts the point into that root's centred, scaled space. It fills the label from Value and
 * shows or hides labels and the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Globalization;

// Holding Alt shows what runs each work bay: names the bays, writes how many
// people are in each one and what that means right now for the ship.
public class BayInfoOverlay : MonoBehaviour
{
    public GameHud hud;
    public ShipSystems ship;
    public Tutorial tutorial;    // what the ship has yet to learn is not shown
    public GliderMission glider; // is the Едрон actually using the engineering bay
    public HoloMapTable holo;    // does the comms bay have anything to connect yet
    public int fontSize = 34;

    [Header("Bay colours")]
    public Color passengerColor = new Color(0.906f, 0.871f, 0.788f);
    public Color reconColor = new Color(0.35f, 0.78f, 1f);
    public Color plantsColor = new Color(1f, 0.40f, 0.85f);
    public Color electricalColor = new Color(1f, 0.82f, 0.12f);
    public Color engineeringColor = new Color(1f, 0.63f, 0.25f);
    public Color commsColor = new Color(0.29f, 0.55f, 1f);

    GameObject tip;
    Text tipText;
    RectTransform root;

    /// <summary>
    /// Each entry ties a bay to its text and hint. Entries are added only in Start, so a bay
    /// missing at that point never gets a label.
    /// </summary>
    private class Label { public RingSegment bay; public Text text; public string hint; }
    private readonly List<Label> labels = new List<Label>();

    /// <summary>
    /// Numbers are formatted with a comma as the decimal separator, so 2.5 is written as "2,5".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    void Start()
    {
        // The hard cast throws unless the HUD sits on a RectTransform, which the positioning maths
        // below needs.
        root = (RectTransform)hud.transform;

        Add(ship.passenger, passengerColor,
            "Готовые к работе люди. Нажми на пассажирский отсек, чтобы взять одного в экипаж. Новый появляется каждые 30 секунд, копится до 6.");
        Add(ship.recon, reconColor,
            "Дальность сканера: 1 км на каждого человека в отсеке.");
        Add(ship.plants, plantsColor,
            "Кислород в секунду: +4% за каждого здесь, -0,5% за каждого в других отсеках.");
        Add(ship.electrical, electricalColor,
            "Ускорение: +20% за одного, +40% за двоих, +60% за троих. Не работает, если корабль едет в сторону этого отсека.");
        Add(ship.engineering, engineeringColor,
            "Чтобы отправить или встретить дрона Едрона, в инженерном нужен человек.");
        Add(ship.comms, commsColor,
            "Связь есть, пока хотя бы одна вышка проверена.");

        // A hint beside the pointer while it rests on a label.
        Image panel = hud.Img("BayHint", root, hud.dialogPanel, new Vector2(0.5f, 0.5f), Vector2.zero,
                              new Vector2(520f, 150f), Vector2.zero);
        panel.type = Image.Type.Sliced;
        panel.pixelsPerUnitMultiplier = 2f;
        // The panel follows the pointer, so it must never take the clicks aimed at what lies
        // beneath it.
        panel.raycastTarget = false;
        tip = panel.gameObject;
        tipText = hud.Txt("Text", tip.transform, 24, TextAnchor.MiddleLeft);
        GameHud.Fill(tipText.rectTransform, 22f);
        // It stays hidden until LateUpdate finds the pointer over a shown label.
        tip.SetActive(false);
    }

    private void Add(RingSegment bay, Color c, string hint)
    {
        if (bay == null) return;
        Text t = hud.Txt("BayInfo_" + bay.name, root, fontSize, TextAnchor.MiddleCenter);
        t.color = c;
        t.rectTransform.sizeDelta = new Vector2(320f, 56f);
        t.raycastTarget = false; // never catches the very clicks it is about

        Outline o = t.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.85f);
        o.effectDistance = new Vector2(2f, -2f);

        t.gameObject.SetActive(false);
        labels.Add(new Label { bay = bay, text = t, hint = hint });
    }

    // What is worth reading off this bay as it stands, in a few words.
    private string Value(RingSegment bay)
    {
        if (bay == ship.passenger)
            return tutorial != null ? tutorial.crewChoices.ToString() : "0";
        if (bay == ship.recon)
            return (ShipSystems.Count(ship.recon) * ship.rangePerPerson / 1000f).ToString("0.#", Ru) + " км";
        if (bay == ship.plants)
        {
            int people = ShipSystems.Count(ship.plants);
            int rowers = ship.CrewTotal();
            // With oxygenGain 4 and oxygenUse 0.5, having 2 of 5 crew here gives 2·4 − 3·0.5 =
            // 6.5, written as "+6,5%/с". A negative result gets its minus sign from ToString.
            float net = people * ship.oxygenGain - (rowers - people) * ship.oxygenUse;
            return (net >= 0 ? "+" : "") + net.ToString("0.#", Ru) + "%/с";
        }
        if (bay == ship.electrical)
        {
            float speed = ship.saucer.speedBoost;
            // The 1.001 margin keeps float noise near 1 from showing "+0%" as a boost. A
            // speedBoost of 1.4 shows "+40%".
            if (speed > 1.001f) return "+" + Mathf.RoundToInt((speed - 1f) * 100f) + "%";
            // Crew in the bay without any boost shows a word rather than a number.
            return ShipSystems.Count(ship.electrical) > 0 ? "тянут" : "+0%";
        }
        if (bay == ship.engineering)
        {
            // Needed while the glider circles, or while it is home and a tower still waits to be verified.
            bool home = holo != null && holo.towers.Exists(t => !t.verified);
            bool needed = glider != null && (glider.IsCircling || (glider.IsHome && home));
            if (!needed) return "Едрон: не нужен";
            return ShipSystems.Count(ship.engineering) > 0 ? "Едрон: человек на месте" : "Едрон: нужен человек";
        }
        if (bay == ship.comms)
        {
            bool any = holo != null && holo.towers.Exists(t => t.verified);
            return any ? "связь есть" : "нет связи";
        }
        // A bay that matches none of the above gets an empty label.
        return "";
    }

    void LateUpdate()
    {
        var kb = Keyboard.current;
        Camera cam = Camera.main;
        var mouse = Mouse.current;
        bool on = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed)
                  && cam != null && !IntroScreen.Running;

        string hintText = null;
        // This converts screen pixels into root units. A 1920-wide root on a 960-pixel screen
        // gives 2.
        float uiScale = root.rect.width / Screen.width;
        Vector2 pointer = mouse != null ? mouse.position.ReadValue() : Vector2.zero;

        foreach (Label lb in labels)
        {
            // Bays the tutorial has not unlocked yet stay unlabelled.
            bool show = on && (tutorial == null || tutorial.IsUnlocked(lb.bay));
            if (show)
            {
                // A full ring has no meaningful midpoint angle, so it takes 270°. Other bays use
                // the mean of their start and end angles, at mid radius, one unit above the top.
                float a = lb.bay.Span >= 359.99f ? 270f * Mathf.Deg2Rad : (lb.bay.startAngle + lb.bay.endAngle) * 0.5f * Mathf.Deg2Rad;
                float mid = (lb.bay.innerRadius + lb.bay.outerRadius) * 0.5f;
                Vector3 world = lb.bay.transform.TransformPoint(new Vector3(Mathf.Cos(a) * mid, lb.bay.topY + 1f, Mathf.Sin(a) * mid));
                Vector3 scr = cam.WorldToScreenPoint(world);
                // A point behind the camera projects with z ≤ 0 and would land mirrored on screen,
                // so it stays hidden.
                show = scr.z > 0f;
                if (show)
                {
                    // Positions are measured from the root's centre. With uiScale 1 and a
                    // 1920×1080 root, screen point (960, 540) maps to (0, 0).
                    lb.text.rectTransform.anchoredPosition = new Vector2(scr.x, scr.y) * uiScale - root.rect.size * 0.5f;
                    lb.text.text = Value(lb.bay);
                    // The label grows with its text plus 20 units of padding, but never below 80
                    // wide.
                    lb.text.rectTransform.sizeDelta = new Vector2(Mathf.Max(80f, lb.text.preferredWidth + 20f), 56f);
                    // If labels overlap, the last one in the list under the pointer supplies the
                    // hint.
                    if (RectTransformUtility.RectangleContainsScreenPoint(lb.text.rectTransform, pointer))
                        hintText = lb.hint;
                }
            }
            // SetActive is called only when the state changes.
            if (lb.text.gameObject.activeSelf != show) lb.text.gameObject.SetActive(show);
        }

        tip.SetActive(hintText != null);
        if (hintText != null)
        {
            tipText.text = hintText;
            RectTransform tr = (RectTransform)tip.transform;
            // Moving the panel to last place draws it above the labels.
            tr.SetAsLastSibling();
            Vector2 pos = pointer * uiScale - root.rect.size * 0.5f + new Vector2(18f, 18f);
            // Each coordinate is capped so the panel's size plus a 10-unit margin fits inside the
            // right and top edges.
            pos.x = Mathf.Min(pos.x, root.rect.width * 0.5f - tr.sizeDelta.x - 10f);
            pos.y = Mathf.Min(pos.y, root.rect.height * 0.5f - tr.sizeDelta.y - 10f);
            tr.anchoredPosition = pos;
        }
    }
}
