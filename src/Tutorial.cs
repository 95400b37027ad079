/*
 * Runs the first-run tutorial as one long coroutine. Start hooks the static WeightDragger and
 * WallHover callbacks, covers every bay in dust, and then either runs AfterIntro and Run step by
 * step or calls Skip, which opens everything in one go. Each scripted step dims the other bays
 * with Focus, marks a crew member with Spot and an outline pulse, shows a line through hud, and
 * waits on a condition over ship state. Both paths end in Finish, which places the landing pads
 * and hands over to Update; from then on, Update checks each frame for arrival at the current base
 * until the final base shows the summary from EndText. Update also runs the crew choice timer,
 * counts the key presses the closing goals wait for, and turns passenger-ring clicks into the
 * priest scene or a crew selection. The unlocked set is the shared state that gates drops, wall
 * hover and cover dust.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// Обучение первого рейса: по шагам открывает отсеки, знакомит с набором экипажа,
/// сканером, кислородом, вышками связи и дроном, затем появляется священник.
/// После обучения корабль идёт от базы к базе до финальной, где показываются итоги рейса.
/// </summary>
public class Tutorial : MonoBehaviour
{
    public GameHud hud;
    public ShipSystems ship;
    public AlertMode alert;
    public HoloMapTable holo;
    public GliderMission glider;
    public Material coverMaterial;
    [Tooltip("Dust puffs drifting over locked bays")]
    public Sprite[] dustPuffs;
    public Material puffMaterial;
    public PassengerCrowd crowd;
    /// <summary>
    /// Start clears this when the saved menu setting turns the tutorial off; when false, Start
    /// calls Skip instead of the scripted run.
    /// </summary>
    public bool run = true;

    [Tooltip("First base: this far ahead (along the field) of the ferry when the tutorial ends, m")]
    public float base1Ahead = 2000f;
    [Tooltip("Second base: this far past the first along the field, m")]
    public float base2Ahead = 10000f;
    [Tooltip("Autopilot pulls the ferry onto the pad from this distance, m")]
    public float pullRadius = 60f;
    [Tooltip("Passenger floor goes down and up in this time, s")]
    public float liftSeconds = 3f;
    [Header("New crew: a choice is earned every N s of game time (from the first robot phrase), up to the max;")]
    [Header("a click on the passenger ring spends one")]
    public float crewEvery = 30f;
    /// <summary>
    /// Cap for crewChoices; Update drops any choice earned past it, so with the defaults 30 and 6
    /// the count stops growing after 180 s of unspent game time.
    /// </summary>
    public int crewChoicesMax = 6;
    [Header("Bases")]
    public TerminatorField field;
    [Header("Priest Pachkuta (NPC)")]
    public SaucerWeight priest;
    public TutorialSpot spot;
    /// <summary>
    /// True while a scripted recruit step waits for its click; Update keeps the crowd agitated
    /// while this is set or any choice is banked.
    /// </summary>
    private bool crowdForced;
    /// <summary>
    /// Set once the electrical bay opens; while set, a valid passenger-ring click starts Stage2,
    /// and the crew-choice spend in Update is held back.
    /// </summary>
    private bool priestPending;
    /// <summary>
    /// Prevents a second Stage2 and stops priest lines and crew-choice clicks while the priest
    /// scene plays.
    /// </summary>
    private bool stage2Running;
    // The drop handler of the wait for the drone kick; Skip and OnDestroy remove it along with
    // that wait.
    private System.Action<SaucerWeight> onDrop;
    /// <summary>
    /// Raised by Update on key presses; Goal zeroes all three before each wait, so only presses
    /// made during that goal count.
    /// </summary>
    private int keyQE, keyAlt, keyTilt;
    public float newCrowdDelay = 5f;
    [Tooltip("Crew figures on board (all start hidden; one appears per selection)")]
    public List<SaucerWeight> crewPool = new List<SaucerWeight>();
    /// <summary>
    /// Banked recruit selections: Update's timer adds them, SpendCrewChoice spends them, and the
    /// scripted second recruit takes one if any is banked.
    /// </summary>
    [NonSerialized] public int crewChoices;
    /// <summary>
    /// Game time gathered toward the next choice; the remainder past crewEvery carries over to the
    /// next one.
    /// </summary>
    private float crewTimer;
    private bool crewTimerOn;
    /// <summary>
    /// waitingPassenger covers a running ClickPassenger and selecting covers an open Select window;
    /// both keep Update from treating the same click as a spend or a priest click.
    /// </summary>
    private bool waitingPassenger, selecting;
    [Tooltip("Candidates in the selection window")]
    public CrewCharacter[] candidates = new CrewCharacter[2];

    [Header("Tutorial mountain (appears right on the course, in the middle of the field)")]
    [Tooltip("From the ferry's rim to the mountain's foot, m")]
    public float mountainEdgeAhead = 495f;
    public float mountainRadius = 150f;
    public float mountainHeight = 110f;
    /// <summary>
    /// One cover per bay, filled once by BuildCovers; Start, Unlock, Skip and Focus index into it,
    /// so every bay in Bays needs an entry.
    /// </summary>
    private readonly Dictionary<RingSegment, BayCover> covers = new Dictionary<RingSegment, BayCover>();
    /// <summary>
    /// The rim cover and the ground cover; Focus darkens them and Unfocus clears them.
    /// </summary>
    private readonly List<BayCover> outside = new List<BayCover>();
    /// <summary>
    /// Bays open for drops; the passenger ring is never added here, but IsUnlocked treats it as
    /// open.
    /// </summary>
    private readonly HashSet<RingSegment> unlocked = new HashSet<RingSegment>();
    /// <summary>
    /// Crew whose outline pulses; each frame Update writes the shared pulse value into every one of
    /// them.
    /// </summary>
    private readonly List<SaucerWeight> blinking = new List<SaucerWeight>();
    // ---------------- отсеки ----------------

    public bool IsUnlocked(RingSegment bay)
    {
        // Start installs this as WeightDragger.dropFilter, so it decides every drop; recon goes
        // into unlocked in Start and is open from the beginning.
        return bay == ship.passenger || unlocked.Contains(bay);
    }

    public bool RunFinished
    {
        // Finish sets this, whether it was reached through the scripted run or through Skip.
        get { return finished; }
    }

    private RingSegment[] Bays
    {
        get
        {
            // Builds a new array on every read, in a fixed order; BayAt returns the first match in
            // this order and BuildCovers builds covers in it.
            return new RingSegment[] { ship.passenger, ship.recon, ship.engineering, ship.prayer, ship.plants, ship.comms, ship.electrical };
        }
    }

    // Экипаж и священник скрыты, пока не появятся
    private void Awake()
    {
        // Every pool figure starts hidden; Spawn later shows the first hidden one, and ActiveCrew
        // counts only the shown ones.
        foreach (var w in crewPool)
        {
            if (w != null) w.gameObject.SetActive(false);
        }
        if (priest != null) priest.gameObject.SetActive(false);
    }

    public string droneName = "Едрон";
    [Tooltip("Oxygen fills from 20 to 100% in this time after the first breath, s")]
    public float oxygenFillSeconds = 3f;
    [Tooltip("Comms tower distance ahead on the course, m")]
    public float towerAhead = 600f;

    private void Start()
    {
        // настройка в главном меню: без обучения - обычный рейс
        if (PlayerPrefs.GetInt("set_tutorial", 1) == 0) run = false;
        // Covers must exist first, because the dust loop below and every later Unlock index into
        // covers.
        BuildCovers();
        // A drop into a bay is accepted only after that bay is unlocked. The passenger ring always
        // accepts.
        WeightDragger.dropFilter = IsUnlocked;
        // A refused drop shows a hint only for the prayer bay; refusals anywhere else pass
        // silently.
        WeightDragger.onDropRefused = seg =>
        {
            if (seg == ship.prayer) hud.Toast("Не хватает членов экипажа", 2.5f);
        };
        hud.onSkip = Skip;
        ship.saucer.onCrash += delegate() { GameAudio.Play(GameAudio.Fx.Alarm); };
        WeightDragger.onDropped += OnDroppedForPriest;
        // Crew that ShipSystems reports as worn out are handed to Dissolve, which walks them back
        // to the passengers.
        ship.onExhausted = Dissolve;
        WallHover.block = LockedUnder;
        if (glider != null) glider.onLanded += delegate() { glidLanded = true; };
        // Copies the map towers before Run clears them, so Skip can put them back.
        savedTowers = new List<HoloMapTable.Tower>(holo.towers);
        // Apart from the passenger ring, only the scanner bay starts open; the other five get dust
        // and open one at a time.
        unlocked.Add(ship.recon);
        foreach (var seg in new RingSegment[] { ship.engineering, ship.prayer, ship.plants, ship.comms, ship.electrical })
        {
            covers[seg].SetDust(true, true);
        }
        // Applies the starting locked set to the hover flag on the wall renderers.
        RefreshWallCut();
        // With run false, Skip opens everything in this same frame and goes straight to Finish.
        if (run) StartCoroutine(AfterIntro());
        else Skip();
    }

    // Луч упирается в закрытый отсек: наведение на стены над ним гасится
    private bool LockedUnder(Ray ray)
    {
        Transform disk = ship.saucer.disk;
        Plane plane = new Plane(disk.up, disk.position);
        float d;
        // The ray is intersected with the disk's plane; when it has no forward hit on that plane,
        // the hover is allowed.
        if (!plane.Raycast(ray, out d)) return false;
        Vector3 world = ray.GetPoint(d);
        // An edgeSnap of 0 takes the floor point as it is.
        RingSegment bay = BayAt(world, 0f);
        // луч прошёл мимо пола: берём точку на стене и сдвигаем её на 0.8 м внутрь отсека
        if (bay == null)
        {
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, 1000f) && hit.collider.GetComponentInParent<SaucerWall>() != null)
            {
                // For example, in a bay with outerRadius 30, a wall hit at radius 30.5 falls
                // inside the 0.8 band and is pulled in to 30 - 0.8 - 0.1 = 29.1 m, which lies on
                // the floor.
                bay = BayAt(hit.point, 0.8f);
            }
        }
        // Blocks the hover only over a locked bay other than the passenger ring; a point over no
        // bay never blocks.
        return bay != null && bay != ship.passenger && !unlocked.Contains(bay);
    }

    // Отсек по мировой точке; точка у внешнего края (в пределах edgeSnap) сдвигается внутрь
    private RingSegment BayAt(Vector3 world, float edgeSnap)
    {
        foreach (var seg in Bays)
        {
            // Each bay is tested in its own local space with the height dropped, so only the
            // point's place on the floor plane matters.
            Vector3 loc = seg.transform.InverseTransformPoint(world);
            loc.y = 0f;
            float r = new Vector2(loc.x, loc.z).magnitude;
            if (edgeSnap > 0f && r > seg.outerRadius - edgeSnap && r < seg.outerRadius + edgeSnap)
            {
                // The point is scaled along its radius to just inside the edge; the extra 0.1
                // keeps it off the exact boundary.
                loc *= (seg.outerRadius - edgeSnap - 0.1f) / r;
            }
            if (seg.ContainsLocal(loc)) return seg;
        }
        return null;
    }

    private void OnDestroy()
    {
        // The static hooks outlive this object, so each one set in Start is cleared here.
        WeightDragger.onDropped -= OnDroppedForPriest;
        // Removing onDrop does nothing when it was never added or has already been removed.
        WeightDragger.onDropped -= onDrop;
        WallHover.block = null;
        WeightDragger.dropFilter = null;
        WeightDragger.onDropRefused = null;
        // Also releases the drag lock that an open Select window holds.
        WeightDragger.locked = false;
    }

    private IEnumerator AfterIntro()
    {
        // Ждём, пока закроются стартовый экран и меню
        while (IntroScreen.Running || GameClock.Menu) yield return null;
        // The skip button appears only once the intro and menu have closed.
        hud.ShowSkip(true);
        yield return Run();
    }

    /// <summary>
    /// Runs the scripted tutorial; each numbered step waits on ship state, and Skip can cut it
    /// short at any point by stopping all coroutines.
    /// </summary>
    private IEnumerator Run()
    {
        // The map starts with no towers, so the tower added in step 5 is the only one; Skip brings
        // the saved ones back.
        holo.towers.Clear();
        alert.Set(false);
        // 1) Приветствие: сразу выбор нового персонажа
        yield return Say("Новый рейс - новые гости. Привет.");
        // The crew choice timer starts at the first line and never stops after that.
        crewTimerOn = true;
        crowdForced = true;
        yield return ClickPassenger("Выбери новый персонал из толпы.");
        crowdForced = false;
        yield return Select();
        // Last is the figure that Spawn just placed from the choice above.
        SaucerWeight first = Last;

        // 2) Первый человек - к Сканеру
        Focus(ship.recon, first);
        Spot(first, ship.recon);
        hud.Say("Отправь его сразу к Сканеру. Так ты увидишь, где тебя поджидают лунные скалы.");
        // Any crew member in the scanner bay ends the step, not only first.
        yield return new WaitUntil(delegate() { return ShipSystems.Count(ship.recon) > 0; });
        Spot(null, null);
        Unfocus();
        hud.HideDialog();

        // 3) Первая опасность: гора прямо на курсе, корабль должен свернуть.
        // Запоминаем ведущий отсек, чтобы заметить поворот.
        yield return null;
        // Step 4 ends only once the leading bay differs from this stored value, which shows that
        // the ship has turned.
        int course = ship.saucer.leader;
        // Гора на курсе; сканер закрепляется на ней
        var mt = field.SpawnMountain(mountainEdgeAhead + ship.saucer.diskRadius + mountainRadius * 0.75f, 0f, mountainRadius, mountainHeight);
        // When SpawnMountain returns null, no obstacle is pinned.
        if (mt != null) ship.pinnedId = ship.ObstacleAt(mt.pos);
        // Тревога включается сразу, дальше сканер следит сам
        alertWanted = true;
        alert.Set(true);
        scannerLive = true;
        GameAudio.Play(GameAudio.Fx.Alarm);
        Focus(ship.recon);
        yield return Say("Сканер предупреждает тебя об опасности. Сверни с маршрута.");
        // The hold lasts until the ship has turned in step 4 and is released right after.
        GameClock.Hold = true;

        // 4) Инженерный: курс задаётся тем, где стоят люди
        Unlock(ship.engineering);
        Focus(ship.engineering);
        yield return Say("Движение корабля определяется тем, где стоят люди.");
        Focus(ship.engineering, first);
        Spot(first, ship.engineering);
        hud.Say("Отправь " + Name(first) + " в западный отсек, и корабль поплывёт туда.");
        // Two things must hold: someone is in engineering, and the leading bay differs from the
        // one stored in step 3.
        yield return new WaitUntil(delegate() { return ShipSystems.Count(ship.engineering) > 0 && ship.saucer.leader != course; });
        Spot(null, null);
        Unfocus();
        hud.HideDialog();

        GameClock.Hold = false;
        // Следующий набор в обучении засчитывается как накопленный выбор
        if (crewChoices > 0) crewChoices--;

        // 5) Новый экипаж: клик по кольцу с толпой, два кандидата
        Focus(ship.passenger);
        crowdForced = true;
        yield return Say("Набирай в команду больше людей.");
        yield return ClickPassenger("Это залог быстрого и успешного рейса.");
        crowdForced = false;
        yield return Select();
        SaucerWeight second = Last;
        Unlock(ship.plants);
        Focus(ship.plants);
        yield return Say("Кислородная ферма. Чтобы твой экипаж спокойно работал, нужны хорошие условия.");
        Unfocus();
        // Oxygen is pinned at 20 with its simulation off, so it cannot run out before the plant
        // step ends.
        ship.oxygen = 20f;
        ship.oxygenActive = false;
        hud.ShowOxygen(true);
        hud.AccentOxygen(true);
        hud.BlinkOxygen(2f);
        Focus(ship.plants, second);
        Spot(second, ship.plants);
        hud.Say("Кислород скоро закончится. Отправь " + Name(second) + " в цветочный рай.");
        yield return new WaitUntil(delegate() { return ShipSystems.Count(ship.plants) > 0; });
        Spot(null, null);
        Unfocus();
        hud.HideDialog();
        hud.AccentOxygen(false);
        hud.BlinkOxygen(1f);
        // Кислород заполняется, затем открывается связь и на курсе появляется вышка
        float t = 0f;
        // At 60 fps with the 3 s default, after 1.5 s oxygen reads Lerp(20, 100, 0.5) = 60; the
        // assignment after the loop sets it to exactly 100.
        while (t < oxygenFillSeconds)
        {
            ship.oxygen = Mathf.Lerp(20f, 100f, t / oxygenFillSeconds);
            yield return null;
            t += Time.deltaTime;
        }
        ship.oxygen = 100f;
        ship.oxygenActive = true;
        Unlock(ship.comms);
        // The tower is placed towerAhead metres along the current heading from the ship's centre,
        // and only its ground coordinates are kept.
        Vector3 tower = ship.saucer.transform.position + ship.heading * towerAhead;
        tutorialTower = new HoloMapTable.Tower { worldXZ = new Vector2(tower.x, tower.z), verified = false };
        holo.towers.Add(tutorialTower);
        // Returns null when no active crew member is outside comms; Focus and Spot still take the
        // bay.
        SaucerWeight third = Candidate(ship.comms);
        Focus(ship.comms, third);
        Spot(third, ship.comms);
        hud.Say("А вот и наше больное место.");
        yield return new WaitUntil(delegate() { return ShipSystems.Count(ship.comms) > 0; });
        Spot(null, null);
        Unfocus();
        hud.HideDialog();
        Focus(ship.comms);
        yield return Say("Когда Земля перестала отвечать, спутники пали, и эти вышки - единственное, что связывает те лунные норы, в которые зарылось человечество.");
        Unfocus();
        SaucerWeight torch = Candidate(ship.engineering);
        Focus(ship.engineering, torch);
        Spot(torch, ship.engineering);
        hud.Say("Так что следи за ними. Если видишь, что мигает красным, отправляй " + droneName + ".");

        // Ждём, пока игрок поставит кого-нибудь в инженерный: он и запустит дрон пинком
        SaucerWeight kicker = null;
        // Kept in a field so that Skip and OnDestroy can unsubscribe it if this wait is cut short.
        onDrop = delegate(SaucerWeight w)
        {
            // Only a non-npc figure whose parent after the drop is the engineering bay counts; the
            // priest and drops anywhere else are ignored.
            if (w != null && !w.npc && w.transform.parent == ship.engineering.transform) kicker = w;
        };
        WeightDragger.onDropped += onDrop;
        yield return new WaitUntil(delegate() { return kicker != null; });
        WeightDragger.onDropped -= onDrop;
        Spot(null, null);
        Unfocus();
        hud.HideDialog();
        CrewBrain brain = kicker.GetComponent<CrewBrain>();
        yield return null;
        // Пинок дрона, ждём не дольше 20 с
        if (brain != null && brain.Force("Пнуть дрон"))
        {
            t = 20f;
            while (brain != null && brain.CurrentActivity == "Пнуть дрон" && t > 0f)
            {
                t -= Time.deltaTime;
                yield return null;
            }
        }
        glider.Launch();
        // Runs beside this coroutine to follow the drone's return and credit the tutorial tower.
        StartCoroutine(GliderWatch());
        // The tutorial continues once the drone is leaving or away, without waiting for it to come
        // back.
        yield return new WaitUntil(delegate() { return glider.state == GliderMission.State.Leaving || glider.state == GliderMission.State.Away; });
        yield return Say("Ну что ж, ты вроде всё понял, удачи на маршруте!");
        Unlock(ship.electrical);
        hud.ShowSpeedometer(true);
        Focus(ship.electrical);
        yield return Say("А, ну это сам поймёшь, зачем нужно. Скучно не будет!");
        Unfocus();
        // From here on, the next valid passenger-ring click opens the priest scene, even during
        // the goals below.
        priestPending = true;
        // Each goal counts from zero: three Q or E presses, then two Alt presses, then three
        // frames with Alt held while the wheel moves.
        yield return Goal("Облети корабль: Q и E\nСмотри на корабль с разных сторон",
            delegate() { return keyQE >= 3; });
        yield return Goal("Зажми Alt\nПокажет людей и сведения об отсеках, наведи на цифры",
            delegate() { return keyAlt >= 2; });
        yield return Goal("Наклони камеру: Alt + колесо мыши\nСмотри сверху или сбоку",
            delegate() { return keyTilt >= 3; });
        // Finish leaves priestPending set, so a later passenger click still brings the priest if
        // he has not yet come.
        Finish();
    }

    /// <summary>
    /// Builds the rich-text summary from RunStats and game time, first writing the final base
    /// number into RunStats.bases.
    /// </summary>
    private string EndText()
    {
        // итоги рейса для финального экрана
        RunStats.bases = finalBase;
        // For example, 754 s gives 754 / 60 = 12 and 754 % 60 = 34, shown as 12:34; 65 s shows as
        // 1:05 because of the 00 format.
        int s = Mathf.RoundToInt(GameClock.Time);
        // The ru-RU culture writes the distance with a decimal comma, so 12345 m reads 12,3 km.
        System.Globalization.CultureInfo ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // Checked in order: no crashes and no losses, then no losses, then no crashes, and the
        // last label covers everything else.
        string mark = RunStats.crashes == 0 && RunStats.lost == 0 ? "Безупречный рейс"
            : RunStats.lost == 0 ? "Никого не потеряли"
            : RunStats.crashes == 0 ? "Ни одной царапины"
            : "Дошли, и это главное";
        return "Рейс завершён\n"
            + "<size=34>Полутень довезла пассажиров до финальной базы</size>\n\n"
            + "<size=30>Время в пути: " + ((s / 60).ToString()) + ":" + ((s % 60).ToString("00")) + "\n"
            + "Пройдено: " + (RunStats.distance / 1000f).ToString("0.0", ru) + " км\n"
            + "Максимальная скорость: " + Mathf.RoundToInt(RunStats.maxSpeed).ToString() + " м/с\n"
            + "Баз пройдено: " + RunStats.bases.ToString() + "\n"
            + "Вышек проверено: " + RunStats.towers.ToString() + "\n"
            + "Экипаж: набрано " + RunStats.recruited.ToString() + ", ушли к пассажирам " + RunStats.lost.ToString() + "\n"
            + "Столкновений: " + RunStats.crashes.ToString() + "\n"
            + "Штормов пережито: " + RunStats.storms.ToString() + " (волн: " + RunStats.waves.ToString() + ")</size>\n\n"
            + "<color=#FFBE00>" + mark + "</color>";
    }

    // ---------------- этап 2: священник ----------------

    [Tooltip("Full-screen picture when the priest first appears")]
    public Sprite priestSplash;
    [Tooltip("Same, layered and animated (used when set)")]
    public SplashArt priestSplashArt;

    /// <summary>
    /// Runs the priest scene: it places the priest on the passenger ring, shows the splash, has the
    /// player carry him into the prayer bay, then turns fatigue on and starts the field moving.
    /// </summary>
    private IEnumerator Stage2()
    {
        stage2Running = true;
        priestPending = false;
        string who = priest != null && priest.character != null ? priest.character.displayName : "Пачкута";
        if (priest != null)
        {
            // When a crowd exists, it supplies the appearance point; otherwise the fixed local
            // point at z -3.2 is used.
            Vector3 at = crowd != null ? crowd.PopOut(new Vector3(0f, 0f, -3.2f)) : new Vector3(0f, 0f, -3.2f);
            priest.transform.SetParent(ship.passenger.transform, false);
            // Height is set to half the figure size, as Spawn does.
            priest.transform.localPosition = new Vector3(at.x, priest.size * 0.5f, at.z);
            priest.transform.localRotation = Quaternion.identity;
            priest.seat = null;
            priest.gameObject.SetActive(true);
        }
        if (priestSplashArt != null || priestSplash != null)
        {
            if (priestSplashArt != null) hud.ShowSplash(priestSplashArt);
            else hud.ShowSplash(priestSplash);
            yield return null;
            yield return new WaitUntil(delegate() { return !hud.SplashOpen; });
        }
        Focus(ship.passenger);
        // Prayer opens before the request, so the drop of the priest there is accepted.
        Unlock(ship.prayer);
        yield return Say("Моё уважение, коммандор. Ваш первый рейс?", who);
        if (priest != null)
        {
            // The priest can be carried only during this step and is locked again right after.
            priest.carryable = true;
            Focus(ship.prayer, priest);
            Spot(priest, ship.prayer);
            hud.Say("Не поможете дойти до нашего уголка?", false, who);
            // The wait needs both his parent to be prayer and the drag to have ended, so holding
            // him over the bay is not enough.
            yield return new WaitUntil(delegate() { return priest.transform.parent == ship.prayer.transform && !priest.dragging; });
            priest.carryable = false;
            Spot(null, null);
            Unfocus();
            hud.HideDialog();
        }
        yield return Say("Что-то слаб я становлюсь. Так и не увижу, как вернётся Земля в наши эфиры.", who);
        yield return Say("Вам если что-то рассказать, то заглядывайте. И экипаж зовите, я поболтать всегда готов.", who);
        yield return Say("Всем нужно отдыхать, разве я не прав?", who);
        Unfocus();
        // Every active crew member is set to full fatigue just before fatigue is switched on.
        foreach (var w in ActiveCrew()) w.fatigue = 100f;
        ship.fatigueActive = true;
        hud.ShowInfo("Усталость\n\nВ рабочих отсеках люди устают, в молельне отдыхают. Шкала слева от человека - его силы. Кончились - человек уходит к пассажирам и потерян.");
        yield return new WaitUntil(delegate() { return !hud.InfoOpen; });
        // The field starts moving only after the fatigue info panel is closed.
        StartTerminator();
        stage2Running = false;
    }

    /// <summary>
    /// Holds the running priest line; starting a new line stops this one, so only one line timer
    /// runs at a time.
    /// </summary>
    private Coroutine priestTalk;
    [Tooltip("Priest line stays on screen, s")]
    public float priestLineSeconds = 7f;
    [Header("Priest lines (one at random when a crew member is brought to rest)")]
    [TextArea(2, 4)]
    public string[] priestLines = new string[]
    {
        "Знаете, почему мы зовём это время Сумерками Богов? Не потому что боги ушли. Потому что они замолчали. А молчание, коммандор, страшнее ухода.",
        "В детстве я видел Землю голубой. Сейчас в эфире только шорох пыли. Но глобус я кручу каждый день - вдруг она там тоже кого-то ждёт.",
        "Пыль под нами живая, коммандор. Днём солнце даёт ей плюс, ночью ветер даёт минус. Мы едем по шву между ними. Шов - самое крепкое место ткани.",
        "Спутники падали три ночи подряд. Люди думали - звездопад, загадывали желания. Вышки построили потом, когда поняли, что желания не сбылись.",
        "Норы, коммандор. Мы так и говорим - норы. Человечество, которое летало к звёздам, теперь роет ходы, как кроты. Но кроты хотя бы не одиноки.",
        "Полутень - хорошее имя. Ни день, ни ночь. Такие, как мы, всегда жили на границах. Там и держится мир.",
        "Если терминатор уйдёт без нас, нас догонит ночь. Ночь на Луне длится две недели. Я пережил одну. Больше не хочу.",
        "Ваши люди устают не от работы. Они устают от тишины. Пусть приходят ко мне - я говорю за двоих.",
        "Говорят, на первой базе ещё помнят песню о Земле. Никто не знает слов целиком - каждый помнит свою строчку. Вместе они её и поют.",
        "Когда шторм с солнца - не бойтесь. Это не гнев. Это солнце напоминает: оно всё ещё здесь, даже если Земля молчит."
    };
    /// <summary>
    /// Indices of priestLines not yet spoken; when empty it is refilled with all of them, so every
    /// line is heard once before any repeats.
    /// </summary>
    private readonly List<int> priestBag = new List<int>();

    /// <summary>
    /// Skip uses this to put the priest straight into the prayer bay without the scene.
    /// </summary>
    private void PriestToPrayer()
    {
        if (priest == null) return;
        priest.gameObject.SetActive(true);
        priest.transform.SetParent(ship.prayer.transform, false);
        float ang = Mathf.PI * 1.25f;
        // 1.25π is 225 degrees, so at radius 21.3 the priest stands at about (-15.06, -15.06) on
        // the bay's local floor.
        priest.transform.localPosition = new Vector3(Mathf.Cos(ang) * 21.3f, priest.size * 0.5f, Mathf.Sin(ang) * 21.3f);
        priest.transform.localRotation = Quaternion.identity;
        priest.seat = null;
    }

    /// <summary>
    /// Update calls this when the ship is within the arrival radius of the current base, measured
    /// along the course.
    /// </summary>
    private void ArriveBase()
    {
        GameAudio.Play(GameAudio.Fx.Horn);
        if (padNow != null) padNow.blinking = false;
        // Arriving at a baseIndex equal to finalBase ends the run; gameOver then stops Update from
        // calling here again.
        if (baseIndex >= finalBase)
        {
            // финальная база: рейс окончен, экран итогов
            gameOver = true;
            ship.baseArrow = false;
            hud.SetQuest(hud.questComplete, "Финальная база достигнута");
            GameClock.Hold = true;
            hud.ShowEnd(EndText());
            return;
        }
        hud.Toast("База " + baseIndex.ToString() + " достигнута", 2.5f);
        RunStats.bases = baseIndex;
        // Storms start when base 2 is reached, before the index moves on to 3.
        if (baseIndex == 2 && storm != null) storm.active = true; // после второй базы начинаются штормы
        // Base 2 already exists from PlaceBases; from base 3 on, each pad is made on arrival at
        // the base before it, a random 5000 to 15000 m ahead with the defaults.
        baseIndex++;
        if (baseIndex == 2) padNow = pad2;
        else
        {
            Vector2 p = field.AheadPoint(UnityEngine.Random.Range(nextBaseRange.x, nextBaseRange.y), 0f, ship.saucer.diskRadius);
            padNow = MakePad("LandingPad_" + baseIndex.ToString(), p);
        }
        Vector3 c = padNow.transform.position;
        // The ship is pointed at the new pad's ground position, and only that pad blinks.
        ship.SetBase(new Vector2(c.x, c.z));
        padNow.blinking = true;
    }

    private void PlaceBases()
    {
        // Runs only once; when pad1 is set, both pads already exist.
        if (pad1 != null) return;
        MoonMapData map = ship.saucer.map;
        base1 = field.AheadPoint(base1Ahead, 0f, ship.saucer.diskRadius);
        // Base 2 keeps base 1's across offset and moves base2Ahead along the field direction; with
        // base 1 at along 3000 and AheadSign -1, it lands at along -7000.
        Vector2 p2 = map.FieldPoint(map.Along(base1.x, base1.y) + field.AheadSign() * base2Ahead, map.Across(base1.x, base1.y));
        pad1 = MakePad("LandingPad_1", base1);
        pad2 = MakePad("LandingPad_2", p2);
        ship.SetBase(base1);
    }

    /// <summary>
    /// Stopping all coroutines ends Run, Stage2, GliderWatch and any priest line together; the
    /// lines below then put every flag and bay into its end state.
    /// </summary>
    public void Skip() // пропуск обучения: всё открыто, сразу обычный рейс
    {
        StopAllCoroutines();
        WeightDragger.onDropped -= onDrop;
        selecting = false;
        waitingPassenger = false;
        crewTimerOn = true;
        crowdForced = false;
        // The priest is put into prayer directly below, so the passenger-click scene is cancelled.
        priestPending = false;
        stage2Running = false;
        GameClock.Hold = false;
        Spot(null, null);
        hud.select.Close();
        hud.HideDialog();
        Unfocus();
        hud.AccentOxygen(false);
        hud.SetQuest(null, null);
        WeightDragger.locked = false;
        // All five work bays are added to unlocked and lose their dust.
        foreach (var seg in new RingSegment[] { ship.engineering, ship.plants, ship.comms, ship.electrical, ship.prayer })
        {
            unlocked.Add(seg);
            covers[seg].SetDust(false, true);
        }
        PriestToPrayer();
        if (priest != null) priest.carryable = false;
        foreach (var w in ActiveCrew()) w.fatigue = 100f;
        ship.fatigueActive = true;
        StartTerminator();
        RefreshWallCut();
        // Only the passenger ring's local height is reset; its x and z stay as they are.
        Vector3 pl = ship.passenger.transform.localPosition;
        pl.y = 0f;
        ship.passenger.transform.localPosition = pl;
        if (crowd != null) crowd.SetVisible(true);
        ship.saucer.autopilot = false;
        // минимум трое на борту
        while (ActiveCrew().Count < 3 && crewPool.Exists(delegate(SaucerWeight x) { return x != null && !x.gameObject.activeSelf; })) Spawn(candidates[0]);
        if (!ship.oxygenActive)
        {
            ship.oxygen = 100f;
            ship.oxygenActive = true;
        }
        hud.ShowOxygen(true);
        hud.ShowSpeedometer(true);
        // A drone that is out is brought straight home.
        if (glider != null && !glider.IsHome) glider.ResetHome();
        scannerLive = true;
        // Проверенная в обучении вышка остаётся на столе, иначе возвращаем исходные вышки
        if (tutorialTower == null || !tutorialTower.verified)
        {
            holo.towers.Clear();
            holo.towers.AddRange(savedTowers);
        }
        // Finish runs in both paths, and PlaceBases inside it returns early if the pads already
        // exist.
        Finish();
    }

    // ---------------- цели этапа 2 ----------------

    private IEnumerator GliderWatch()
    {
        yield return new WaitUntil(delegate()
        {
            return glider.state == GliderMission.State.Circling
                || glider.state == GliderMission.State.ToHatch
                || glidLanded;
        });
        while (!glidLanded)
        {
            if (glider.IsCircling && ShipSystems.Count(ship.engineering) == 0 && !hud.DialogShown)
            {
                hud.Toast("Поставь " + AnyName() + " в инженерный, " + droneName + " вернулся.", 0.5f);
            }
            yield return null;
        }
        // The tutorial tower is credited in RunStats only once, however many times this is
        // reached.
        if (tutorialTower != null && !tutorialTower.verified)
        {
            tutorialTower.verified = true;
            RunStats.towers++;
        }
        // Дрон вернулся: человек в инженерном его чистит
        SaucerWeight torch = FirstIn(ship.engineering);
        if (torch != null)
        {
            CrewBrain mhb = torch.GetComponent<CrewBrain>();
            if (mhb != null) mhb.Force("Пылесосить дрон");
        }
    }

    /// <summary>
    /// Shows the goal text, waits for the predicate, shows the done state for one second, then
    /// clears the quest line.
    /// </summary>
    private IEnumerator Goal(string text, Func<bool> done)
    {
        // All three counters are cleared, so presses made before this goal do not count.
        keyQE = keyAlt = keyTilt = 0;
        hud.SetQuest(null, text);
        yield return new WaitUntil(done);
        hud.SetQuest(hud.questComplete, "Готово");
        yield return new WaitForSeconds(1f);
        hud.SetQuest(null, null);
    }

    // ---------------- подсказки ----------------

    // Кандидат в отсек: из тех, кто не в нём, лучше не из кислородной фермы
    private SaucerWeight Candidate(RingSegment bay)
    {
        List<SaucerWeight> outside = CrewOutside(bay);
        SaucerWeight pick = outside.Find(delegate(SaucerWeight w) { return w.transform.parent != ship.plants.transform; });
        if (pick != null) return pick;
        // Falls back to the first crew member outside the bay even if that one is in plants, and
        // to null when there is none.
        return outside.Count > 0 ? outside[0] : null;
    }

    private string Name(SaucerWeight w)
    {
        // When there is no name, a pronoun is put into the sentence instead.
        return (w != null && w.character != null) ? w.character.displayName : "его";
    }

    private void Spot(SaucerWeight w, RingSegment bay)
    {
        // Without a spot, every call does nothing; a null bay hides the marker.
        if (spot == null) return;
        if (bay == null) spot.Hide();
        else spot.Show(w, bay);
    }

    /// <summary>
    /// Pads are built at height 0 from field x and y and start without blinking; the caller turns
    /// blinking on for the active pad.
    /// </summary>
    private LandingPad MakePad(string name, Vector2 at)
    {
        GameObject go = new GameObject(name);
        go.transform.position = new Vector3(at.x, 0f, at.y);
        LandingPad pad = go.AddComponent<LandingPad>();
        pad.map = ship.saucer.map;
        pad.blinking = false;
        return pad;
    }

    private IEnumerator MoveFloor(float from, float to)
    {
        Transform t = ship.passenger.transform;
        Vector3 lp = t.localPosition;
        float k = 0f;
        while (k < 1f)
        {
            // Smoothstep easing: k = 0.25 gives 0.15625 and k = 0.5 gives 0.5, so the floor starts
            // and stops gently; a liftSeconds below 0.1 is treated as 0.1.
            float e = k * k * (3f - 2f * k);
            lp.y = Mathf.Lerp(from, to, e);
            t.localPosition = lp;
            yield return null;
            k += Time.deltaTime / Mathf.Max(0.1f, liftSeconds);
        }
        lp.y = to;
        t.localPosition = lp;
    }

    // ---------------- экипаж на борту ----------------

    private List<SaucerWeight> ActiveCrew()
    {
        var list = new List<SaucerWeight>();
        foreach (var w in crewPool)
        {
            // A figure counts as on board by its own active flag.
            if (w != null && w.gameObject.activeSelf) list.Add(w);
        }
        return list;
    }

    /// <summary>
    /// Returns a figure to the hidden pool with full fatigue, no seat and no pulse, so Spawn can
    /// use it again.
    /// </summary>
    private void Retire(SaucerWeight w) // обратно в пул
    {
        blinking.Remove(w);
        SetBlink(w, 0f);
        w.seat = null;
        w.fatigue = 100f;
        w.gameObject.SetActive(false);
    }

    // Силы кончились: человек уходит к пассажирам
    private void Dissolve(SaucerWeight w)
    {
        // A figure that is being dragged is skipped; LeaveToPassengers also sets dragging, so a
        // repeat call while it walks out does nothing.
        if (!w.dragging) StartCoroutine(LeaveToPassengers(w));
    }

    private IEnumerator LeaveToPassengers(SaucerWeight w)
    {
        w.dragging = true;
        w.seat = null;
        blinking.Remove(w);
        SetBlink(w, 0f);
        // Reparenting keeps the world position, so the walk starts from where the figure stands.
        w.transform.SetParent(ship.passenger.transform, true);
        Vector3 from = w.transform.localPosition;
        float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The target is a random point on the passenger ring between 4 and 7.5 m from its centre,
        // at standing height.
        float r = UnityEngine.Random.Range(4f, 7.5f);
        Vector3 to = new Vector3(Mathf.Cos(a) * r, w.size * 0.5f, Mathf.Sin(a) * r);
        // The walk takes 1.6 s and is eased like MoveFloor; the sine lifts it in an arc that peaks
        // 2.5 m up at the midpoint.
        for (float t = 0f; t < 1f; t += Time.deltaTime / 1.6f)
        {
            float k = t * t * (3f - 2f * t);
            Vector3 p = Vector3.Lerp(from, to, k);
            p.y += Mathf.Sin(k * Mathf.PI) * 2.5f;
            w.transform.localPosition = p;
            w.transform.localRotation = Quaternion.identity;
            yield return null;
        }
        w.transform.localPosition = to;
        yield return new WaitForSeconds(1.5f);
        w.dragging = false;
        // The loss is counted only after the walk and the 1.5 s pause; then the figure is hidden
        // and a crowd member appears where it stood.
        RunStats.lost++;
        Retire(w);
        if (crowd != null) crowd.PopIn(to);
    }

    private void Spawn(CrewCharacter who)
    {
        // Uses the first hidden figure in the pool; if none is hidden, nothing is spawned or
        // counted.
        SaucerWeight w = crewPool.Find(delegate(SaucerWeight x) { return x != null && !x.gameObject.activeSelf; });
        if (w == null) return;
        w.fatigue = 100f;
        w.character = who;
        w.transform.SetParent(ship.passenger.transform, false);
        // spawned 0, 1 and 2 give 90, 210 and 330 degrees, three points 120 degrees apart at 5.2
        // m; the fourth returns to 90.
        float ang = (90f + 120f * spawned) * Mathf.Deg2Rad;
        Vector3 pos = new Vector3(Mathf.Cos(ang) * 5.2f, 0f, Mathf.Sin(ang) * 5.2f);
        if (crowd != null) pos = crowd.PopOut(pos); // новички выходят из толпы
        w.transform.localPosition = new Vector3(pos.x, w.size * 0.5f, pos.z);
        w.transform.localRotation = Quaternion.identity;
        w.seat = null;
        w.gameObject.SetActive(true);
        spawned++;
        lastSpawned = w;
        // Every spawn is counted as a recruit, scripted ones and Skip's fill-ins included.
        RunStats.recruited++;
    }

    private SaucerWeight Last { get { return lastSpawned; } }

    /// <summary>
    /// Adds the bay to unlocked, clears its dust, plays a sound and refreshes the wall hover.
    /// </summary>
    private void Unlock(RingSegment bay)
    {
        unlocked.Add(bay);
        covers[bay].SetDust(false, false);
        GameAudio.Play(GameAudio.Fx.Whoosh);
        RefreshWallCut();
    }

    // Наведение на стены гасится у закрытых рабочих отсеков (по слоям отрисовки)
    private void RefreshWallCut()
    {
        // Collects the render layers of all locked work bays, without bit 0.
        uint mask = 0u;
        foreach (var seg in Bays)
        {
            if (seg == null || !seg.isWorkBay || unlocked.Contains(seg)) continue;
            Renderer r = seg.GetComponent<Renderer>();
            if (r != null) mask |= r.renderingLayerMask & ~1u; // без общего нулевого бита
        }
        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        foreach (Renderer r in ship.saucer.disk.GetComponentsInChildren<Renderer>(true))
        {
            Material m = r.sharedMaterial;
            // Only renderers whose shared material has hover on are touched, and the value goes
            // into a per-renderer block; since the check reads the material and not the block, a
            // wall switched off earlier turns back on once its bay opens.
            if (m == null || !m.HasProperty("_HoverEnabled") || m.GetFloat("_HoverEnabled") < 0.5f) continue;
            r.GetPropertyBlock(mpb);
            // For example, a wall on layers 0b0110 next to a locked bay on 0b0100 shares the value
            // 4 and gets 0.
            mpb.SetFloat("_HoverEnabled", (r.renderingLayerMask & mask) != 0u ? 0f : 1f);
            r.SetPropertyBlock(mpb);
        }
    }

    // ---------------- затемнение и мигание ----------------

    private void Focus(RingSegment target, params SaucerWeight[] blink)
    {
        HashSet<RingSegment> show = new HashSet<RingSegment>();
        if (target != null) show.Add(target);
        foreach (var w in blink)
        {
            if (w == null) continue;
            // A figure's bay is taken from its direct parent; figures parented to anything else
            // add no bay.
            RingSegment bay = w.transform.parent != null ? w.transform.parent.GetComponent<RingSegment>() : null;
            if (bay != null) show.Add(bay);
        }
        foreach (var kv in covers)
        {
            kv.Value.SetDark(!show.Contains(kv.Key));
            kv.Value.SetGlow(kv.Key == target);
        }
        foreach (var c in outside) c.SetDark(true);
        ClearBlink();
        foreach (var w in blink)
        {
            if (w != null) blinking.Add(w);
        }
    }

    private void Unfocus()
    {
        foreach (var kv in covers)
        {
            kv.Value.SetDark(false);
            kv.Value.SetGlow(false);
        }
        foreach (var c in outside) c.SetDark(false);
        ClearBlink();
    }

    private void ClearBlink()
    {
        // Each figure's pulse is reset to 0 before the set is emptied, so no outline stays lit.
        foreach (var w in blinking) SetBlink(w, 0f);
        blinking.Clear();
    }

    private static readonly int BlinkId = Shader.PropertyToID("_OutlineBlink");
    public float blinkPeriod = 1.6f;
    /// <summary>
    /// Created on Update's first frame and reused by every SetBlink call.
    /// </summary>
    private MaterialPropertyBlock mpb;

    private void SetBlink(SaucerWeight w, float v)
    {
        if (w == null) return;
        SpriteRenderer sr = w.GetComponentInChildren<SpriteRenderer>();
        if (sr == null) return;
        // The renderer's current block is read first, so its other values survive and only the
        // blink value changes.
        sr.GetPropertyBlock(mpb);
        mpb.SetFloat(BlinkId, v);
        sr.SetPropertyBlock(mpb);
    }

    private List<SaucerWeight> CrewOutside(RingSegment bay)
    {
        List<SaucerWeight> list = new List<SaucerWeight>();
        foreach (var w in ActiveCrew())
        {
            // Compares only the direct parent, so crew nested deeper in the bay still count as
            // outside.
            if (w.transform.parent != bay.transform) list.Add(w);
        }
        return list;
    }

    private SaucerWeight FirstIn(RingSegment bay)
    {
        foreach (var w in bay.GetComponentsInChildren<SaucerWeight>())
        {
            // Returns the first child figure that is not being dragged, not an npc and active.
            if (!w.dragging && !w.npc && w.gameObject.activeInHierarchy) return w;
        }
        return null;
    }

    private string AnyName()
    {
        SaucerWeight w = Last;
        // Uses the most recent spawn's name, or a generic word when there is none.
        return (w != null && w.character != null) ? w.character.displayName : "кого-нибудь";
    }

    // ---------------- диалог и выбор ----------------

    private IEnumerator Say(string text, string speaker = null)
    {
        // The true flag shows this line as one that waits for a click.
        hud.Say(text, true, speaker);
        yield return null; // клик, продвинувший предыдущую реплику, не закрывает вслед эту
        // Ends on a HUD click or on the debug advance flag.
        yield return new WaitUntil(delegate() { return hud.Clicked || Advance(); });
        hud.HideDialog();
    }

    private IEnumerator ClickPassenger(string text)
    {
        waitingPassenger = true;
        Focus(ship.passenger);
        hud.Say(text, false);
        // реплика закрывается кликом по пассажирскому кольцу
        while (true)
        {
            // The frame-skip comes before the check, so the click that opened this step cannot
            // also close it.
            yield return null;
            if (Advance()) break;
            Mouse m = Mouse.current;
            // The click must be off the UI and land on the passenger ring as SegmentUnderMouse
            // finds it.
            if (m != null && m.leftButton.wasPressedThisFrame && !OverUI() && SegmentUnderMouse(m) == ship.passenger) break;
        }
        waitingPassenger = false;
        Unfocus();
        hud.HideDialog();
    }

    private IEnumerator Select()
    {
        while (selecting) yield return null;
        selecting = true;
        int picked = -1;
        // Dragging is locked while the window is open.
        WeightDragger.locked = true;
        Sprite[] cardShots = new Sprite[candidates.Length];
        for (int c = 0; c < cardShots.Length; c++) cardShots[c] = candidates[c] != null ? candidates[c].portrait : null;
        hud.select.Open(candidates, cardShots, delegate(int i) { picked = i; });
        yield return new WaitUntil(delegate() { return picked >= 0; });
        // One frame passes after the pick before dragging is unlocked and the chosen figure
        // spawned.
        yield return null;
        WeightDragger.locked = false;
        Spawn(candidates[picked]);
        selecting = false;
    }

    // ---------------- финал ----------------

    // Накопленный выбор экипажа тратится кликом по пассажирскому кольцу
    private IEnumerator SpendCrewChoice()
    {
        yield return null; // клик этого кадра не уходит в окно выбора
        // Gives up, keeping the choice, while any crew figure is being dragged.
        foreach (var w in crewPool)
            if (w != null && w.dragging) yield break;
        // Also gives up without spending if nothing is banked, a selection is open, or the pool
        // has no hidden figure.
        if (crewChoices <= 0 || selecting || !crewPool.Exists(delegate(SaucerWeight x) { return x != null && !x.gameObject.activeSelf; })) yield break;
        crewChoices--;
        yield return Select();
    }

    private void Finish()
    {
        finished = true;
        hud.ShowSkip(false);
        PlaceBases();
        // Обучение окончено: базы на карте, стрелка ведёт к первой
        finalQuest = true;
        baseIndex = 1;
        padNow = pad1;
        ship.baseArrow = true;
        pad1.blinking = true;
        // The tower route starts only once the tutorial has finished.
        if (towers != null) towers.running = true;
    }

    private bool finished, glidLanded, finalQuest;
    private int spawned;
    private SaucerWeight lastSpawned;
    private int questStage;
    private LandingPad pad1, pad2, padNow;
    public SolarStorm storm;
    public TowerRoute towers;
    /// <summary>
    /// Number of the base being flown to; 0 until Finish sets it to 1.
    /// </summary>
    [NonSerialized] public int baseIndex;
    private bool gameOver;
    private float darkToastAt;
    [Header("Route: bases")]
    [Tooltip("Base number that ends the game")]
    public int finalBase = 5;
    [Tooltip("Bases after the second: this far ahead along the field, m")]
    public Vector2 nextBaseRange = new Vector2(5000f, 15000f);

    private Vector2 base1;

    private void OnDroppedForPriest(SaucerWeight w)
    {
        // Subscribed for this object's whole life, it reacts only when a non-npc figure is dropped
        // while the priest is active, outside Stage2.
        if (w == null || w.npc || priest == null || !priest.gameObject.activeInHierarchy || stage2Running) return;
        // The dropped figure and the priest must both be parented to the prayer bay.
        if (w.transform.parent != ship.prayer.transform || priest.transform.parent != ship.prayer.transform) return;
        // вне диалога
        if (hud.DialogShown) return;
        if (priestLines == null || priestLines.Length == 0) return;
        // With 10 lines, the first ten drops use each index once in random order, and the eleventh
        // refills the bag.
        if (priestBag.Count == 0) for (int i = 0; i < priestLines.Length; i++) priestBag.Add(i);
        int idx = priestBag[UnityEngine.Random.Range(0, priestBag.Count)];
        priestBag.Remove(idx);
        if (priestTalk != null) StopCoroutine(priestTalk);
        priestTalk = StartCoroutine(PriestLine(priestLines[idx]));
    }

    private IEnumerator PriestLine(string text)
    {
        string who = priest.character != null ? priest.character.displayName : "Пачкута";
        hud.Say(text, false, who);
        float t = priestLineSeconds;
        // Counts down priestLineSeconds, but ends early if the dialog was closed some other way.
        while (t > 0f && hud.DialogShown) { t -= Time.deltaTime; yield return null; }
        if (!hud.DialogWaiting) hud.HideDialog(); // если уже ждёт клика, закрытие диалога оставляем человеку
        priestTalk = null;
    }

    [NonSerialized] public bool debugAdvance; // отладочный пропуск шага обучения

    private bool Advance()
    {
        // Returns true for one check only and then clears the flag, so one flag skips one wait.
        if (!debugAdvance) return false;
        debugAdvance = false;
        return true;
    }

    private void StartTerminator()
    {
        if (field != null) field.moving = true;
    }

    private bool scannerLive;
    private bool alertWanted;
    private List<HoloMapTable.Tower> savedTowers;
    private HoloMapTable.Tower tutorialTower;

    private void Update()
    {
        if (mpb == null) mpb = new MaterialPropertyBlock();
        // With the 1.6 s period the pulse is 0.5 at 0 s, 1 at 0.4 s, 0.5 at 0.8 s and 0 at 1.2 s.
        float glow = blinking.Count > 0 ? (0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f / blinkPeriod)) : 0f;
        foreach (var w in blinking) SetBlink(w, glow);
        if (scannerLive)
        {
            // Once the scanner is live, the alert follows whether the ship has a target it faces,
            // and the alarm sounds only on the switch to on.
            bool want = ship.hasTarget && ship.targetFacing;
            if (want != alertWanted)
            {
                alertWanted = want;
                alert.Set(want);
                if (want) GameAudio.Play(GameAudio.Fx.Alarm);
            }
        }
        // Толпа волнуется, пока есть кого набрать
        if (crowd != null) crowd.agitated = crowdForced || crewChoices > 0;

        Keyboard kb = Keyboard.current;
        Mouse ms = Mouse.current;
        if (kb != null)
        {
            bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
            if (kb.qKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame) keyQE++;
            if (kb.leftAltKey.wasPressedThisFrame || kb.rightAltKey.wasPressedThisFrame) keyAlt++;
            // keyTilt rises once per frame in which Alt is held and the wheel reports any vertical
            // scroll.
            if (alt && ms != null && ms.scroll.ReadValue().y != 0f) keyTilt++;
        }

        // Таймер выбора экипажа идёт по игровому времени
        if (crewTimerOn && !GameClock.Paused)
        {
            crewTimer += GameClock.Delta;
            // If one frame takes crewTimer from 29 to 61 with crewEvery 30, two choices are added
            // and 1 s carries over, still capped at crewChoicesMax.
            while (crewTimer >= crewEvery)
            {
                crewTimer -= crewEvery;
                crewChoices = Mathf.Min(crewChoicesMax, crewChoices + 1);
            }
        }

        // Клик по пассажирскому кольцу: после обучения появляется священник, иначе тратится выбор экипажа
        Mouse cm = Mouse.current;
        // The priest click needs priestPending and the spend click needs it cleared, so a single
        // click never does both.
        if (cm != null && cm.leftButton.wasPressedThisFrame
            && !waitingPassenger && !selecting && !stage2Running && !hud.DialogWaiting && hud.dismissFrame != Time.frameCount
            && !OverUI() && !WeightDragger.locked && !hud.DialogShown && SegmentUnderMouse(cm) == ship.passenger && priestPending)
        {
            StartCoroutine(Stage2());
        }
        // Starting SpendCrewChoice does not spend anything yet; it checks again a frame later and
        // may give up.
        if (cm != null && cm.leftButton.wasPressedThisFrame && crewChoices > 0 && !priestPending && !stage2Running && !waitingPassenger && !selecting && !hud.DialogWaiting && hud.dismissFrame != Time.frameCount
            && !OverUI() && !WeightDragger.locked && SegmentUnderMouse(cm) == ship.passenger)
        {
            StartCoroutine(SpendCrewChoice());
        }
        // Молельня ещё закрыта: подсказка
        if (cm != null && cm.leftButton.wasPressedThisFrame && !OverUI() && !WeightDragger.locked && !hud.DialogWaiting && hud.dismissFrame != Time.frameCount
            && SegmentUnderMouse(cm) == ship.prayer && !unlocked.Contains(ship.prayer))
        {
            hud.Toast("Не хватает членов экипажа", 2.5f);
        }

        if (finalQuest && baseIndex > 0 && !gameOver)
        {
            MoonMapData map = ship.saucer.map;
            Vector3 fp = ship.saucer.transform.position;
            // Only the distance along the field's course counts, so a sideways offset never delays
            // arrival; along 4200 against a base at 6000 gives a gap of 1800, shown as 1800 м.
            float gap = Mathf.Abs(map.Along(fp.x, fp.z) - map.Along(ship.baseWorld.x, ship.baseWorld.y));
            if (gap <= ship.baseArriveRadius)
            {
                ArriveBase();
            }
            else
            {
                hud.SetQuest(hud.questBase, (baseIndex >= finalBase ? "Долететь до финальной базы\n" : "Долететь до базы " + baseIndex.ToString() + "\n") + Mathf.RoundToInt(gap).ToString() + " м");
            }
        }
    }

    private bool OverUI()
    {
        return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
    }

    private RingSegment SegmentUnderMouse(Mouse m)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        RaycastHit[] hits = Physics.RaycastAll(cam.ScreenPointToRay(m.position.ReadValue()), 1000f);
        // RaycastAll gives hits in no set order, so they are sorted nearest first.
        Array.Sort(hits, delegate(RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });
        foreach (var h in hits)
        {
            if (h.collider.GetComponentInParent<SaucerWall>() != null) continue; // стены пропускаются
            if (h.collider.GetComponentInParent<SaucerWeight>() != null) continue; // люди тоже
            RingSegment seg = h.collider.GetComponentInParent<RingSegment>();
            // поднимаемся до отсека, который принимает людей
            while (seg != null && !seg.acceptsWeights)
            {
                // Climbs parent by parent to the nearest segment that accepts figures, or to null.
                seg = seg.transform.parent != null ? seg.transform.parent.GetComponentInParent<RingSegment>() : null;
            }
            // Only the nearest hit that is neither wall nor figure decides; if it lies in no
            // accepting segment, the result is null and farther hits are not tried.
            return seg;
        }
        return null;
    }

    private void BuildCovers()
    {
        foreach (RingSegment seg in Bays)
        {
            GameObject go = new GameObject("Cover", typeof(MeshFilter), typeof(MeshRenderer), typeof(BayCover));
            go.transform.SetParent(seg.transform, false);
            BayCover cover = go.GetComponent<BayCover>();
            // The passenger cover starts at radius 0, so it also covers the disk centre.
            cover.innerRadius = seg == ship.passenger ? 0f : seg.innerRadius;
            cover.top = seg.outerRadius > 25f ? 7.7f : 6.5f; // большие отсеки выше - под свод, маленькие под кровлю
            if (seg != ship.passenger)
            {
                // Only the work bays get dust puffs; the passenger ring has none.
                cover.puffSprites = dustPuffs;
                cover.puffMaterial = puffMaterial;
            }
            cover.outerRadius = seg.outerRadius;
            cover.startAngle = seg.startAngle;
            cover.endAngle = seg.endAngle;
            cover.Build(coverMaterial);
            covers[seg] = cover;
        }
        // Обод и всё снаружи диска
        Transform disk = ship.saucer.disk;
        GameObject edge = new GameObject("Cover_Edge", typeof(MeshFilter), typeof(MeshRenderer), typeof(BayCover));
        edge.transform.SetParent(disk, false);
        BayCover ce = edge.GetComponent<BayCover>();
        // A full ring from 29.9 to 35.3 m on the disk covers the rim.
        ce.innerRadius = 29.9f;
        ce.outerRadius = 35.3f;
        ce.startAngle = 0f;
        ce.endAngle = 360f;
        ce.Build(coverMaterial);
        outside.Add(ce);
        GameObject go2 = new GameObject("Cover_Outside", typeof(MeshFilter), typeof(MeshRenderer), typeof(BayCover));
        // This cover hangs on the saucer rather than the disk; it reaches from the rim out to 1500
        // m, from 30 m below up to 6.5 m above the disk's local height.
        go2.transform.SetParent(ship.saucer.transform, false);
        BayCover co = go2.GetComponent<BayCover>();
        co.innerRadius = 35.3f;
        co.outerRadius = 1500f;
        co.startAngle = 0f;
        co.endAngle = 360f;
        co.bottom = -30f;
        co.top = disk.localPosition.y + 6.5f;
        co.Build(coverMaterial);
        outside.Add(co);
    }
}
