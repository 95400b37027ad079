using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Pixel HUD: dialog with click-to-continue, destination marker at the screen edge, and
/// the "координаты" quest line in the top-left corner.
/// </summary>
[DefaultExecutionOrder(-50)]
public class GameHud : MonoBehaviour {
    public ShipSystems ship;
    public Font font;
    public Sprite buttonSprite;
    [Header("Colours")]
    public Color arrowRed = new Color(1, 0.23f, 0.20f);
    public Color arrowGrey = new Color(0.62f, 0.64f, 0.67f);
    [Range(0f, 1f)] public float questAlpha = 0.55f;
    /// <summary>Where-is-the-base arrow's colour</summary>
    public Color baseArrowColor = new Color(0.35f, 0.85f, 1f);
    /// <summary>Flat side art (NESW + m/s)</summary>
    public Color compassTextColor = new Color(0.906f, 0.871f, 0.788f);

    /// <summary>Whole game UI (missions, menus, warnings)</summary>
    public Color uiTextColor = new Color(0.906f, 0.871f, 0.788f);
    [Header("Art")] public Sprite dialogPanel, robotPortrait;
    public Sprite questPanel, questBase, questOxygen, questComplete, oxygenEmpty, oxygenFill, oxygenFrame;
    public Sprite speedDial, speedBoost, speedNeedle, speedRing;
    [Tooltip("Compass layers (common centre): dial, bezel, heading arrow")]
    public Sprite compassDial, compassBezel, compassArrow;
    [Tooltip("Boost: the bezel's blue lights brightened and their glow (made from the bezel art)")]
    public Sprite compassBoostLights, compassBoostGlow;
    [Header("Lunar UI art")] public Sprite buttonHover, buttonPressed, buttonDisabled, panelSprite;
    public Sprite warningPlate;
    public Sprite iconCrash, iconDarkness, iconNoOxygen, iconStorm;
    [Tooltip("Fatigue gauge: frame and white fill on the same canvas")]
    public Sprite gaugeFrame, gaugeFill;
    public Sprite endBackground, endBadge;
    public Sprite arrow;
    [Tooltip("Obstacle pointer (tip to the right), tinted red / grey")]
    public Sprite obstacleRock;
    public Sprite selectBackground, traitsPanel, terminator;

    public Action onSkip;
    public bool Clicked => clicked;

    private RectTransform root;
    private GameObject dialog, blocker, toast, quest, oxygenGo, speedGo, skipGo;
    private Text dialogText, toastText, questText, oxygenText, arrowText, speedText;
    private Image questIcon, oxyFill, boostImg, arrowImg;
    private Image boostLights, boostGlow;
    private RectTransform needle, ring;

    private RectTransform arrowRt;
    private RectTransform baseArrowRt;
    private Image robotImg;

    private Image baseArrowImg, baseIcon;
    private float toastTimer;
    private bool waitingClick, clicked, oxyAccent;
    private float oxyBlink;
    private int lastTarget = -1;
    private bool lastFacing;
    /// <summary>Один мигающий кружок для нового направления</summary>
    private float blinkLeft;

    private int beepCycle;
    /// <summary>«Кто сколько устал» прямо на корабле: шкала у головы каждого пассажира на диске старта</summary>
    private readonly Dictionary<SaucerWeight, Image> fatigueBars = new Dictionary<SaucerWeight, Image>();
    /// <summary>Frame on which a continue press is consumed — so one click never also
    /// "clicks a character" on the selection screen that sits underneath</summary>
    [NonSerialized] public int dismissFrame = -1;
    [NonSerialized] public bool arrowsEnabled = true;

    public CharacterSelect select;
    private GameObject infoGo;
    private Text infoText;
    private int infoFrame;

    private GameObject splashGo;
    private Image splashImg;
    private int splashFrame;
    private AnimatedSplash splashLayers;

