/*
 * Plays a paged text introduction on its own overlay canvas unless the "set_intro" preference is 0
 * or no lines are set. Awake builds a full-screen black image and a fixed pool of perPage Text
 * objects, then loads the first page. Update drives a phase machine in unscaled time: lines on a
 * page start one by one and ease in, a click jumps ahead or fades the page out, and after the last
 * page the black fades and the object destroys itself. The static Running flag reports whether the
 * intro is still active, and Update does nothing while GameClock.Menu is set.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// Full-screen introduction: lines appear one after another in pages (pause = base +
/// per character of the shown line, with fade-in and a rise). A left click shows the
/// rest of the page at once, a further click fades the page out. After the last page
/// the black background fades away. Can be turned off by the "set_intro" setting.
/// </summary>
public class IntroScreen : MonoBehaviour
{
    public bool play = true;
    [TextArea(2, 4)] public string[] lines =
    {
        "Днём солнце выбивает электроны из лунной пыли, и она получает плюс",
        "Ночью на грунт оседают электроны солнечного ветра, и он получает минус",
        "На границе дня и ночи плюс и минус лежат рядом, и заряженная пыль взлетает",
        "Человечество научилось использовать эту заряженную пыль как статическое поле",
        "Теперь по Терминатору - лунной границе дня и ночи - ходит Полутень, автобус нового мира",
        "И тебе предстоит стать его хозяином. В год, когда Земля перестала посылать сигналы и наступили Сумерки Богов",
    };
    public int fontSize = 40;
    public Font font;
    /// <summary>
    /// Sets the size of the Text pool, so changing it after Awake has no effect.
    /// </summary>
    public int perPage = 3;
    [Tooltip("Vertical distance between lines on a screen")] public float lineStep = 170f;
    public float fadeIn = 0.8f;
    public float fadeOut = 1.0f;
    public float rise = 50f;
    [Tooltip("Pause before the next line: base + per character of the shown line, s")]
    public float holdBase = 1.25f;
    [Tooltip("Pause before the next line: base + per character of the shown line, s")]
    public float holdPerChar = 0.0225f;
    public float endFade = 2.0f;

    /// <summary>
    /// True from Awake until the end fade finishes, StopForLoad runs or the object is destroyed.
    /// </summary>
    public static bool Running { get; private set; }

    private Image black;
    private Text[] texts;
    /// <summary>
    /// Starts at -1 so the NextPage call in Awake moves to page 0.
    /// </summary>
    private int page = -1;
    /// <summary>
    /// Number of lines started on the current page, which is also the index of the next line to
    /// start.
    /// </summary>
    private int shown;
    /// <summary>
    /// Seconds since the last line started in phases 0 and 1, or since the final fade began in
    /// phase 3.
    /// </summary>
    private float t;
    private float outT;
    private int phase;          // 0 show+hold, 1 all shown, 2 fade out, 3 fade to black
    /// <summary>
    /// Seconds since each line began fading in; -1 marks a line that has not started and is not
    /// animated.
    /// </summary>
    private float[] lineT;

    private void Awake()
    {
        // A missing key counts as 1, so the intro plays by default.
        play = play && PlayerPrefs.GetInt("set_intro", 1) == 1;
        Running = play && lines != null && lines.Length > 0;
        // Returns before any canvas is built, so a skipped intro never calls GameAudio.EndIntro.
        if (!Running) { enabled = false; return; }
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Positions such as lineStep and rise are in 1920x1080 reference pixels, scaled half by
        // width and half by height.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        var bg = new GameObject("Black", typeof(RectTransform), typeof(Image));
        bg.transform.SetParent(transform, false);
        var rt = (RectTransform)bg.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        black = bg.GetComponent<Image>();
        black.color = Color.black;
        // Blocks clicks from reaching UI under the intro.
        black.raycastTarget = true;

        texts = new Text[perPage];
        lineT = new float[perPage];
        for (int i = 0; i < perPage; i++)
        {
            var g = new GameObject("Line" + i, typeof(RectTransform), typeof(Text));
            g.transform.SetParent(transform, false);
            var rr = (RectTransform)g.transform;
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 0.5f);
            rr.sizeDelta = new Vector2(1400f, lineStep);
            var tx = g.GetComponent<Text>();
            tx.font = font;
            tx.fontSize = fontSize;
            tx.alignment = TextAnchor.MiddleCenter;
            tx.color = new Color(1f, 1f, 1f, 0f);
            tx.horizontalOverflow = HorizontalWrapMode.Wrap;
            tx.verticalOverflow = VerticalWrapMode.Overflow;
            tx.raycastTarget = false;
            tx.lineSpacing = 1.15f;
            texts[i] = tx;
        }
        NextPage();
    }

    /// <summary>
    /// Lines on the current page: with six lines and perPage 3, pages 0 and 1 hold 3 each; with
    /// seven lines, page 2 holds 1.
    /// </summary>
    private int PageCount => Mathf.Min(perPage, lines.Length - page * perPage);

    private float Y(int i)
    {
        int n = PageCount;
        // Centers the page vertically: with three lines and a step of 170, the lines sit at 170, 0
        // and -170.
        return ((n - 1) * 0.5f - i) * lineStep;
    }

    private void NextPage()
    {
        page++;
        // Past the last line: clear the texts, stop the intro music and begin the final black
        // fade.
        if (page * perPage >= lines.Length)
        {
            phase = 3;
            t = 0f;
            foreach (var tx in texts) tx.text = "";
            GameAudio.EndIntro();
            return;
        }
        for (int i = 0; i < perPage; i++)
        {
            texts[i].text = i < PageCount ? lines[page * perPage + i] : "";
            texts[i].color = new Color(1f, 1f, 1f, 0f);
            lineT[i] = -1f;
        }
        shown = 0;
        phase = 0;
        StartLine();
    }

    private void StartLine()
    {
        // Callers must keep shown below PageCount, since it indexes lineT directly.
        lineT[shown] = 0f;
        t = 0f;
        shown++;
    }

    private float Hold(int i)
    {
        // Measured from the previous line's start: a 60 character line holds 0.8 + 1.25 + 0.0225 ×
        // 60 = 3.4 s.
        return fadeIn + holdBase + holdPerChar * lines[page * perPage + i].Length;
    }

    private void Update()
    {
        if (GameClock.Menu) return;
        // Unscaled time ignores timeScale; the 0.1 s cap keeps a long frame from skipping a whole
        // fade.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        var mouse = Mouse.current;
        bool click = mouse != null && mouse.leftButton.wasPressedThisFrame;

        if (phase <= 1)
        {
            for (int i = 0; i < shown; i++) lineT[i] += dt;
            t += dt;
            if (phase == 0)
            {
                if (click)
                {
                    while (shown < PageCount) StartLine();
                    // Marks every line as fully faded in, so the phase check below moves to phase
                    // 1 on this same frame.
                    for (int i = 0; i < PageCount; i++) lineT[i] = fadeIn;
                    // Uses up the click so it does not also start the fade-out.
                    click = false;
                }
                else if (shown < PageCount && t >= Hold(shown - 1)) StartLine();
                // The page counts as fully shown only once its last line has finished fading in.
                if (shown >= PageCount && lineT[PageCount - 1] >= fadeIn) phase = 1;
            }
            else if (click)
            {
                phase = 2;
                outT = 0f;
                click = false;
            }
            for (int i = 0; i < PageCount; i++)
            {
                if (lineT[i] < 0f) continue;
                float k = Mathf.Clamp01(lineT[i] / fadeIn);
                // Quadratic ease-out: k = 0.5 gives 0.75 opacity, and the rise offset shrinks to
                // zero at the same rate.
                float ease = 1f - (1f - k) * (1f - k);
                texts[i].color = new Color(1f, 1f, 1f, ease);
                ((RectTransform)texts[i].transform).anchoredPosition = new Vector2(0f, Y(i) - rise * (1f - ease));
            }
        }
        if (phase == 2)
        {
            outT += dt;
            // Text fades out while rising by half the rise distance.
            float k = Mathf.Clamp01(outT / fadeOut);
            for (int i = 0; i < PageCount; i++)
            {
                texts[i].color = new Color(1f, 1f, 1f, 1f - k);
                ((RectTransform)texts[i].transform).anchoredPosition = new Vector2(0f, Y(i) + rise * 0.5f * k);
            }
            // A click during the fade-out skips straight to the next page.
            if (k >= 1f || click) NextPage();
        }
        else if (phase == 3)
        {
            // t was reset to 0 by NextPage when this phase began.
            t += dt;
            float k = Mathf.Clamp01(t / endFade);
            black.color = new Color(0f, 0f, 0f, 1f - k);
            if (k >= 1f)
            {
                Running = false;
                Destroy(gameObject);
            }
        }
    }

    /// <summary>Cut the intro when the level changes (next mission): lines and music stop.</summary>
    public void StopForLoad()
    {
        // Deactivates rather than destroys; OnDestroy would clear Running too, but this takes
        // effect at once.
        Running = false;
        GameAudio.EndIntro();
        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        Running = false;
    }
}
