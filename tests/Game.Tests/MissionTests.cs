/*
 * Plays whole game runs through TestGame's text commands (wait, click, press, move, release, key,
 * wheel) and checks scene state: the drone mission's state sequence, tower spawning, storm waves
 * and ring turns, the prayer room, crew activities and stations, the comms chairs and the
 * passenger crowd. The helpers build a seeded run, step frames at thirty per second until a
 * condition holds, and pick up moving figures by aiming where they will be after the next step.
 * Each test creates its own TestGame with `using` and changes scene values directly before or
 * between commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// J15 to J18: the drone, the solar storm, the priest and the prayer room, the crew at work, driven
// through the start's commands.
public class MissionTests
{
    /// <summary>
    /// Turns a radius and an angle in degrees into a point on the XZ plane, measured from +X toward
    /// +Z. For example, Polar(24.6, 120) gives about (-12.3, 0, 21.3). Callers use the result as a
    /// disk-local or room-local position.
    /// </summary>
    static Vector3 Polar(float r, float deg) => new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad) * r, 0f, Mathf.Sin(deg * Mathf.Deg2Rad) * r);

    /// <summary>
    /// The Vector3 from WorldToScreenPoint is narrowed to a Vector2, which drops its depth, so
    /// points behind the camera are not filtered out.
    /// </summary>
    static Vector2 OnScreen(TestGame g, Vector3 world) => g.Scene.cam.WorldToScreenPoint(world);

    // A plain run (no intro, no tutorial) with a fixed seed, started from the title menu; `set`
    // sets the scene's values first, as in the editor.
    static TestGame PlainRun(Action<Scene> set = null)
    {
        var g = new TestGame("set_intro=0", "set_tutorial=0");
        // Seeding before the scene callback and the menu click makes random choices repeat from
        // run to run.
        UnityEngine.Random.InitState(7);
        // The callback runs before any command, so the values it sets are already in place when
        // the run starts.
        set?.Invoke(g.Scene);
        g.Do("wait 1\nclick 960 635\nwait 1");
        return g;
    }

    /// <summary>
    /// Steps the driver seconds*30 frames, so it assumes thirty frames per second (1.5 seconds
    /// gives 45 frames). `until` is checked before each frame, so a condition that is already true
    /// runs no frames. Because of the short-circuit, `until` is not called again after the last
    /// frame.
    /// </summary>
    static void Frames(TestGame g, float seconds, Func<bool> until = null)
    {
        for (int i = 0; i < seconds * 30f && (until == null || !until()); i++) g.Driver.Frame();
    }

    // Presses the mouse on a moving figure as a player leads it: the ferry moves on in the frame
    // that reads the press before the camera catches up, so the aim leads by the figure's own
    // motion, and by its drift over the screen while the camera turns.
    static void Press(TestGame g, SaucerWeight w)
    {
        // The aim uses the collider's centre rather than the pivot, so the press lands on the
        // pickable box.
        var box = w.GetComponent<BoxCollider>();
        // Scales the screen drift added to each try. There are up to eight tries, cycling through
        // no lead, one, two and half of the last step's screen motion.
        float[] drift = { 0f, 1f, 2f, 0.5f, 0f, 1f, 2f, 0.5f };
        for (int i = 0; i < drift.Length && !w.dragging; i++)
        {
            Vector3 w0 = w.transform.TransformPoint(box.center); Vector2 s0 = OnScreen(g, w0);
            g.Do("wait 0");
            Vector3 w1 = w.transform.TransformPoint(box.center); Vector2 s1 = OnScreen(g, w1);
            // w1 + (w1 - w0) extrapolates the figure one more step in the world. The screen delta
            // times the drift factor then covers the camera turning. If the figure moved 4 px
            // right on screen and the factor is 2, the aim is a further 8 px right.
            Vector2 aim = OnScreen(g, w1 + (w1 - w0)) + (s1 - s0) * drift[i];
            g.Do($"press {aim.x:0} {aim.y:0}");
            // A missed press is released so that the next try starts with the button up.
            if (!w.dragging) g.Do("release");
        }
        if (!w.dragging)
        {
            // Runs only after every try has failed. It casts from the pivot, not the box centre,
            // and orders the hits nearest first so the message shows what covered the figure.
            var hits = Physics.RaycastAll(g.Scene.cam.ScreenPointToRay(OnScreen(g, w.transform.position)), 1000f).OrderBy(h => h.distance);
            Assert.Fail(w.name + " could not be picked up; under it: " + string.Join(", ", hits.Select(h => h.collider.name)));
        }
    }

    // Carries a figure with the mouse and lets it go over a disk-local point.
    static void Drag(TestGame g, SaucerWeight w, Vector3 diskLocal)
    {
        Press(g, w);
        // The target is turned into screen space again before each of the three moves, because the
        // disk and camera can move while the figure is carried.
        for (int i = 0; i < 3; i++)
        {
            Vector2 s = OnScreen(g, g.Scene.saucer.disk.TransformPoint(diskLocal));
            g.Do($"move {s.x:0} {s.y:0}");
        }
        // The one-frame wait lets the drop be processed before the caller inspects parents or
        // activities.
        g.Do("release\nwait 0");
    }

    static void ClickRing(TestGame g)
    {
        // Clicks 3 units from the passenger bay's centre at 270 degrees, in that bay's local
        // space, so the click follows the bay as it tilts.
        Vector2 s = OnScreen(g, g.Scene.ship.passenger.transform.TransformPoint(Polar(3f, 270f)));
        g.Do($"click {s.x:0} {s.y:0}\nwait 0.5");
    }

    // Goes on from a robot line (a click on empty ground).
    static void Next(TestGame g) => g.Do("click 1500 400\nwait 0.3");

    /// <summary>
    /// Walks the drone through a full round. A kick launches it, it circles while engineering is
    /// empty, and it lands only once someone is back. The test then checks the recorded state
    /// sequence, the tower verification and the engineering activity weights.
    /// </summary>
    [Fact]
    public void DroneKickedFromEngineeringCirclesUntilSomeoneIsThereThenLandsAndVerifiesTheTower()
    {
        using var g = PlainRun();
        var s = g.Scene; var glider = s.glider; var drone = s.drone;
        glider.outDistance = 60f; glider.awaySeconds = 1f;          // a short round
        var engArea = s.ship.engineering.GetComponent<BayCrewArea>();
        Vector3 at = s.saucer.transform.position;
        // The nearest unverified tower to the ferry in XZ, which the round is expected to verify.
        // First() throws if every tower is already verified.
        var aimed = s.holo.towers.Where(t => !t.verified).OrderBy(t => Vector2.Distance(t.worldXZ, new Vector2(at.x, at.z))).First();
        Assert.Equal(0.05f, drone.squashLeft.localScale.y, 2);   // wheels flat at home
        // The same button toggles the drone, and two seconds is enough for a full inflate or
        // deflate.
        g.Do("click 162 114\nwait 2");                            // the drone's button inflates the spheres
        Assert.Equal(1f, drone.Inflation);
        Assert.Contains("\"Дрон: посадка\" [button]", g.Screen());
        g.Do("click 162 114\nwait 2");                            // and deflates them
        Assert.Equal(0f, drone.Inflation);
        Assert.Contains("\"Дрон: запуск\" [button]", g.Screen());

        var kicker = s.crew[0];
        // Radius 24.6 at 120 degrees is the engineering drop point used throughout. The later
        // parent checks show figures dropped there end up under engineering.
        Drag(g, kicker, Polar(24.6f, 120f));
        Frames(g, 0.2f);
        Assert.Equal("Пнуть дрон", kicker.GetComponent<CrewBrain>().CurrentActivity);
        var seen = new List<GliderMission.State>();
        // Records a state only when it differs from the last one recorded, so the list holds
        // transitions rather than per-frame samples. It returns false, so only the other half of
        // each stop condition ends a wait.
        bool Watch() { if (seen.Count == 0 || seen[seen.Count - 1] != glider.state) seen.Add(glider.state); return false; }
        // Watch is written first in the condition so that it still runs on the frame where the
        // other check succeeds.
        Frames(g, 25f, () => Watch() || glider.state == GliderMission.State.Leaving);
        Assert.Equal(1f, drone.Inflation);                       // the spheres are full
        Assert.Equal(1f, drone.squashLeft.localScale.y, 2);
        // While the drone is out, every engineering activity named in droneActivities has weight
        // zero, so crew cannot choose drone jobs.
        Assert.All(engArea.activities.Where(a => glider.droneActivities.Contains(a.name)), a => Assert.Equal(0f, a.weight));

        Drag(g, kicker, Polar(5f, 90f));                          // nobody left in engineering
        // Waits until circling starts, then two more seconds to show that circling continues while
        // no one is in engineering.
        Frames(g, 20f, () => Watch() || glider.IsCircling);
        Frames(g, 2f, Watch);
        Assert.True(glider.IsCircling);
        Assert.Empty(s.ship.engineering.GetComponentsInChildren<SaucerWeight>());

        Drag(g, s.crew[1], Polar(24.6f, 120f));                   // someone finds her
        Frames(g, 30f, () => Watch() || glider.IsHome);
        // Circling appears once only because Watch drops repeats. Every listed state must occur in
        // exactly this order, with none skipped or added.
        Assert.Equal(new[] { GliderMission.State.Home, GliderMission.State.Inflating, GliderMission.State.Sinking, GliderMission.State.Leaving,
            GliderMission.State.Away, GliderMission.State.Returning, GliderMission.State.Circling, GliderMission.State.ToHatch,
            GliderMission.State.Rising, GliderMission.State.Deflating, GliderMission.State.Home }, seen);
        Assert.True(aimed.verified);
        Assert.Equal(1, s.holo.towers.Count(t => t.verified));
        Assert.True(s.comms.signal);
        Assert.Equal(1, RunStats.towers);
        Assert.Contains("\"Вышка проверена\"", g.Screen());
        Assert.Same(s.ship.engineering.transform, drone.transform.parent);
        // Only the kick activity's weight is checked after landing, and it must be back to 0.5.
        Assert.Equal(0.5f, engArea.activities.Find(a => a.name == "Пнуть дрон").weight);   // her jobs are back
    }

    [Fact]
    public void NoFlightWithoutAnUncheckedTowerInReachAndNewTowersComeAheadAtMostThreeUnchecked()
    {
        // The spawn interval is set before the run starts, so new towers appear every 2 to 2.5
        // seconds during the wait below.
        using var g = PlainRun(sc => sc.towers.interval = new Vector2(2f, 2.5f));
        var s = g.Scene;
        // With every tower verified, no unchecked tower is in reach, so the kick below must not
        // launch the drone.
        foreach (var t in s.holo.towers) t.verified = true;
        Drag(g, s.crew[0], Polar(24.6f, 120f));
        Frames(g, 3f);
        Assert.True(s.glider.IsHome);

        var map = s.map;
        // Counts the towers already present, so the check below covers only towers created during
        // the wait.
        int seen = s.holo.towers.Count;
        Frames(g, 10f, () =>
        {
            for (; seen < s.holo.towers.Count; seen++)              // each new tower as it appears
            {
                Vector2 t = s.holo.towers[seen].worldXZ; Vector3 p = s.saucer.transform.position;
                Assert.False(s.holo.towers[seen].verified);
                // The difference in Along positions, multiplied by AheadSign, is positive when the
                // tower lies ahead of the ferry. It must be between 1000 and 3500.
                Assert.InRange((map.Along(t.x, t.y) - map.Along(p.x, p.z)) * s.field.AheadSign(), 1000f, 3500f);   // ahead
            }
            // The cap must hold on every frame, not just at the end.
            Assert.InRange(s.holo.towers.Count(t => !t.verified), 0, 3);
            return false;
        });
        // Ten seconds at 2 to 2.5 seconds per tower allows at least four spawns, so the count
        // reaches the cap of exactly 3.
        Assert.Equal(3, s.holo.towers.Count(t => !t.verified));
    }

    [Fact]
    public void StormsComeAfterBaseTwoSpinTheRingsTireTheCrewWithEveryWaveAndEndOnAQuarterTurn()
    {
        using var g = PlainRun();
        var s = g.Scene; var storm = s.storm;
        storm.firstDelay = 0.5f;                                   // its own waves: at 3, 9 and 15 s, 140 m/s
        var crew = s.crew.Where(w => w.gameObject.activeInHierarchy).ToList();
        // The check on active figures only: three crew, all parented to the passenger bay, so
        // storm waves are the only fatigue source.
        Assert.Equal(3, crew.Count);
        Assert.All(crew, w => Assert.Same(s.ship.passenger.transform, w.transform.parent));   // no other fatigue there
        var rings = storm.rings.Select(r => r.transform).ToArray();
        float[] yaw0 = rings.Select(r => r.localEulerAngles.y).ToArray();
        // The ferry is moved onto ship.baseWorld once per loop. The storm must stay inactive
        // before each move and become active after the second.
        for (int n = 1; n <= 2; n++)                               // the ferry set down at bases one and two
        {
            Assert.False(storm.active);
            Vector3 p = s.saucer.transform.position;
            s.saucer.transform.position = new Vector3(s.ship.baseWorld.x, p.y, s.ship.baseWorld.y);
            g.Do("wait 0.2");
        }
        Assert.True(storm.active);
        Frames(g, 1.5f);
        // With firstDelay at 0.5, 1.5 seconds into the storm it is raging.
        Assert.True(storm.Raging);
        string screen = g.Screen();
        Assert.Contains("\"Солнечный шторм!\"", screen);
        Assert.Contains("\"Солнечный шторм: каждая волна снимает 10 сил всему экипажу, отсеки крутятся\"", screen);
        float[] yaw1 = rings.Select(r => r.localEulerAngles.y).ToArray();
        Frames(g, 0.5f);
        // DeltaAngle gives the signed shortest difference, so the direction of turn reads
        // correctly even when the yaw wraps past 0 or 360.
        Assert.True(Mathf.DeltaAngle(yaw1[0], rings[0].localEulerAngles.y) > 5f);   // the rings turn opposite ways
        Assert.True(Mathf.DeltaAngle(yaw1[1], rings[1].localEulerAngles.y) < -5f);

        // Stops on the frame the first wave is counted, before a second wave can land.
        Frames(g, 12f, () => RunStats.waves == 1);
        Assert.Contains("\"Волна шторма: экипаж устал\"", g.Screen());
        // Fatigue starts at 100 and drops by exactly one waveFatigue per wave. It is compared to
        // three decimals.
        Assert.All(crew, w => Assert.Equal(100f - storm.waveFatigue, w.fatigue, 3));
        Frames(g, 30f, () => !storm.Raging);
        // After Raging ends, the rings are given two more seconds to settle before their yaw is
        // measured.
        Frames(g, 2f);                                             // the rings finish their turn
        Assert.False(storm.Raging);
        Assert.Equal(1, RunStats.storms);
        Assert.Equal(3, RunStats.waves);
        Assert.All(crew, w => Assert.Equal(100f - 3 * storm.waveFatigue, w.fatigue, 3));
        Assert.Equal(100f, s.priest.fatigue);                       // not crew
        // The one crew member whose own object is inactive must keep full fatigue, so waves skip
        // figures that are not in play.
        Assert.Equal(100f, s.crew.First(w => !w.gameObject.activeSelf).fatigue);
        for (int i = 0; i < rings.Length; i++)
            Assert.Equal(0f, Mathf.Repeat(rings[i].localEulerAngles.y - yaw0[i] + 0.01f, 90f), 1);
        Assert.DoesNotContain("Солнечный шторм:", g.Screen());
    }

    // J17, with J22's splash and info panel as stage two shows them.
    [Fact]
    public void AfterTheTutorialARingClickShowsTheSplashBringsThePriestToPrayAndTheFatigueInfoHoldsTheGame()
    {
        // The tutorial stays on here, unlike in PlainRun, because the test plays through it.
        using var g = new TestGame("set_intro=0");
        UnityEngine.Random.InitState(7);
        var s = g.Scene; var ship = s.ship; var priest = s.priest;
        // sitChance 1 makes the priest always sit. The short sit and pause ranges let a walk, sit
        // and stand cycle fit into the 25 second wait below.
        s.prayer.sitChance = 1f; s.prayer.sitTime = new Vector2(1f, 1.5f); s.prayer.pause = new Vector2(0.2f, 0.4f);
        // This command script follows the tutorial's steps in order, and each Next answers one
        // robot line. Changing the tutorial's steps or lines shifts every click after that point.
        g.Do("wait 1\nclick 960 635\nwait 0.5");
        Next(g);
        ClickRing(g);
        g.Do("click 480 540\nwait 0.5");                           // the first recruit
        SaucerWeight first = s.crew[0], second = s.crew[1];
        Drag(g, first, Polar(24.6f, 45f));
        Next(g); Next(g);
        Drag(g, first, Polar(24.6f, 135f));
        g.Do("wait 1");
        Next(g);
        ClickRing(g);
        g.Do("click 480 540\nwait 0.5");                           // the second
        Next(g);
        Drag(g, second, Polar(24.6f, 315f));
        g.Do("wait 4");                                            // oxygen fills, comms opens
        Drag(g, first, Polar(14f, 135f));
        g.Do("wait 0.5");
        Next(g);
        Drag(g, first, Polar(24.6f, 135f));                        // the kick launches the drone
        Frames(g, 20f, () => s.glider.state == GliderMission.State.Leaving);
        g.Do("wait 0.5");
        Next(g); Next(g);
        Assert.Contains("\"Облети корабль: Q и E\\nСмотри на корабль с разных сторон\"", g.Screen());
        // Exercises the orbit keys, alt toggling, and alt held with the wheel, each followed by
        // enough wait for the tutorial to advance.
        g.Do("key q\nkey e\nkey q\nwait 1.2\nkey alt\nkey alt\nwait 1.2\nhold alt\nwheel 1\nwheel 1\nwheel 1\nup alt\nwait 1.2");
        Assert.True(s.tutorial.RunFinished);
        // The priest stays inactive until the first ring click after the tutorial.
        Assert.False(priest.gameObject.activeSelf);

        ClickRing(g);                                              // stage two: the splash holds the game, its layers move
        Assert.True(s.hud.SplashOpen && GameClock.Paused);
        var layers = UnityEngine.Object.FindFirstObjectByType<AnimatedSplash>().GetComponentsInChildren<UnityEngine.UI.Image>();
        var globe = layers.Single(i => i.sprite.name == "priestSplash_globe").rectTransform;
        var figure = layers.Single(i => i.sprite.name == "priestSplash_priest").rectTransform;
        // The bottom-centre pivot makes a y scale grow the figure upward from its feet.
        Assert.Equal(new Vector2(0.5f, 0f), figure.pivot);
        float turn = globe.localEulerAngles.z;
        float[] breath = new float[8];
        // Takes eight samples 0.4 seconds apart, 3.2 seconds in all, while the splash is open.
        for (int i = 0; i < breath.Length; i++) { g.Do("wait 0.4"); breath[i] = figure.localScale.y; }
        Assert.NotEqual(turn, globe.localEulerAngles.z, 1);         // the globe spins
        // The scale must vary and never dip below 1, so breathing only swells the figure.
        Assert.True(breath.Max() - breath.Min() > 0.001f && breath.Min() >= 1f);   // the priest breathes
        Assert.Contains("sprite Priest at ", g.Screen());
        Assert.Same(ship.passenger.transform, priest.transform.parent);
        Next(g);                                                   // the splash closes
        Assert.False(s.hud.SplashOpen);
        Assert.Contains("Моё уважение, коммандор. Ваш первый рейс?", g.Screen());
        Next(g);
        Assert.Contains("Не поможете дойти до нашего уголка?", g.Screen());
        Assert.False(ship.fatigueActive);
        Drag(g, priest, Polar(24.6f, 225f));
        g.Do("wait 0.3");
        Assert.Same(ship.prayer.transform, priest.transform.parent);
        // The priest cannot be carried once he is placed in the prayer room.
        Assert.False(priest.carryable);
        Assert.Contains("Что-то слаб я становлюсь.", g.Screen());
        Next(g); Next(g); Next(g);
        Assert.Contains("\"Усталость\\n\\nВ рабочих отсеках люди устают", g.Screen());
        // The info panel pauses GameClock until a click closes it.
        Assert.True(GameClock.Paused);
        Next(g);                                                   // a click closes the info panel
        Assert.DoesNotContain("\"Усталость\\n", g.Screen());
        Assert.False(GameClock.Paused);
        Assert.True(ship.fatigueActive);
        Assert.True(s.field.moving);                               // the light band moves off

        // In the prayer room he walks the aisle, sits on a bench and stands up again.
        var sr = priest.GetComponentInChildren<SpriteRenderer>();
        bool walked = false, sat = false, stood = false;
        Frames(g, 25f, () =>
        {
            // A walk only counts while the priest is moving on his own, so the drag earlier does
            // not count.
            if (priest.autoMoving && sr.sprite.name.StartsWith("prayer_walk")) walked = true;
            if (priest.seat != null) { sat = true; Assert.Contains(priest.seat, s.prayer.seats); Assert.Matches("prayer_(sad|dream)_", sr.sprite.name); }
            else if (sat) stood = true;
            return stood;
        });
        Assert.True(walked && sat && stood);
        Assert.StartsWith("prayer_stretch_", sr.sprite.name);

        // A robot line under the info panel: the click that closes the panel leaves the line waiting.
        s.hud.Say("Line", true);
        s.hud.ShowInfo("Info");
        Next(g);
        // One click closes the info panel but leaves the line beneath it waiting, and a second
        // click is needed to answer that line.
        Assert.True(!s.hud.InfoOpen && s.hud.DialogWaiting);
        Next(g);
        Assert.False(s.hud.DialogWaiting);
    }

    [Fact]
    public void PrayerRoomNeverSeatsTwoFiguresOnOneBench()
    {
        using var g = PlainRun();
        var s = g.Scene; var pr = s.prayer;
        // Keeps the first two seats only, so four figures must compete for two benches.
        pr.seats.RemoveRange(2, pr.seats.Count - 2);               // two benches for four
        pr.sitChance = 1f; pr.sitTime = new Vector2(0.5f, 1f); pr.pause = new Vector2(0.2f, 0.4f);
        // ToList takes a snapshot first, because each drag moves a figure out of the collection
        // being filtered.
        foreach (var w in s.crew.Where(w => w.gameObject.activeInHierarchy).ToList()) Drag(g, w, Polar(24.6f, 225f));
        var figures = pr.GetComponentsInChildren<SaucerWeight>();
        Assert.Equal(4, figures.Length);
        var used = new HashSet<Transform>();
        Frames(g, 20f, () =>
        {
            var seated = figures.Where(f => f.seat != null).Select(f => f.seat).ToList();
            // Any two figures sharing a seat would make Distinct shorter than the list, which
            // fails on that frame.
            Assert.Equal(seated.Count, seated.Distinct().Count());
            used.UnionWith(seated);
            return false;
        });
        // Over the whole wait, both benches must get used.
        Assert.Equal(2, used.Count);
    }

    [Fact]
    public void CrewWalkRoundTheDroneHoldTheirPoseAndSwapTheStationTheyUseUntilTheActivityIsDropped()
    {
        using var g = PlainRun();
        var s = g.Scene;
        var mech = s.crew[0]; var gardener = s.crew[1];
        var mechBrain = mech.GetComponent<CrewBrain>(); var gardenBrain = gardener.GetComponent<CrewBrain>();
        // Radius 28.6 at 135 degrees places the mechanic behind the drone, so his walk to the
        // cleaning spot must go round it.
        Drag(g, mech, Polar(28.6f, 135f));                         // behind the drone
        Drag(g, gardener, Polar(25f, 290f));
        Frames(g, 3f, () => mechBrain.CurrentActivity != null);    // they take up work on their own
        Assert.Contains(mechBrain.CurrentActivity, s.ship.engineering.GetComponent<BayCrewArea>().activities.Select(a => a.name));

        // Force returns true when the activity is taken up.
        Assert.True(mechBrain.Force("Пылесосить дрон"));
        Assert.True(gardenBrain.Force("Урожай"));
        var rb = s.ship.engineering.GetComponent<RoomBounds>();
        var mechSr = mech.GetComponentInChildren<SpriteRenderer>();
        var bed = s.ship.plants.GetComponentInChildren<StationSwap>();
        var bedSpot = s.ship.plants.GetComponent<BayCrewArea>().spots[0];
        // Forcing the harvest claims the bed's first spot for the gardener.
        Assert.Same(gardenBrain, bedSpot.user);
        bool walked = false;
        Frames(g, 15f, () =>
        {
            Vector3 p = mech.transform.localPosition;
            // The mechanic's local XZ must stay outside every circle in engineering's RoomBounds
            // on every frame.
            foreach (var c in rb.circles)                          // never through the drone's wheels or box
                Assert.True(Vector2.Distance(new Vector2(p.x, p.z), c.center) >= c.radius, mech.name + " walked into " + c.name);
            if (mechSr.sprite.name.StartsWith("engineering_walk")) walked = true;
            return mechSr.sprite.name.StartsWith("engineering_clean_drone");
        });
        Assert.True(walked);
        Assert.StartsWith("engineering_clean_drone_", mechSr.sprite.name);
        // The cleaning pose is held at radius 21.5 on the 135 degree line, within 0.1 on each
        // axis.
        Assert.Equal(Polar(21.5f, 135f).x, mech.transform.localPosition.x, 1);
        Assert.Equal(Polar(21.5f, 135f).z, mech.transform.localPosition.z, 1);

        Frames(g, 6f, () => !bed.full);                            // harvest empties the bed
        Assert.StartsWith("plants_harvest_", gardener.GetComponentInChildren<SpriteRenderer>().sprite.name);
        var block = new MaterialPropertyBlock();
        bed.GetComponent<Renderer>().GetPropertyBlock(block);
        // The empty bed is shown by swapping _BaseMap in the renderer's property block, not by
        // changing its material.
        Assert.Same(bed.emptyTexture, block.GetTexture("_BaseMap"));
        Frames(g, 10f, () => gardenBrain.CurrentActivity == null);
        Assert.False(bed.full);                                    // a finished harvest leaves it empty
        Assert.True(gardenBrain.Force("Посадка"));
        Frames(g, 8f, () => bed.full);                             // planting fills it again
        Assert.True(bed.full);

        Assert.True(gardenBrain.Force("Урожай"));
        Frames(g, 8f, () => !bed.full);
        // Taking the gardener away mid-harvest cancels the activity. The bed goes back to full
        // with its full texture, and its spot is freed.
        Drag(g, gardener, Polar(5f, 270f));                        // taken away mid-harvest
        Assert.Null(gardenBrain.CurrentActivity);
        Assert.True(bed.full);
        Assert.Null(bedSpot.user);
        bed.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Same(bed.fullTexture, block.GetTexture("_BaseMap"));
    }

    [Fact]
    public void PickActivitySkipsAnActivityWhoseStationIsTakenAndFollowsTheWeights()
    {
        using var g = PlainRun();
        var area = g.Scene.ship.plants.GetComponent<BayCrewArea>();
        var brain = g.Scene.crew[0].GetComponent<CrewBrain>();
        // The only station in the plants area is now held by another brain, so for 50 picks the
        // activity without a station must be chosen.
        area.spots[0].user = g.Scene.crew[1].GetComponent<CrewBrain>();
        for (int i = 0; i < 50; i++) Assert.Equal("Обход", area.PickActivity(brain).name);
        area.spots[0].user = null;
        // With every other weight at zero, 50 picks must all return the one weighted activity.
        foreach (var a in area.activities) a.weight = a.name == "Урожай" ? 1f : 0f;
        for (int i = 0; i < 50; i++) Assert.Equal("Урожай", area.PickActivity(brain).name);
    }

    [Fact]
    public void CommsChairsRollWithTheTiltInsideTheRoomAndASeatedFigureShowsOnItsChair()
    {
        using var g = PlainRun();
        var s = g.Scene; var room = s.comms;
        var sitter = s.crew[0];
        // Radius 14 at 135 degrees drops the figure into comms and onto a chair, so its seat is
        // set.
        Drag(g, sitter, Polar(14f, 135f));
        Assert.Same(s.ship.comms.transform, sitter.transform.parent);
        var chair = sitter.seat.GetComponent<CommsChair>();
        Drag(g, s.crew[1], Polar(24.6f, 315f));                    // crew off centre: the ferry sets off and the disk leans
        Vector3[] start = room.chairs.Select(c => c.localPosition).ToArray();
        Frames(g, 5f, () =>
        {
            var ps = room.chairs.Select(c => new Vector2(c.localPosition.x, c.localPosition.z)).ToArray();
            foreach (var p in ps)
            {
                // A chair's centre must stay at least one chairRadius from each wall, with 0.01 of
                // slack.
                Assert.InRange(p.magnitude, room.wallInner + room.chairRadius - 0.01f, room.wallOuter - room.chairRadius + 0.01f);
                float a = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
                // Atan2 gives degrees in the range -180 to 180. A chair may not be both within the
                // table's radial band and within its angular span.
                Assert.False(p.magnitude > room.tableInner && p.magnitude < room.tableOuter && a > room.tableStart && a < room.tableEnd, "a chair in the table");
            }
            for (int i = 0; i < ps.Length; i++)
                for (int j = i + 1; j < ps.Length; j++) Assert.True(Vector2.Distance(ps[i], ps[j]) >= 2f * room.chairRadius - 0.05f);
            return false;
        });
        // At least one chair must move more than 0.1, so the lean actually rolls them.
        Assert.Contains(room.chairs, c => (c.localPosition - start[room.chairs.IndexOf(c)]).magnitude > 0.1f);
        Assert.True((s.saucer.disk.up - Vector3.up).magnitude > 1e-3f);

        // The chair's world position is converted into the sitter's parent space, so the figure
        // must sit on the chair's current position as it rolls.
        Vector3 seat = sitter.transform.parent.InverseTransformPoint(chair.transform.position);
        Assert.Equal(seat.x, sitter.transform.localPosition.x, 2);
        Assert.Equal(seat.z, sitter.transform.localPosition.z, 2);
        // The chair hides its own sprite while someone sits on it, because the seated picture
        // already includes a chair.
        Assert.False(chair.GetComponent<SpriteRenderer>().enabled);      // the seated picture has the chair
        var views = sitter.character.seatedPassive;                      // no tower verified: no signal
        Assert.Contains(sitter.GetComponentInChildren<SpriteRenderer>().sprite, new[] { views.front, views.threeQuarter, views.back });
        Assert.DoesNotContain("sprite " + chair.name + " ", g.Screen());
        Assert.Contains("sprite " + sitter.name + " ", g.Screen());
    }

    [Fact]
    public void PassengerCrowdSwaysAndPopOutAndPopInTakeTheNearestFigureAwayAndBack()
    {
        using var g = PlainRun();
        var crowd = g.Scene.crowd;
        // Only renderers named "Fig" are counted as crowd figures.
        var figs = crowd.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name == "Fig").Select(r => r.transform).ToList();
        Vector3[] before = figs.Select(f => f.localPosition).ToArray();
        Frames(g, 1f);
        // In one second more than half the figures must move more than 0.01. No figure may move by
        // as much as twice agitatedSway.
        Assert.True(figs.Count(f => (f.localPosition - before[figs.IndexOf(f)]).magnitude > 0.01f) > figs.Count / 2);
        Assert.All(figs, f => Assert.True((f.localPosition - before[figs.IndexOf(f)]).magnitude < 2f * crowd.agitatedSway + 0.01f));

        int n = crowd.Count;
        // A point in the crowd's local space near the front of the crowd.
        Vector3 near = new Vector3(0f, 0f, -3.2f);
        Vector3 home = crowd.PopOut(near);
        Assert.Equal(n - 1, crowd.Count);
        var gone = figs.Single(f => !f.gameObject.activeSelf);
        // Every remaining figure is at least as far from `near` as the returned home, less one
        // sway, so PopOut took the nearest figure.
        Assert.All(figs.Where(f => f.gameObject.activeSelf), f => Assert.True((f.localPosition - near).magnitude > (home - near).magnitude - crowd.agitatedSway));
        // The figure taken away was standing within one sway of the position PopOut returned.
        Assert.True((gone.localPosition - home).magnitude <= crowd.agitatedSway + 0.01f);
        // Giving that home back to PopIn restores the count and brings the same figure back.
        crowd.PopIn(home);
        Assert.Equal(n, crowd.Count);
        Assert.True(gone.gameObject.activeSelf);
    }
}
