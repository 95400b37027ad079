using UnityEngine;

// Music timeline, with the volume controls on the start screen.
//
//   launch    → while the intro screen runs, the intro clip plays; otherwise the ambient starts.
//   EndIntro  → the looped ambient clip starts and fades in over `crossfade` s while the intro
//               fades out and stops.
public class GameAudio : MonoBehaviour
{
    public AudioClip intro;
    public AudioClip ambient;
    [Range(0f, 1f)] public float introVolume = 1f;
    [Range(0f, 1f)] public float ambientVolume = 1f;

    static GameAudio instance;
    AudioSource introSrc, ambientSrc;
    bool ambientStarted;

    public static GameAudio I { get { return instance; } }

    // Music and effects levels set on the start screen, loaded from the player prefs.
    public static float MusicMul = 1f;
    public static float FxMul = 1f;

    void Awake()
    {
        instance = this;
        MusicMul = PlayerPrefs.GetFloat("set_music", 1f);
        FxMul = PlayerPrefs.GetFloat("set_fx", 1f);
        introSrc = Src(false);
        ambientSrc = Src(true);
        robotSrc = Src(false);
        fxSrc = Src(false);
    }

    AudioSource Src(bool loop)
    {
        AudioSource s = gameObject.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = loop;
        s.spatialBlend = 0f;
        return s;
    }

    void Start()
    {
        if (IntroScreen.Running && intro != null)
        {
            introSrc.clip = intro;
            introSrc.volume = introVolume;
            introSrc.Play();
        }
        else StartAmbient();
    }

    // Called when the intro ends: starts the crossfade to the ambient.
    public static void EndIntro()
    {
        if (instance != null) instance.StartAmbient();
    }

    void StartAmbient()
    {
        if (ambientStarted || ambient == null) return;
        ambientStarted = true;
        ambientSrc.clip = ambient;
        // During a crossfade the ambient starts silent and Update raises it; with no intro playing
        // it starts at the music level.
        ambientSrc.volume = introSrc.isPlaying ? 0f : ambientVolume * MusicMul;
        ambientSrc.Play();
    }

    void Update()
    {
        // Until the ambient starts, the intro follows the music level each frame, so slider
        // changes are heard at once.
        if (!ambientStarted) { introSrc.volume = introVolume * MusicMul; return; }

        // Both fades use unscaled time, so a paused game still finishes the crossfade; each takes
        // crossfade seconds at full range, with a floor of 0.1 s.
        ambientSrc.volume = Mathf.MoveTowards(ambientSrc.volume, ambientVolume * MusicMul,
            ambientVolume / Mathf.Max(0.1f, crossfade) * Time.unscaledDeltaTime);
        if (introSrc.isPlaying)
        {
            introSrc.volume = Mathf.MoveTowards(introSrc.volume, 0f,
                introVolume / Mathf.Max(0.1f, crossfade) * Time.unscaledDeltaTime);
            // The intro stops once silent, so the ambient's isPlaying check in StartAmbient sees
            // it only while it is fading.
            if (introSrc.volume <= 0f) introSrc.Stop();
        }
    }

    [Range(0f, 1f)] public float robotVolume = 0.3f;
    [Tooltip("Intro → ambient crossfade, s")] public float crossfade = 4f;

    public AudioClip[] robotLines;

    AudioSource robotSrc;
    int lastLine = -1;

    // A randomly chosen robot phrase, never the same one twice in a row.
    public static void Robot()
    {
        GameAudio a = instance;
        if (a == null || a.robotLines == null || a.robotLines.Length == 0) return;
        int n = Random.Range(0, a.robotLines.Length);
        // Stepping to the next line on a repeat keeps the pick random while never replaying the
        // last one; with one line it repeats.
        if (a.robotLines.Length > 1 && n == a.lastLine) n = (n + 1) % a.robotLines.Length;
        a.lastLine = n;
        // Stopping first cuts off a phrase still playing, so phrases never overlap.
        a.robotSrc.Stop();
        a.robotSrc.clip = a.robotLines[n];
        a.robotSrc.volume = a.robotVolume * FxMul;
        a.robotSrc.Play();
    }

    public enum Fx { Click, Pick, Window, Whoosh, Horn, Hatch, Beep, Kick, Alarm }

    public AudioClip click, pickDrop, window, whoosh, horn, hatch, beep;
    public AudioClip droneLoop;
    public AudioClip[] kicks, alarms;
    [Header("Effects")] [Range(0f, 1f)] public float effectsVolume = 0.3f;

    AudioSource fxSrc;

    public static float EffectsVolume { get { return (instance != null ? instance.effectsVolume : 0.3f) * FxMul; } }

    // One effect, with a random pick from a group of near-identical lines where there are several.
    public static void Play(Fx fx)
    {
        GameAudio a = instance;
        if (a == null) return;
        AudioClip c;
        switch (fx)
        {
            case Fx.Click:  c = a.click;    break;
            case Fx.Pick:   c = a.pickDrop; break;
            case Fx.Window: c = a.window;   break;
            case Fx.Whoosh: c = a.whoosh;   break;
            case Fx.Horn:   c = a.horn;     break;
            case Fx.Hatch:  c = a.hatch;    break;
            case Fx.Beep:   c = a.beep;     break;
            case Fx.Kick:   c = Pick(a.kicks);  break;
            case Fx.Alarm:  c = Pick(a.alarms); break;
            default: c = null; break;
        }
        // PlayOneShot lets effects overlap on the one source; a missing clip is skipped silently.
        if (c != null) a.fxSrc.PlayOneShot(c, a.effectsVolume * FxMul);
    }

    static AudioClip Pick(AudioClip[] list)
    {
        if (list == null || list.Length == 0) return null;
        return list[Random.Range(0, list.Length)];
    }
}
