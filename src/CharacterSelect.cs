using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// Full-screen scene between login and the game screen: two anime crew for a session,
/// picked by the mouse. The chosen one's portrait lights up, the other's darkens, and a
/// glowing cyan terminator slants between them — shifting away from the hovered
/// portrait (eases back to centre when nobody is hovered). Click commits the pick.
public class CharacterSelect
{
    readonly GameHud hud;
    readonly GameObject go;
    readonly RectTransform line;    // the terminator streak (on top)
    readonly RectTransform shadeL, shadeR;
    readonly RectTransform[] portraits = new RectTransform[2];
    readonly RectTransform[] plates = new RectTransform[2];        // trait plates (gold panes)
    readonly Image[] portraitImg = new Image[2];
    readonly AnimatedSplash[] layered = new AnimatedSplash[2];    // 2.5D splash playback
    readonly Text[] names = new Text[2];
    System.Action<int> onPick;
    int openedFrame;                // the pick's own click doesn't re-trigger the commit
    float lineX = 960f;
    float[] lit = { 0.5f, 0.5f };   // 1 = chosen-glow, 0 = dim — eased per portrait

    const float CentreX = 960f;
    const float HalfSideX = 700f;   // terminator rest when the right portrait is hovered
    const float ChosenX = 1220f;    // terminator rest when the left portrait is hovered
    const float PortraitY = 600f;
    const float PortraitSize = 660f;
    const float Ease = 8f;