    void Awake() {
        // The clock and run stats are static and outlive a scene reload, so they are reset before
        // anything else reads them.
        GameClock.Time = 0f;
        GameClock.Paused = false;
        GameClock.Hold = false;
        // Execution order -50 runs this before default scripts, so they see a fresh clock and the
        // HUD built.
        RunStats.Reset();
        var cv = gameObject.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 10;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();
        root = (RectTransform)transform;

        // Quest line (×2) + icon + pixel-art panel, top-left
        quest = Img("Quest", root, questPanel, new Vector2(0, 1), new Vector2(12, -12), new Vector2(640, 150), new Vector2(0, 1)).gameObject;
        quest.GetComponent<Image>().type = Image.Type.Sliced; quest.GetComponent<Image>().pixelsPerUnitMultiplier = 2f; quest.GetComponent<Image>().color = new Color(1, 1, 1, questAlpha);
        questIcon = Img("Icon", quest.transform, questBase, new Vector2(0, 0.5f), new Vector2(28, 0), new Vector2(84, 84), new Vector2(0, 0.5f));
        questText = Txt("Text", quest.transform, 25, TextAnchor.MiddleLeft);
        Place(questText.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(128, 10), new Vector2(-24, -10));
        quest.SetActive(false);

        // Oxygen panel with parts: empty gauge back, fill on top (white clip -> tintable), frame (air through opening), pixel %, top-right
        oxygenGo = new GameObject("Oxygen", typeof(RectTransform));
        var oxy = (RectTransform)oxygenGo.transform; oxy.SetParent(root, false);
        Place(oxy, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-136, -232), new Vector2(-40, -40));
        Fill(Img("Empty", oxy, oxygenEmpty, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform);
        oxyFill = Img("Fill", oxy, oxygenFill, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        Fill(oxyFill.rectTransform);
        oxyFill.type = Image.Type.Filled;
        oxyFill.fillMethod = Image.FillMethod.Horizontal;
        // Fills left to right; fillAmount is a fraction of the whole sprite width, not of the
        // frame's opening.
        oxyFill.fillOrigin = 0; // filled region is measured to the whole image width, whatever the sprite size
        Fill(Img("Frame", oxy, oxygenFrame, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform);
        oxygenText = Txt("Percent", oxy, 28, TextAnchor.MiddleRight);
        Place(oxygenText.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(-130, -20), new Vector2(-8, 20));
        oxygenGo.SetActive(false);

        // Speedometer: pixel dial + boost LEDs, white pixel digits (Eta-style position)
        speedGo = new GameObject("Compass", typeof(RectTransform));
        var spd = (RectTransform)speedGo.transform; spd.SetParent(root, false);
        Place(spd, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-370, -10), new Vector2(-10, 350));
        Fill(Img("Dial", spd, compassDial, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform);
        Fill(Img("Bezel", spd, compassBezel, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform);
        boostGlow = Img("BoostGlow", spd, compassBoostGlow, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); Fill(boostGlow.rectTransform);
        boostLights = Img("BoostLights", spd, compassBoostLights, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero); Fill(boostLights.rectTransform);
        CompassText("N", spd, 511, 319, 32);
        CompassText("W", spd, 325, 504, 32);
        CompassText("E", spd, 707, 507, 32);
        CompassText("S", spd, 512, 701, 32);
        CompassText("m/s", spd, 513, 581, 22);
        speedText = CompassText("0", spd, 512, 505, 40);
        var ringImg = Img("Arrow", spd, compassArrow, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        ring = ringImg.rectTransform; Fill(ring); ring.pivot = new Vector2(0.5f, 0.5f);
        // Nothing on the gauge should steal a click from the scene underneath
        foreach (var g in spd.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
        speedGo.SetActive(false);

        // Direction arrow (red) at the screen edge, distance text near it
        arrowImg = Img("ObstacleArrow", root, obstacleRock != null ? obstacleRock : arrow, new Vector2(0.5f, 0.5f), Vector2.zero, obstacleRock != null ? new Vector2(110, 110) : new Vector2(72, 72), new Vector2(0.5f, 0.5f));
        arrowRt = arrowImg.rectTransform;
        arrowText = Txt("Distance", root, 30, TextAnchor.MiddleCenter); arrowText.rectTransform.sizeDelta = new Vector2(200, 44);
        arrowImg.gameObject.SetActive(false); arrowText.gameObject.SetActive(false);

        // Arrow toward our base: own icon (who it points at), the old free flight only
        baseArrowImg = Img("BaseArrow", root, arrow, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64, 64), new Vector2(0.5f, 0.5f));
        baseArrowImg.color = baseArrowColor;
        baseArrowRt = baseArrowImg.rectTransform;
        baseIcon = Img("BaseIcon", root, questBase, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(52, 52), new Vector2(0.5f, 0.5f));
        baseArrowImg.gameObject.SetActive(false); baseIcon.gameObject.SetActive(false);
        toast = Img("Toast", root, dialogPanel, new Vector2(0.5f, 1), new Vector2(0, -60), new Vector2(760, 120), new Vector2(0.5f, 1)).gameObject;
        toast.GetComponent<Image>().type = Image.Type.Sliced; toast.GetComponent<Image>().pixelsPerUnitMultiplier = 2f;
        toastText = Txt("Text", toast.transform, 30, TextAnchor.MiddleCenter);
        Fill(toastText.rectTransform, 30);
        toast.SetActive(false);

        // Full-screen blocker so the first click only continues the dialog
        blocker = Img("ClickCatcher", root, null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).gameObject;
        Fill((RectTransform)blocker.transform);
        // Invisible but still catches raycasts, so clicks on world UI below are absorbed while a
        // dialog waits.
        blocker.GetComponent<Image>().color = new Color(0, 0, 0, 0);
        blocker.SetActive(false);

        // Dialog panel with a robot portrait
        dialog = Img("Dialog", root, dialogPanel, new Vector2(0.5f, 0), new Vector2(80, 40), new Vector2(1120, 220), new Vector2(0.5f, 0)).gameObject;
        dialog.GetComponent<Image>().type = Image.Type.Sliced; dialog.GetComponent<Image>().pixelsPerUnitMultiplier = 2f;
        robotImg = Img("Robot", dialog.transform, robotPortrait, new Vector2(0, 0.5f), new Vector2(-150, 10), new Vector2(260, 260), new Vector2(0, 0.5f));
        dialogText = Txt("Text", dialog.transform, 34, TextAnchor.MiddleLeft);
        Place(dialogText.rectTransform, Vector2.zero, Vector2.one, new Vector2(140, 30), new Vector2(-50, -30));
        dialog.SetActive(false);

        // "Skip tutorial" — top-centre, always above everything, so a click on it also
        // ends the current dialog screen instead of looking like it does nothing
        skipGo = new GameObject("Btn_SkipTutorial", typeof(RectTransform), typeof(Image), typeof(Button));
        var skipRt = (RectTransform)skipGo.transform; skipRt.SetParent(root, false);
        Place(skipRt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-180, -64), new Vector2(180, -6));
        var skipImg = skipGo.GetComponent<Image>();
        skipImg.sprite = buttonSprite; skipImg.type = Image.Type.Sliced;
        // The 3.5 slice multiplier applies only to the lunar button art, detected by the hover
        // sprite.
        skipImg.pixelsPerUnitMultiplier = buttonHover != null ? 3.5f : 1f;
        StyleButton(skipGo.GetComponent<Button>());
        var skipLabel = Txt("Text", skipRt, 22, TextAnchor.MiddleCenter);
        skipLabel.color = buttonHover != null ? uiTextColor : Color.black; skipLabel.text = "Пропустить обучение";
        Fill(skipLabel.rectTransform);
        skipGo.GetComponent<Button>().onClick.AddListener(() => onSkip?.Invoke());
        skipGo.SetActive(false);

        // Built last so the selection UI is stacked above the HUD parts created here.
        select = new CharacterSelect(this, root);
    }

    /// <param name="speaker">narrator name (yellow) — hides the robot portrait</param>
    public void Say(string text, bool waitClick = false, string speaker = null) {
        string line = speaker == null ? text : "<color=#FFBE00>" + speaker + "</color>\n" + text;
        // only new NPC lines: re-rendering the frame-long shield noise every frame and
        // restarting the voice each frame is what was crackling and stuttering
        if (speaker == null && (!dialog.activeSelf || dialogText.text != line))
            GameAudio.Robot(); // the robot voice, once per new line
        robotImg.gameObject.SetActive(speaker == null);
        dialog.SetActive(true);
        dialogText.text = line;
        waitingClick = waitClick;
        // Any earlier click is forgotten, so a caller polling Clicked waits for a click on this
        // line.
        clicked = false;
        blocker.SetActive(waitClick);
    }

    public bool DialogWaiting => waitingClick;

    public void HideDialog() {
        dialog.SetActive(false); waitingClick = false; blocker.SetActive(false);
    }

    public bool DialogShown => dialog.activeSelf;

    public void Toast(string text, float seconds = 2.5f) {
        toast.SetActive(true); toastText.text = text; toastTimer = seconds;
    }

    /// <summary>Icon + white objective (Eta's Quest line)</summary>
    public void SetQuest(Sprite icon, string text) {
        // A null text hides the line and leaves the previous icon and text in place.
        quest.SetActive(text != null);
        if (text == null) return;
        questIcon.sprite = icon; questIcon.enabled = icon != null;
        questText.text = text;
    }

    public void ShowOxygen(bool on) => oxygenGo.SetActive(on);

    /// <summary>Blinks the oxygen fill for the given time — the "oxygen is running out" warning</summary>
    public void BlinkOxygen(float seconds) => oxyBlink = seconds;

    public void ShowSpeedometer(bool on) => speedGo.SetActive(on);

    public void ShowSkip(bool on) => skipGo.SetActive(on);

    public bool SkipShown => skipGo.activeSelf;

    public bool InfoOpen => infoGo != null && infoGo.activeSelf;

    /// <summary>Blocking note panel (ship readout). Closed by a click.</summary>
    public void ShowInfo(string text) {
        if (infoGo == null) {
            var panel = Img("Info", root, dialogPanel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 360), new Vector2(0.5f, 0.5f));
            panel.type = Image.Type.Sliced; panel.pixelsPerUnitMultiplier = 2f;
            infoGo = panel.gameObject;
            infoText = Txt("Text", infoGo.transform, 30, TextAnchor.MiddleCenter);
            Fill(infoText.rectTransform, 50);
        }
        // The panel is reused, so it is raised again on each show to stay above elements made
        // since.
        infoGo.transform.SetAsLastSibling(); // above the dialog panel and everything standing
        infoText.text = text; infoGo.SetActive(true); infoFrame = Time.frameCount;
    }

    /// <summary>Big party-result screen with its own pixel menu sprites.</summary>
    public void ShowEnd(string text) {
        // A new end screen is built on every call; nothing here removes an earlier one.
        var full = Img("End", root, null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        Fill(full.rectTransform);
        full.color = new Color(0f, 0f, 0f, 0.86f);
        full.raycastTarget = true;
        if (endBackground != null) {
            full.color = Color.black;
            // Fit by height and show the crop strip the image gives — a Stretch slit it sideways
            var pic = Img("Picture", full.transform, endBackground, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920, 1080), new Vector2(0.5f, 0.5f));
            var fit = pic.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // FitInParent with the sprite's own ratio letterboxes instead of stretching the
            // picture.
            fit.aspectRatio = endBackground.rect.width / endBackground.rect.height;
            pic.raycastTarget = false;
        }
        Image panel = null;
        if (panelSprite != null) {
            panel = Img("Panel", full.transform, panelSprite, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(900, 900), new Vector2(0.5f, 0.5f));
            panel.type = Image.Type.Sliced; panel.pixelsPerUnitMultiplier = 2f;
            panel.raycastTarget = false;
        }
        var responses = Txt("Text", panel != null ? panel.transform : full.transform, 44, TextAnchor.MiddleCenter);
        Fill(responses.rectTransform, panel != null ? 70 : 120);
        responses.text = text;
        responses.color = uiTextColor;
        if (endBadge != null) {
            var badge = Img("Badge", full.transform, endBadge, new Vector2(0.5f, 0.5f), new Vector2(0, 470), new Vector2(200, 200), new Vector2(0.5f, 0.5f));
            badge.preserveAspect = true;
            badge.raycastTarget = false;
        }
        full.transform.SetAsLastSibling();
    }

    public bool SplashOpen => splashGo != null && splashGo.activeSelf;

    /// <summary>The Terminator globe: one source, three layers, separate motions</summary>
    public void ShowSplash(SplashArt art) {
        if (art == null) return;
        // Builds or shows the backdrop with no single sprite; the layered splash draws the globe
        // instead.
        ShowSplash((Sprite)null, true); // backdrop without the single-sprite image
        if (splashLayers == null)
            splashLayers = AnimatedSplash.Create(splashImg.rectTransform);
        splashImg.enabled = false;
        splashLayers.Show(art);
    }

    public void ShowSplash(Sprite s) => ShowSplash(s, false);

    private void ShowSplash(Sprite s, bool layers) {
        // A plain call with no sprite does nothing, leaving any open splash as it was.
        if (s == null && !layers) return;
        if (splashGo == null) {
            var full = Img("Splash", root, null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            Fill(full.rectTransform);
            full.color = new Color(0f, 0f, 0f, 0.92f);
            full.raycastTarget = true;
            splashGo = full.gameObject;
            splashImg = Img("Picture", full.transform, null, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(680, 1020), new Vector2(0.5f, 0.5f));
            splashImg.preserveAspect = true;
            splashImg.raycastTarget = false;
        }
        splashImg.sprite = s;
        splashImg.enabled = s != null; // the layers carry the globe when sprite is null
        // A single-sprite splash clears the layers, so the two never show together.
        if (splashLayers != null && !layers) splashLayers.Show(null); // second art: layers away
        splashGo.transform.SetAsLastSibling();
        splashGo.SetActive(true);
        splashFrame = Time.frameCount;
        GameAudio.Play(GameAudio.Fx.Window);
    }

    private (GameObject go, Text text)[] statusRows;
    private SolarStorm stormRef;

    /// <summary>Game status warning panels near the top-left corner</summary>
    private void UpdateStatus() {
        if (ship == null) return;
        if (statusRows == null) {
            statusRows = new (GameObject, Text)[4];
            Sprite[] icons = { iconCrash, iconDarkness, iconNoOxygen, iconStorm };
            for (int i = 0; i < 4; i++) {
                // The y given here is replaced every frame by the packed position below.
                var plate = Img("Status_" + i, root, warningPlate, new Vector2(0f, 1f), new Vector2(64, -176 - i * 74), new Vector2(800, 66), new Vector2(0f, 1f));
                plate.type = Image.Type.Sliced;
                plate.pixelsPerUnitMultiplier = 3.5f; plate.raycastTarget = false;
                if (warningPlate == null)
                    plate.color = new Color(0f, 0f, 0f, 0.55f);
                var label = Txt("Text", plate.transform, 22, TextAnchor.MiddleLeft);
                Fill(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(48, 4); label.rectTransform.offsetMax = new Vector2(-24, -4);
                label.color = new Color(1, 0.62f, 0.42f);
                if (icons[i] != null) {
                    var icon = Img("Icon", plate.transform, icons[i], new Vector2(0f, 0.5f), new Vector2(-50, 0), new Vector2(84, 84), new Vector2(0.5f, 0.5f));
                    icon.preserveAspect = true; icon.raycastTarget = false;
                }
                plate.gameObject.SetActive(false);
                statusRows[i] = (plate.gameObject, label);
            }
            // The storm is looked up once, when the rows are first built; a storm spawned later is
            // not seen.
            stormRef = FindFirstObjectByType<SolarStorm>();
        }
        var saucer = ship.saucer;
        string[] msg = {
            saucer.stunned > 0 ? "Столкновение с горой: корабль стоит ещё " + Mathf.CeilToInt(saucer.stunned) + " с" : null,
            (saucer.atDarkEdge && ship.fatigueActive) ? "Тьма догоняет: экипаж в отсеках теряет силы быстрее (-" + ship.darkDrain.ToString("0") + " в секунду)" : null,
            (ship.oxygenActive && ship.oxygen <= 0 && ship.fatigueActive) ? "Нет кислорода: экипаж вне растительного отсека устаёт в " + ship.noOxygenFactor.ToString("0") + " раза быстрее" : null,
            (stormRef != null && stormRef.Raging) ? "Солнечный шторм: каждая волна снимает " + stormRef.waveFatigue.ToString("0") + " сил всему экипажу, отсеки крутятся" : null,
        };
        int row = 0;
        // Active rows are packed upward in order, so no gap is left for a hidden warning.
        for (int i = 0; i < 4; i++) {
            var r = statusRows[i];
            bool on = msg[i] != null;
            r.go.SetActive(on);
            if (on) { r.text.text = msg[i]; ((RectTransform)r.go.transform).anchoredPosition = new Vector2(64, -176 - row * 74); row++; }
        }
    }

    /// <summary>Native Eta buttons: they change the source graphic instead of applying UI tints.</summary>
    public void StyleButton(Button b) {
        // Without the lunar hover sprite the button keeps Unity's default colour tint.
        if (buttonHover == null) return;
        b.transition = Selectable.Transition.SpriteSwap;
        b.spriteState = new SpriteState { highlightedSprite = buttonHover, selectedSprite = buttonSprite, pressedSprite = buttonPressed, disabledSprite = buttonDisabled };
    }

    public void AccentOxygen(bool on) {
        oxyAccent = on;
        // Resets the scale, since the pulse may stop mid-swing.
        if (!on) oxygenGo.transform.localScale = Vector3.one;
    }

    void Update() {
        var mouse = Mouse.current;
        // One switch for the whole world: every overlay — dialog, character selection,
        // info panel, the middleman's hold — pauses time the same way, so the scene's
        // moving objects (and everything that moves with them) all stop together. Pausing
        // only the push penalty was what released whole groups while a panel was up.
        GameClock.Paused = IntroScreen.Running || waitingClick || (select != null && select.IsOpen)
            || InfoOpen || GameClock.Hold || GameClock.Menu || SplashOpen;
        // With the menu up nothing below runs, not even the game clock, so dialog clicks and
        // warnings wait until the menu closes.
        if (GameClock.Menu) return;
        if (splashGo != null && splashGo.activeSelf && mouse != null && mouse.leftButton.wasPressedThisFrame
            && Time.frameCount > splashFrame) {
            splashGo.SetActive(false);
            // dismissFrame lets the selection screen ignore a click that was already spent closing
            // this overlay.
            dismissFrame = Time.frameCount;
            GameAudio.Play(GameAudio.Fx.Click);
        }
        UpdateStatus();
        // Same rule as the splash: a panel cannot be closed by the press that opened it.
        if (InfoOpen && mouse != null && mouse.leftButton.wasPressedThisFrame && Time.frameCount > infoFrame) {
            infoGo.SetActive(false);
            dismissFrame = Time.frameCount;
            GameAudio.Play(GameAudio.Fx.Click);
        }
        if (oxyAccent) {
            // pulses the gauge, not a continuous spin
            float t = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 7f);
            oxygenGo.transform.localScale = new Vector3(t, t, 1);
        }
        // Runs after the pause flag is set, so GameClock.Delta already reflects this frame's pause
        // state.
        GameClock.Time += GameClock.Delta; // timer follows the scaled delta, Pause stops it

        // A click on the skip button, or one spent closing an overlay above, does not also count
        // as continuing the dialogue.
        mouse = Mouse.current;
        if (waitingClick && mouse != null && mouse.leftButton.wasPressedThisFrame
            && !OverSkip(mouse.position.ReadValue()) && dismissFrame != Time.frameCount) {
            clicked = true; waitingClick = false; blocker.SetActive(false); dismissFrame = Time.frameCount;
            GameAudio.Play(GameAudio.Fx.Click);
        }
        if (toast.activeSelf) { toastTimer -= Time.deltaTime; if (toastTimer <= 0) toast.SetActive(false); }

        if (ship != null && oxygenGo.activeSelf) {
            float f = ship.oxygen / 100f;
            // 62..449 of 512: the generated frame's inner opening
            oxyFill.fillAmount = (62f + f * (449f - 62f)) / 512f; // % counts in the gauge
            oxygenText.text = Mathf.RoundToInt(ship.oxygen) + "%";
            float blink = 1f;
            if (oxyBlink > 0) {
                oxyBlink -= Time.deltaTime;
                // Alternates a quarter second dim and a quarter second full until the blink time
                // runs out.
                blink = Mathf.Repeat(Time.time, 0.5f) < 0.25f ? 0.25f : 1f;
            }
            oxyFill.color = new Color(1, 1, 1, blink); // a fill DROP shows as empty — dimming it IS the warning
        }

        // Only the east/north part of the velocity moves the dial: vertical lift while
        // climbing over the rim is not "having a speed", and the same problem is why
        // the needle used to swing on its own.
        if (ship != null && speedGo.activeSelf) {
            // Dropping y leaves only ground speed; climbing over a rim adds nothing to the dial.
            Vector3 v0 = ship.saucer.velocity; v0.y = 0f;
            speedText.text = Mathf.RoundToInt(v0.magnitude).ToString();
            // the dial faces grid north (the compass): the needle is the angle between
            // the heading and north, measured east
            MoonMapData map = ship.saucer.map;
            Vector3 north = map != null ? map.FieldNorth : Vector3.forward;
            Vector3 east = map != null ? map.FieldEast : Vector3.right;
            Vector3 hd = ship.heading;
            // Atan2(east, north) gives the bearing clockwise from north: heading due east gives
            // 90, due west gives -90.
            float deg = Mathf.Atan2(Vector3.Dot(hd, east), Vector3.Dot(hd, north)) * Mathf.Rad2Deg;
            // UI rotation is counterclockwise positive, so the bearing is negated to turn the
            // arrow clockwise.
            ring.localRotation = Quaternion.Euler(0, 0, -deg);
            float k = ship.Boost;
            // Boost lights need both sprites; a multiplier at or below 1.001 counts as no boost.
            bool capped = k > 1.001f && compassBoostGlow != null && compassBoostLights != null;
            boostLights.enabled = boostGlow.enabled = capped;
            if (capped) {
                // brighter and faster-pulsing with the multiplier, ramping between 1.2x and 1.6x
                float bright = Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(1.2f, 1.6f, k));
                float blinkRate = Mathf.Lerp(4f, 9f, Mathf.InverseLerp(1.2f, 1.6f, k));
                float pulse = 0.70f + 0.30f * Mathf.Sin(Time.unscaledTime * blinkRate);
                boostLights.color = new Color(1, 1, 1, bright);
                boostGlow.color = new Color(1, 1, 1, bright * pulse); // the light pulses
            }
        }
        UpdateArrow();
        UpdateBaseArrow();
        UpdateFatigue();
        select.Update();
    }

    /// <summary>Where a world direction hits the screen border, and where it points. Both the
    /// obstacle arrow and the base arrow need the exact same edge maths — doing it twice is how
    /// the two 420 clamps wandered apart in the first place.</summary>
    private bool EdgeSpot(Camera cam, Vector3 target, out Vector2 pos, out Vector2 dir) {
        Vector3 w = ship.saucer.transform.position;
        Vector3 s0 = cam.WorldToScreenPoint(w), s1 = cam.WorldToScreenPoint(w + (target - w).normalized * 30f);
        dir = new Vector2(s1.x - s0.x, s1.y - s0.y);
        // If the target sits straight along the camera axis the screen direction collapses;
        // pointing up keeps Normalize from producing NaN.
        if (dir.sqrMagnitude < 1e-4f) dir = Vector2.up;
        dir.Normalize();
        // Converts screen pixels to canvas units; the scaler makes them differ, for example 0.5 at
        // a 3840-wide screen.
        float f = root.rect.width / Screen.width;
        // Moves the origin to the canvas centre, matching the centre anchor the arrows use.
        Vector2 center = new Vector2(s0.x, s0.y) * f - root.rect.size * 0.5f;
        // Keeps a 120-unit margin so the arrow never sits on the very edge.
        Vector2 half = root.rect.size * 0.5f - new Vector2(120, 120);
        // Distance along dir to the nearer border; the 1e-3 floor avoids dividing by zero on a
        // purely horizontal or vertical direction.
        float len = Mathf.Min((half.x) / Mathf.Max(1e-3f, Mathf.Abs(dir.x)), (half.y) / Mathf.Max(1e-3f, Mathf.Abs(dir.y)));
        // The arrow stays at most 420 units from the saucer's screen spot, so it hugs the ship
        // rather than the border on large screens.
        pos = center + dir * Mathf.Min(len, 420f);
        // The saucer itself may be off-centre or off-screen, so the final spot is clamped into the
        // margin box.
        pos.x = Mathf.Clamp(pos.x, -half.x, half.x); pos.y = Mathf.Clamp(pos.y, -half.y, half.y);
        return true;
    }

    private void UpdateBaseArrow() {
        var cam = Camera.main;
        // Hidden within 40 units of the base, where the base is expected to be in view.
        bool on = ship != null && ship.baseArrow && cam != null && ship.BaseDistance > 40f;
        baseArrowImg.gameObject.SetActive(on);
        baseIcon.gameObject.SetActive(on);
        if (!on) return;
        Vector3 w = ship.saucer.transform.position;
        // Base height is taken from the saucer so the direction stays level and only ground
        // bearing counts.
        Vector3 basePos = new Vector3(ship.baseWorld.x, w.y, ship.baseWorld.y);
        Vector2 pos, dir;
        EdgeSpot(cam, basePos, out pos, out dir);
        baseArrowRt.anchoredPosition = pos;
        // Art points +y; Atan2(x, y) is the angle from up, negated for clockwise UI rotation.
        baseArrowRt.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
        // The icon sits 62 units behind the tip, toward the screen centre side of the arrow.
        baseIcon.rectTransform.anchoredPosition = pos - dir * 62;
    }

    /// <summary>Боевой индикатор у головы каждого пассажира на диске: жёлтый до 50 сил, красный до 25.
    /// Прячется у тех, кто не на этом корабле (в убежище и на посту), остальные видят всё и тут же.</summary>
    private void UpdateFatigue() {
        var cam = Camera.main;
        bool show = ship != null && ship.fatigueActive && cam != null;
        // cheap filter: no sprite, nothing to float above
        // Who is on this disk RIGHT NOW — bars for the rest go, and gauges that
        // survived a skin swap whenever Img unparents a renderer.
        var alive = new HashSet<SaucerWeight>();
        if (show) foreach (var w0 in ship.saucer.disk.GetComponentsInChildren<SaucerWeight>()) {
            // Non-player weights get no gauge.
            if (w0.npc) continue;
            var sr = w0.GetComponentInChildren<SpriteRenderer>();
            // Only weights with a visible sprite get a gauge; the bar is anchored to that sprite's
            // bounds.
            if (sr == null || sr.sprite == null) continue;
            alive.Add(w0);
            if (!fatigueBars.TryGetValue(w0, out var bar)) {
                // one prefab, two layers: the gauge frame, a white fill under it (clip source,
                // tintable). Any size — the fill follows the height the art actually gives back.
                bool canvas = gaugeFrame != null && gaugeFill != null;
                var gauge = Img("Fatigue", root, canvas ? gaugeFrame : null, new Vector2(0.5f, 0.5f), Vector2.zero, canvas ? new Vector2(17, 112) : new Vector2(12, 74), new Vector2(1f, 0.5f));
                if (!canvas) gauge.color = new Color(0.05f, 0.06f, 0.08f, 0.85f);
                // First sibling, so gauges draw beneath every other HUD element.
                gauge.raycastTarget = false; gauge.transform.SetSiblingIndex(0);
                bar = Img("Fill", gauge.transform, canvas ? gaugeFill : null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                Fill(bar.rectTransform, canvas ? 0 : 2); bar.raycastTarget = false;
                bar.type = Image.Type.Filled; bar.fillMethod = Image.FillMethod.Horizontal; bar.fillOrigin = 0;
                fatigueBars[w0] = bar;
            }
            var b = sr.sprite.bounds;
            // The anchor point is a fifth of the way across the sprite at mid height, read in the
            // sprite's local space so it follows flips and rotation.
            Vector3 head = sr.transform.TransformPoint(new Vector3(b.min.x + b.size.x * 0.2f, b.center.y, 0));
            Vector3 s = cam.WorldToScreenPoint(head);
            var fx = (RectTransform)bar.transform.parent;
            // Points behind the camera have negative z and would project mirrored, so the gauge is
            // hidden instead.
            fx.gameObject.SetActive(s.z > 0);
            float f = root.rect.width / Screen.width;
            fx.anchoredPosition = new Vector2(s.x, s.y) * f - root.rect.size * 0.5f;
            float pct = Mathf.Clamp01(w0.fatigue / 100f);
            // the fill reaches the dome at full power and is cut back as the crew wastes
            if (bar.sprite != null)
                // the dome's inner opening (89..1358 of 1448)
                bar.fillAmount = (90f + pct * (1358f - 90f)) / 1448f;
            else { bar.fillAmount = pct; bar.rectTransform.anchorMax = new Vector2(1, pct); } // no-art fallback: a bar
            // Green at full, yellow at half, red at empty; each half blends linearly, so pct 0.75
            // sits midway between yellow and green.
            bar.color = pct > 0.5f
                ? Color.Lerp(new Color(1f, 0.85f, 0.2f), new Color(0.35f, 0.9f, 0.35f), (pct - 0.5f) * 2f)
                : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(1f, 0.85f, 0.2f), pct * 2f);
        }
        foreach (var kv in fatigueBars)
            if (!alive.Contains(kv.Key)) kv.Value.transform.parent.gameObject.SetActive(false);
    }

    bool OverSkip(Vector2 screen) => skipGo.activeSelf && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)skipGo.transform, screen);

