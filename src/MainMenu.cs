/*
 * Builds the whole menu UI in code on an overlay canvas in Awake, with one column of buttons for
 * each page, and Show switches which column is visible. While any page is open, Show pauses time
 * and sets GameClock.Menu. A new game either starts play in the already-loaded scene or reloads
 * the active scene with the static skipMenuOnce flag set, so the reloaded MainMenu goes straight
 * to play. Settings are read from and written to PlayerPrefs keys and applied to GameAudio and
 * Screen. The run is saved through RunSave when leaving to the main menu, on Quit and on
 * application quit, and a failed save or load shows the error page instead of going on.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Main menu and pause menu (Esc during a run). New game, continue from the save, settings: music, sfx, fullscreen/windowed, intro, tutorial, saved to PlayerPrefs.
[DefaultExecutionOrder(-100)]
// Runs before other scripts' Awake so the first frame of a scene is already paused behind the menu and nothing flashes.
public class MainMenu : MonoBehaviour
{
    public string title = "ПОЛУТЕНЬ";
    public GameHud hud;
    [Tooltip("Picture behind the main menu (optional)")] public Sprite background;
    [Tooltip("Game logo over the main menu (optional, else the title text)")] public Sprite logo;

    /// <summary>
    /// Steps that Cycle walks through in order, wrapping from 0 back to full volume.
    /// </summary>
    static readonly float[] Volumes = { 1f, 0.75f, 0.5f, 0.25f, 0f };

    // Survives the scene reload of a new game, so the reloaded scene skips the main menu.
    static bool skipMenuOnce;
    /// <summary>
    /// Static, so it outlives a scene reload. It is true once play has begun in this scene, and it
    /// gates Continue, Esc-to-pause and saving on exit.
    /// </summary>
    static bool gameStarted;

    enum Page { None, Main, Pause, Settings, ConfirmNew, Error }
    /// <summary>
    /// back is the page the Settings "back" button and Esc return to, set by whichever menu opened
    /// Settings.
    /// </summary>
    Page page, back = Page.Main;
    RectTransform root;
    GameObject mainGo, pauseGo, settingsGo, confirmGo, errorGo, dim;
    Text errorMessage;
    /// <summary>
    /// Page that the cancel button and Esc return to from the new-game confirmation.
    /// </summary>
    Page confirmBack;
    Page errorBack;
    /// <summary>
    /// quitting stops OnApplicationQuit from saving again after Quit has already saved;
    /// reloadAfterError makes dismissing the error reload the scene.
    /// </summary>
    bool quitting, reloadAfterError;
    Button continueBtn;
    Text titleText;
    GameObject menuBg, logoGo;
    Text musicT, fxT, screenT, introT, tutorialT;

    void Awake()
    {
        // Applies the stored screen choice before any UI is built; when the key is absent the
        // current mode is left as it is.
        if (PlayerPrefs.HasKey("set_full"))
            Screen.fullScreenMode = PlayerPrefs.GetInt("set_full") == 1
                ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order so this canvas draws over overlay canvases with a lower order.
        canvas.sortingOrder = 300;
        var scaler = gameObject.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Lays out against 1920x1080 and weighs width and height equally when the screen has
        // another aspect.
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();
        root = (RectTransform)transform;
        Build();
        // Set by StartNewGame before a reload; cleared here so a later ordinary load shows the
        // main menu again.
        if (skipMenuOnce)
        {
            skipMenuOnce = false;
            gameStarted = true;
            Show(Page.None);
        }
        else
        {
            // Reset because the static value may still be true from the previous scene.
            gameStarted = false;
            Show(Page.Main);
        }
    }

    void OnDestroy()
    {
        // Restores time and the clock flag if the menu is destroyed while a page is open, for
        // example during a scene load.
        Time.timeScale = 1f;
        GameClock.Menu = false;
    }

    void Build()
    {
        // A full-screen dark layer that also takes raycasts, so clicks don't reach UI behind the
        // menu.
        var dimGo = new GameObject("Dim", typeof(RectTransform), typeof(Image));
        dimGo.transform.SetParent(root, false);
        var dr = (RectTransform)dimGo.transform;
        dr.anchorMin = Vector2.zero; dr.anchorMax = Vector2.one; dr.offsetMin = dr.offsetMax = Vector2.zero;
        var img = dimGo.GetComponent<Image>();
        img.color = new Color(0, 0, 0, 0.82f);
        img.raycastTarget = true;
        dim = dimGo;
        if (background != null)
        {
            var bgGo = new GameObject("Background", typeof(RectTransform), typeof(Image));
            // Parented to the dim layer so it hides with it; EnvelopeParent fills the screen and
            // crops whatever overflows.
            bgGo.transform.SetParent(dimGo.transform, false);
            var bg = bgGo.GetComponent<Image>();
            bg.sprite = background;
            bg.raycastTarget = false;
            var fit = bgGo.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // Aspect comes from the sprite rect, for example 1920/1080 gives about 1.78.
            fit.aspectRatio = background.rect.width / background.rect.height;
            menuBg = bgGo;
        }

        titleText = Label(root, title, 96, new Vector2(0, 330));
        if (logo != null)
        {
            var go = new GameObject("Logo", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(940, 213);
            r.anchoredPosition = new Vector2(0, 330);
            var im = go.GetComponent<Image>();
            im.sprite = logo;
            im.preserveAspect = true;
            im.raycastTarget = false;
            logoGo = go;
            // The logo takes the title's place; the label is kept but emptied so Show can still
            // toggle it.
            titleText.text = "";
        }

        mainGo = Column("Main");
        ((RectTransform)mainGo.transform).anchoredPosition = new Vector2(0, -165);
        Btn(mainGo.transform, "Новая игра", 0, NewGame);
        continueBtn = Btn(mainGo.transform, "Продолжить", 1, ContinueMain);
        Btn(mainGo.transform, "Настройки", 2, () => { back = Page.Main; Show(Page.Settings); });
        Btn(mainGo.transform, "Выйти", 3, Quit);

        pauseGo = Column("Pause");
        Btn(pauseGo.transform, "Продолжить", 0, () => Show(Page.None));
        Btn(pauseGo.transform, "Настройки", 1, () => { back = Page.Pause; Show(Page.Settings); });
        Btn(pauseGo.transform, "В главное меню", 2, ToMain);
        Btn(pauseGo.transform, "Выйти", 3, Quit);

        settingsGo = Column("Settings");
        // Settings buttons start with empty text; RefreshSettings writes each label from the
        // stored values.
        musicT = Btn(settingsGo.transform, "", 0, () => Cycle("set_music")).GetComponentInChildren<Text>();
        fxT = Btn(settingsGo.transform, "", 1, () => Cycle("set_fx")).GetComponentInChildren<Text>();
        screenT = Btn(settingsGo.transform, "", 2, ToggleScreen).GetComponentInChildren<Text>();
        introT = Btn(settingsGo.transform, "", 3, () => Toggle("set_intro")).GetComponentInChildren<Text>();
        tutorialT = Btn(settingsGo.transform, "", 4, () => Toggle("set_tutorial")).GetComponentInChildren<Text>();
        Btn(settingsGo.transform, "Назад", 5, () => Show(back));

        confirmGo = Column("ConfirmNew");
        Label(confirmGo.transform, "Новый рейс перезапишет сохранение после обучения",
            24, new Vector2(0, 210));
        Btn(confirmGo.transform, "Начать новый рейс", 2, StartNewGame);
        Btn(confirmGo.transform, "Отмена", 3, () => Show(confirmBack));

        errorGo = Column("SaveError");
        errorMessage = Label(errorGo.transform, "", 24, new Vector2(0, 210));
        Btn(errorGo.transform, "Назад", 2, DismissError);

        // Fills the settings labels once now that they exist.
        RefreshSettings();
    }

    /// <summary>
    /// Makes a 520x600 container a little below screen centre. When the HUD provides a panel
    /// sprite, a larger sliced panel is placed behind it, reaching 56 px above its top.
    /// </summary>
    GameObject Column(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(root, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.sizeDelta = new Vector2(520, 600);
        r.anchoredPosition = new Vector2(0, -40);
        if (hud != null && hud.panelSprite != null) // same panel sprite as the HUD
        {
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(go.transform, false);
            var pr = (RectTransform)panel.transform;
            pr.anchorMin = new Vector2(0.5f, 1); pr.anchorMax = new Vector2(0.5f, 1); pr.pivot = new Vector2(0.5f, 1);
            pr.anchoredPosition = new Vector2(0, 56); pr.sizeDelta = new Vector2(660, 640);
            var img = panel.GetComponent<Image>();
            img.sprite = hud.panelSprite;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 2f;
            img.raycastTarget = false;
        }
        return go;
    }

    /// <summary>
    /// Stacks buttons down from the column top at a 92 px pitch, 80 px of button plus a 12 px gap,
    /// so row 3 starts at -276. HUD styling and text colour apply only when the HUD has a hover
    /// sprite; otherwise the text is black. Every click plays the click sound before its action.
    /// </summary>
    Button Btn(Transform parent, string text, int row, UnityEngine.Events.UnityAction act)
    {
        var go = new GameObject("Btn_" + text, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 1); r.pivot = new Vector2(0.5f, 1);
        r.sizeDelta = new Vector2(520, 80);
        r.anchoredPosition = new Vector2(0, -row * 92f);
        var img = go.GetComponent<Image>();
        img.sprite = hud != null ? hud.buttonSprite : null;
        img.type = Image.Type.Sliced;
        var styled = hud != null && hud.buttonHover != null;
        if (styled)
        {
            img.pixelsPerUnitMultiplier = 3f;
            hud.StyleButton(go.GetComponent<Button>());
        }

        var t = new GameObject("Text", typeof(RectTransform), typeof(Text));
        t.transform.SetParent(go.transform, false);
        var tr = (RectTransform)t.transform;
        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = tr.offsetMax = Vector2.zero;
        var tx = t.GetComponent<Text>();
        tx.font = hud != null ? hud.font : null;
        tx.fontSize = 30; tx.alignment = TextAnchor.MiddleCenter;
        tx.color = styled ? hud.uiTextColor : Color.black;
        tx.text = text;
        tx.raycastTarget = false;

        var b = go.GetComponent<Button>();
        b.onClick.AddListener(() => { GameAudio.Play(GameAudio.Fx.Click); act(); });
        return b;
    }

    /// <summary>
    /// Every label is a fixed 1400x160 box centred on pos within its parent.
    /// </summary>
    Text Label(Transform parent, string text, int size, Vector2 pos)
    {
        var go = new GameObject("Title", typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.sizeDelta = new Vector2(1400, 160);
        r.anchoredPosition = pos;
        var t = go.GetComponent<Text>();
        t.font = hud != null ? hud.font : null;
        t.fontSize = size; t.alignment = TextAnchor.MiddleCenter;
        t.color = new Color(0.906f, 0.871f, 0.788f);
        t.text = text;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Page.None hides everything and resumes time at scale 1; any other page pauses at scale 0.
    /// The background shows on the main page, and on every page before play has begun.
    /// </summary>
    void Show(Page p)
    {
        page = p;
        bool on = p != Page.None;
        dim.SetActive(on);
        titleText.gameObject.SetActive(p == Page.Main);
        if (logoGo != null) logoGo.SetActive(p == Page.Main);
        if (menuBg != null) menuBg.SetActive(p == Page.Main || !gameStarted);
        mainGo.SetActive(p == Page.Main);
        pauseGo.SetActive(p == Page.Pause);
        settingsGo.SetActive(p == Page.Settings);
        confirmGo.SetActive(p == Page.ConfirmNew);
        errorGo.SetActive(p == Page.Error);
        // Continue works when a run is in progress or a save exists; otherwise its label is faded
        // to 35% alpha.
        continueBtn.interactable = gameStarted || RunSave.Exists;
        var labelColor = hud != null && hud.buttonHover != null ? hud.uiTextColor : Color.black;
        continueBtn.GetComponentInChildren<Text>().color = continueBtn.interactable
            ? labelColor : new Color(labelColor.r, labelColor.g, labelColor.b, 0.35f);
        GameClock.Menu = on;
        Time.timeScale = on ? 0f : 1f;
        // Rereads the settings on entry so the labels match the current screen mode and stored
        // values.
        if (p == Page.Settings) RefreshSettings();
    }

    /// <summary>
    /// Esc steps back one level. On the main page it resumes only a run already in progress, and
    /// before play has begun it does nothing there.
    /// </summary>
    void Update()
    {
        var kb = Keyboard.current;
        if (kb == null || !kb.escapeKey.wasPressedThisFrame) return;
        if (page == Page.None && gameStarted) Show(Page.Pause);
        else if (page == Page.Pause) Show(Page.None);
        else if (page == Page.Settings) Show(back);
        else if (page == Page.ConfirmNew) Show(confirmBack);
        else if (page == Page.Error) DismissError();
        else if (page == Page.Main && gameStarted) Show(Page.None);
    }

    void NewGame()
    {
        // Asks first whenever a run in progress or a stored save could be overwritten.
        if (gameStarted || RunSave.Exists)
        {
            confirmBack = Page.Main;
            Show(Page.ConfirmNew);
        }
        else
            StartNewGame();
    }

    void StartNewGame()
    {
        // The first start uses the freshly loaded scene as it is; a later start reloads the scene,
        // with time and the clock flag reset before the load and skipMenuOnce set so the new
        // MainMenu's Awake goes straight to play.
        if (!gameStarted)
        {
            gameStarted = true; Show(Page.None);
        }
        else
        {
            skipMenuOnce = true; Time.timeScale = 1f;
            GameClock.Menu = false;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }

    void ContinueMain()
    {
        // With a run in progress Continue just resumes; otherwise it loads the save first.
        if (!gameStarted)
        {
            if (!RunSave.Load())
            {
                // Dismissing this error reloads the scene instead of returning to the main page.
                reloadAfterError = true;
                Error("Не удалось загрузить сохранение. Оно не изменено.",
                      Page.Main);
                return;
            }
            gameStarted = true;
        }
        Show(Page.None);
    }

    void Error(string text, Page previous)
    {
        errorMessage.text = text;
        errorBack = previous;
        Show(Page.Error);
    }

    void DismissError()
    {
        // Reloads with time and the clock flag restored first, so the new scene doesn't start
        // frozen.
        if (reloadAfterError)
        {
            reloadAfterError = false;
            Time.timeScale = 1f;
            GameClock.Menu = false;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
        else
            Show(errorBack);
    }

    void ToMain()
    {
        // Saves before leaving the run. On failure the error page returns to Pause, and
        // gameStarted stays true, so Continue still resumes the run.
        if (gameStarted && !RunSave.Save())
        {
            Error("Не удалось сохранить рейс. Игра не закрыта.", Page.Pause);
            return;
        }
        Show(Page.Main);
    }

    // Covers the window close button and Unity's Stop button.
    void OnApplicationQuit()
    {
        // Skipped when Quit has already saved.
        if (gameStarted && !quitting)
            RunSave.Save();
    }

    void Quit()
    {
        // If the save fails, the error page returns to whichever page Quit was pressed on. On
        // success the game stays paused until the application closes.
        if (gameStarted && !RunSave.Save())
        {
            Error("Не удалось сохранить рейс. Игра не закрыта.", page);
            return;
        }
        quitting = true;
        GameClock.Menu = true;
        Time.timeScale = 0f;
        Application.Quit();
    }

    /// <summary>
    /// Moves to the next volume step. For example, a stored 0.5 is found at index 2 and becomes
    /// 0.25, and 0 at index 4 wraps to 1. A stored value matching no step gives index -1 and so
    /// also becomes 1.
    /// </summary>
    void Cycle(string key)
    {
        float v = PlayerPrefs.GetFloat(key, 1f);
        int i = System.Array.FindIndex(Volumes, x => Mathf.Abs(x - v) < 0.01f);
        v = Volumes[(i + 1) % Volumes.Length];
        PlayerPrefs.SetFloat(key, v); PlayerPrefs.Save();
        // Applies the new level at once; any key other than the music key counts as the
        // sound-effects volume.
        if (key == "set_music") GameAudio.MusicMul = v; else GameAudio.FxMul = v;
        RefreshSettings();
    }

    void Toggle(string key)
    {
        // A missing key counts as on, so the first press turns the option off.
        PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 1) == 1 ? 0 : 1);
        PlayerPrefs.Save();
        RefreshSettings();
    }

    /// <summary>
    /// full is the current state; the mode flips and 1 is stored for fullscreen, matching Awake.
    /// The new state is passed in because Unity applies a fullscreen change only at the end of the
    /// frame.
    /// </summary>
    void ToggleScreen()
    {
        bool full = !(Screen.fullScreenMode == FullScreenMode.Windowed);
        Screen.fullScreenMode = full ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
        PlayerPrefs.SetInt("set_full", full ? 0 : 1); PlayerPrefs.Save();
        RefreshSettings(!full);
    }

    void RefreshSettings() { RefreshSettings(!(Screen.fullScreenMode == FullScreenMode.Windowed)); }
    void RefreshSettings(bool full)
    {
        // Guards calls made before Build has created the labels.
        if (musicT == null) return;
        // Stored volume as a percentage, for example 0.75 shows 75%.
        musicT.text = "Музыка: " + Mathf.RoundToInt(PlayerPrefs.GetFloat("set_music", 1f) * 100) + "%";
        fxT.text = "Звуки: " + Mathf.RoundToInt(PlayerPrefs.GetFloat("set_fx", 1f) * 100) + "%";
        screenT.text = "Экран: " + (full ? "полный" : "окно");
        introT.text = "Вступление: " + (PlayerPrefs.GetInt("set_intro", 1) == 1 ? "вкл" : "выкл");
        tutorialT.text = "Обучение: " + (PlayerPrefs.GetInt("set_tutorial", 1) == 1 ? "вкл" : "выкл");
    }
}