    public CharacterSelect(GameHud hud, RectTransform root)
    {
        this.hud = hud;
        go = new GameObject("CharacterSelect", typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(root, false);
        GameHud.Fill(rt);
        var cover = go.GetComponent<Image>();
        cover.sprite = hud.selectBackground;
        cover.raycastTarget = true;     // nothing behind it clicks through
        float[] cx = { 480f, 1440f };   // portrait centre per side
        for (int i = 0; i < 2; i++)
        {
            portraitImg[i] = hud.Img($"Portrait_{i}", rt, null, Vector2.zero, new Vector2(cx[i], PortraitY), new Vector2(PortraitSize, PortraitSize), new Vector2(0.5f, 0.5f));
            portraitImg[i].raycastTarget = false;
            portraitImg[i].preserveAspect = true;
            portraits[i] = portraitImg[i].rectTransform;
            layered[i] = AnimatedSplash.Create(portraits[i]);       // 2.5D layers when arted; idle until Open
            layered[i].gameObject.SetActive(false);
            // The trait plate (gold pane) below the portrait. The right one is
            // mirrored so both read as facing the centre.
            var plateImg = hud.Img($"Traits_{i}", rt, hud.traitsPanel,
                Vector2.zero, new Vector2(cx[i], 190f),
                new Vector2(620f, 310f), new Vector2(0.5f, 0.5f));
            if (i == 1) plateImg.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            plates[i] = plateImg.rectTransform;
            names[i] = hud.Txt($"Name_{i}", rt, 40, TextAnchor.UpperCenter);
            var nrt = names[i].rectTransform;
            nrt.anchorMin = nrt.anchorMax = Vector2.zero;
            nrt.anchoredPosition = new Vector2(cx[i], 290f);
            nrt.sizeDelta = new Vector2(560f, 60f);
        }
        shadeL = hud.Img("ShadeLeft", rt, null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform;
        shadeR = hud.Img("ShadeRight", rt, null, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).rectTransform;
        foreach (var sh in new[] { shadeL, shadeR })
        {
            var img = sh.GetComponent<Image>();
            img.color = new Color(0, 0, 0, 0f);
            img.raycastTarget = false;
        }
        var flare = hud.Img("Terminator", rt, hud.terminator, new Vector2(0, 0.5f), new Vector2(CentreX, 0f), new Vector2(64f, 1400f), new Vector2(0.5f, 0.5f));
        line = flare.rectTransform;
        line.localRotation = Quaternion.Euler(0f, 0f, -4f);
        go.SetActive(false);
    }

    public bool IsOpen => go.activeSelf;

    /// <summary>
    /// Expects options and faces to hold at least two entries each; a null option leaves its name
    /// blank and shows the flat portrait.
    /// </summary>
    public void Open(CrewCharacter[] options, Sprite[] faces, System.Action<int> pick)
    {
        onPick = pick;
        go.SetActive(true);
        // Remembers the frame it opened on, so the same press that opened the select cannot commit
        // a pick in Update.
        openedFrame = Time.frameCount;
        GameAudio.Play(GameAudio.Fx.Window);
        for (int i = 0; i < 2; i++)
        {
            portraitImg[i].sprite = faces[i];
            portraitImg[i].color = Color.white;
            var art = options[i] != null ? options[i].splash : null;
            layered[i].Show(art);                              // 2.5D layers, if this character has them
            portraitImg[i].enabled = (art == null);            // else the flat portrait
            names[i].text = options[i] != null ? options[i].displayName : "";
        }
        // Each opening starts from a neutral state: terminator centred, both portraits at half
        // glow.
        lineX = CentreX;
        lit[0] = lit[1] = 0.5f;
        // The ship's helm buttons sit on a higher canvas and would draw over the
        // select (and its pick touched the wheel when hovered). Render it on top.
        go.transform.SetAsLastSibling();
    }

    public void Close() => go.SetActive(false);

    /// Test-harness entry: pick this slot exactly as a mouse click on it would.
    public void DebugPick(int i)
    {
        go.SetActive(false);
        onPick?.Invoke(i);
    }

    /// Poll the mouse — hover follows the cursor, a press picks under it.
    public void Update()
    {
        // Hidden means no hover, easing or pick, so a closed select costs nothing per frame.
        if (!go.activeSelf) return;
        var m = Mouse.current;
        if (m == null) return;
        var p = m.position.ReadValue();

        // Hovering the portrait or the trait plate both count; if the rects overlapped, the right
        // side (index 1) would win.
        int hover = -1;
        for (int i = 0; i < 2; i++)
            if (RectTransformUtility.RectangleContainsScreenPoint(portraits[i], p, null)
                || RectTransformUtility.RectangleContainsScreenPoint(plates[i], p, null)) hover = i;

        // Uses unscaled time so the easing keeps running while the game's time scale is paused or
        // slowed.
        float dt = Time.unscaledDeltaTime;
        // Frame-rate independent easing: at 60 fps k = 1 - e^(-8/60) ≈ 0.125, so about an eighth
        // of the remaining gap closes per frame.
        float k = 1f - Mathf.Exp(-Ease * dt);

        // The terminator moves away from the hovered side, giving it more room: hovering the left
        // portrait moves it to 1220, hovering the right moves it to 700.
        float targetX = hover == 1 ? HalfSideX : hover == 0 ? ChosenX : CentreX;
        lineX = Mathf.Lerp(lineX, targetX, k);
        line.anchoredPosition = new Vector2(lineX, 0f);

        for (int i = 0; i < 2; i++)
        {
            // Hovered portrait eases to 1, the other to 0; with no hover both return to 0.5.
            float t = hover < 0 ? 0.5f : (hover == i ? 1f : 0f);
            lit[i] = Mathf.Lerp(lit[i], t, k);
            // lit 0.5 gives scale 1.0 and brightness 0.69; lit 1 gives 1.12 and full white; lit 0
            // gives 0.88 and 0.38.
            float scale = Mathf.Lerp(0.88f, 1.12f, lit[i]);
            portraits[i].localScale = Vector3.one * scale;
            float bright = Mathf.Lerp(0.38f, 1f, lit[i]);
            portraitImg[i].color = new Color(bright, bright, bright, 1f);
            layered[i].SetTint(new Color(bright, bright, bright, 1f));   // the 2.5D layers dim to match
        }
        // Shading follows the blade: left of it, right of it — each fades as its side lights up.
        GameHud.Place(shadeL, Vector2.zero, new Vector2(0, 1), Vector2.zero, new Vector2(lineX, 0f));
        GameHud.Place(shadeR, new Vector2(0, 0), new Vector2(1, 1), new Vector2(lineX, 0f), Vector2.zero);
        // Shade alpha is 0.55 at lit 0, 0.275 at neutral and 0 when that side is chosen.
        shadeL.GetComponent<Image>().color = new Color(0, 0, 0, 0.55f * (1f - lit[0]));
        shadeR.GetComponent<Image>().color = new Color(0, 0, 0, 0.55f * (1f - lit[1]));

        // Deactivating before the callback keeps a re-entrant Open from within onPick working, and
        // prevents a second pick next frame.
        if (hover >= 0 && m.leftButton.wasPressedThisFrame && Time.frameCount > openedFrame)
        {
            go.SetActive(false);
            GameAudio.Play(GameAudio.Fx.Click);
            onPick?.Invoke(hover);
        }
    }
}