    /// <summary>Red arrow + distance to the destination while a chosen character is walking to it</summary>
    void UpdateArrow() {
        var cam = Camera.main;
        bool arrowOn = ship != null && ship.hasTarget && cam != null && arrowsEnabled;
        arrowImg.gameObject.SetActive(arrowOn);
        if (!arrowOn) {
            arrowText.gameObject.SetActive(false);
            lastTarget = -1;
            return;
        }
        // A NEW target comes in two states: first just arrived — only red blinking circles
        // (or, if it's within reach, the "come closer" counter beside them); once he's in
        // its zone, it turns red for good. An obstacle is above all this and never blinks.
        if (ship.targetId != lastTarget || (ship.targetFacing && !lastFacing)) {
            blinkLeft = ship.targetFacing ? 1f : 0f;
            if (ship.targetFacing) GameAudio.Play(GameAudio.Fx.Beep); // the "look here" blink
        }
        lastTarget = ship.targetId; lastFacing = ship.targetFacing;
        bool within = ship.targetDistance <= ship.closeDistance;
        Color col = ship.targetFacing ? arrowRed : arrowGrey;
        bool show = true;
        if (ship.targetFacing && blinkLeft > 0) {
            blinkLeft -= Time.deltaTime;
            // Counting blinkLeft down from 1 shows during 1.0–0.75 and 0.5–0.25, two flashes in
            // the second.
            show = Mathf.Repeat(blinkLeft, 0.5f) > 0.25f; // once now, the circle disappears
        } else if (ship.targetFacing && within) {
            // Blinks and beeps every 0.6 s while within reach
            show = Mathf.Repeat(Time.time, 0.6f) < 0.4f;
            // The cycle index changes once per 0.6 s, giving exactly one beep per cycle whatever
            // the frame rate.
            int c = Mathf.FloorToInt(Time.time / 0.6f);
            if (c != beepCycle) { beepCycle = c; GameAudio.Play(GameAudio.Fx.Beep); }
        }
        arrowImg.color = show ? col : new Color(col.r, col.g, col.b, 0.15f); // dim, not empty: never vanishes mid-scene
        Vector3 w = ship.saucer.transform.position;
        Vector3 s0 = cam.WorldToScreenPoint(w);
        Vector3 s1 = cam.WorldToScreenPoint(w + (ship.targetWorld - w).normalized * 30f);
        Vector2 dir = new Vector2(s1.x - s0.x, s1.y - s0.y);
        if (dir.sqrMagnitude < 1e-4f) dir = Vector2.up;
        dir.Normalize();
        // Canvas units are wider than Screen pixels — convert before measuring to the border
        float f = root.rect.width / Screen.width;
        Vector2 center = new Vector2(s0.x, s0.y) * f - root.rect.size * 0.5f;   // canvas space
        Vector2 half = root.rect.size * 0.5f - new Vector2(120, 120);           // border margin in canvas units
        // Unlike EdgeSpot this folds the 420 cap into len before clamping; the result is the same
        // spot.
        float len = Mathf.Min(Mathf.Min(half.x / Mathf.Max(1e-3f, Mathf.Abs(dir.x)), half.y / Mathf.Max(1e-3f, Mathf.Abs(dir.y))), 420);
        Vector2 p = center + dir * len;
        p.x = Mathf.Clamp(p.x, -half.x, half.x); p.y = Mathf.Clamp(p.y, -half.y, half.y);
        arrowRt.anchoredPosition = p;
        // Pointing the rock "mouth" (tip) AT the object: the art looks +y, so the tip needs a quarter-turn
        arrowRt.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg + (obstacleRock != null ? 90 : 0));
        arrowText.gameObject.SetActive(within);
        if (within) {
            arrowText.text = Mathf.RoundToInt(ship.targetDistance) + " м";
            arrowText.color = col;
            arrowText.rectTransform.anchoredPosition = p - dir * 70;
        }
    }

    /// <summary>A centred compass letter / unit, set on its artwork position — a plain
    /// centered rect would only cover the dial and swallow input</summary>
    private Text CompassText(string s, RectTransform parent, float artX, float artY, int size) {
        var t = Txt(s, parent, size, TextAnchor.MiddleCenter);
        var rt = t.rectTransform;
        // Art coordinates are pixels on a 1024 sprite with y down; anchors use 0..1 with y up, so
        // (512, 505) becomes (0.5, ≈0.507).
        var at = new Vector2(artX / 1024f, 1f - artY / 1024f);
        rt.anchorMax = rt.anchorMin = at;
        rt.sizeDelta = new Vector2(160, 60);
        rt.anchoredPosition = Vector2.zero;
        t.text = s;
        t.color = compassTextColor;
        return t;
    }

    public Image Img(string name, Transform parent, Sprite s, Vector2 anchor, Vector2 pos, Vector2 size, Vector2 pivot) {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor; rt.pivot = pivot; rt.anchoredPosition = pos; rt.sizeDelta = size;
        // Only sprite-less images catch raycasts, which is what makes the blank blocker, end and
        // splash backdrops take clicks by default.
        var im = go.GetComponent<Image>(); im.sprite = s; im.raycastTarget = s == null;
        if (s != null) im.preserveAspect = false;
        return im;
    }

    public Text Txt(string name, Transform parent, int size, TextAnchor align) {
        var go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var t = go.GetComponent<Text>();
        t.font = font; t.fontSize = size; t.alignment = align; t.color = Color.white;
        // Text never catches clicks, so labels on top of buttons and panels do not block them.
        t.raycastTarget = false; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }

    public static void Place(RectTransform rt, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax) {
        rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
    }

    public static void Fill(RectTransform rt, float pad = 0) => Place(rt, Vector2.zero, Vector2.one, new Vector2(pad, pad), new Vector2(-pad, -pad));
}
