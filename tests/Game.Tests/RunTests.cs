using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// J7-J11: character select, the tutorial and its skip, dragging crew, steering, through the start's commands.
public class RunTests
{
    static string P(Vector3 s) => string.Format(CultureInfo.InvariantCulture, "{0:0} {1:0}", s.x, s.y);

    // Screen point of a disk-local polar point on the floor.
    static Vector3 Bay(TestGame g, float r, float deg)
    {
        float a = deg * Mathf.Deg2Rad;
        return g.Scene.cam.WorldToScreenPoint(g.Scene.saucer.disk.TransformPoint(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)));
    }

    // Where to point so that the ray cast two frames on meets a point of the ferry. In flight the
    // ray is cast after the ferry has moved on that frame, from the camera placed on the frame
    // before, and the camera lags the ferry: so the aim leads by one frame of the ferry's move and
    // one of the point's drift on the screen, both measured over a frame with the mouse at `at`.
    static Vector3 Lead(TestGame g, Func<Vector3> world, Vector3 at)
    {
        g.Do("move " + P(at));
        Vector3 a = g.Scene.cam.WorldToScreenPoint(world()), sa = g.Scene.saucer.transform.position;
        g.Do("move " + P(at));
        Vector3 b = g.Scene.cam.WorldToScreenPoint(world()), moved = g.Scene.saucer.transform.position - sa;
        return g.Scene.cam.WorldToScreenPoint(world() + moved) + (b - a);
    }

    // Press on a figure (again if the aim missed, as a player would), carry it over a bay, release.
    static void Drag(TestGame g, SaucerWeight w, float r, float deg)
    {
        Vector3 Figure() => w.transform.TransformPoint(new Vector3(0f, 0.6f, 0f));
        for (int i = 0; i < 3 && !w.dragging; i++) g.Do("release\npress " + P(Lead(g, Figure, new Vector3(960f, 540f, 0f))));
        Assert.True(w.dragging, w.name + " was not picked up");
        float a = deg * Mathf.Deg2Rad;
        Vector3 Target() => g.Scene.saucer.disk.TransformPoint(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
        g.Do("move " + P(Bay(g, r, deg)));
        g.Do("move " + P(Lead(g, Target, Bay(g, r, deg))) + "\nrelease\nwait 0.2");
    }

    static void Continue(TestGame g) => g.Do("click 1100 150\nwait 0.2");        // on the dialog panel
    static void ClickRing(TestGame g) => g.Do("click " + P(Bay(g, 1.5f, 270f)) + "\nwait 0.2");
    static BayCover Cover(RingSegment bay) => bay.GetComponentInChildren<BayCover>();
    static SaucerWeight[] Aboard(TestGame g) => g.Scene.crew.Where(c => c.gameObject.activeSelf).ToArray();

    // A new run with the tutorial, up to the character select.
    static TestGame TutorialToSelect()
    {
        var g = new TestGame("set_intro=0", "set_tutorial=1");
        g.Do("wait 0.5\nclick 960 635\nwait 0.3");
        Continue(g);
        ClickRing(g);
        return g;
    }

    // Recruits one more crew member with a banked choice (one is earned per 30 s of flight).
    static SaucerWeight Recruit(TestGame g)
    {
        int before = Aboard(g).Length;
        g.Scene.tutorial.crewChoices++;
        ClickRing(g);
        g.Do("click 480 600\nwait 0.2");
        Assert.Equal(before + 1, Aboard(g).Length);
        return Aboard(g).Last();
    }

    [Fact]
    public void CharacterSelectLeansTheTerminatorAwayFromTheHoveredPortraitAndBringsThePickAboard()
    {
        using var g = TutorialToSelect();
        string screen = g.Screen();
        Assert.Contains("\"Кизе\" at 200,260", screen);
        Assert.Contains("\"Мирра\" at 1160,260", screen);
        Assert.Empty(Aboard(g));
        var line = (RectTransform)g.Scene.hud.transform.Find("CharacterSelect").Find("Terminator");
        g.Do("move 1440 600\nwait 1");
        Assert.InRange(line.anchoredPosition.x, 695f, 720f);        // towards the left portrait
        g.Do("move 480 600\nwait 1");
        Assert.InRange(line.anchoredPosition.x, 1200f, 1225f);      // towards the right one
        g.Do("click 480 600\nwait 0.3");

        screen = g.Screen();
        Assert.DoesNotContain("\"Мирра\"", screen);
        var picked = Assert.Single(Aboard(g));
        Assert.Equal("Кизе", picked.character.displayName);
        Assert.Same(g.Scene.ship.passenger.transform, picked.transform.parent);
        Assert.Contains("sprite " + picked.name + " at", screen);
        Assert.Contains("Отправь его сразу к Сканеру", screen);
    }

    // A new run with the tutorial, played up to the wait for someone in engineering to kick the
    // drone; returns the first recruit.
    static SaucerWeight TutorialToTheDroneKick(TestGame g)
    {
        var s = g.Scene;
        g.Do("wait 0.5\nclick 960 635\nwait 2");
        Assert.Contains("Новый рейс - новые гости. Привет.", g.Screen());   // a robot line waits for a click
        Assert.True(Cover(s.ship.engineering).Locked && Cover(s.ship.engineering).dust == 1f);
        Assert.False(Cover(s.ship.recon).Locked);
        g.Do("click " + P(Bay(g, 25f, 225f)) + "\nwait 0.2");             // on the locked prayer room: the line only goes on
        string screen = g.Screen();
        Assert.Contains("Выбери новый персонал из толпы.", screen);
        Assert.DoesNotContain("Не хватает членов экипажа", screen);
        ClickRing(g);
        g.Do("click 480 600\nwait 0.2");
        var first = Aboard(g).Single();

        Assert.Contains("Отправь его сразу к Сканеру", g.Screen());
        Continue(g);                                                       // a drag hint does not wait for a click
        Assert.Contains("Отправь его сразу к Сканеру", g.Screen());
        Drag(g, first, 25f, 45f);
        screen = g.Screen();
        Assert.Contains("Сканер предупреждает тебя об опасности. Сверни с маршрута.", screen);
        Assert.Matches("\"49\\d м\"", screen);                               // the mountain ahead
        Assert.True(s.alert.warning);
        Continue(g);
        Assert.Contains("Движение корабля определяется тем, где стоят люди.", g.Screen());
        Assert.False(Cover(s.ship.engineering).Locked);
        Continue(g);
        Assert.Contains("Отправь Кизе в западный отсек, и корабль поплывёт туда.", g.Screen());
        Drag(g, first, 25f, 135f);
        Assert.Equal(1, s.saucer.leader);                                  // turned north-west
        Assert.Contains("Набирай в команду больше людей.", g.Screen());
        Continue(g);
        Assert.Contains("Это залог быстрого и успешного рейса.", g.Screen());
        ClickRing(g);
        g.Do("click 1440 600\nwait 0.5");
        var second = Aboard(g).Last();
        Assert.Equal("Мирра", second.character.displayName);
        Assert.Contains("Кислородная ферма.", g.Screen());                 // the pick's click did not continue it
        Continue(g);
        screen = g.Screen();
        Assert.Contains("Отправь Мирра в цветочный рай.", screen);
        Assert.Contains("\"20%\"", screen);
        Drag(g, second, 25f, 315f);
        g.Do("wait 3.5");
        screen = g.Screen();
        Assert.Contains("\"100%\"", screen);
        Assert.Contains("А вот и наше больное место.", screen);
        Assert.False(Cover(s.ship.comms).Locked);
        Assert.False(s.alert.warning);                                     // flying west, the mountain is off the course
        Assert.Contains(s.holo.towers, t => !t.verified);                  // the tower ahead
        Drag(g, first, 14f, 90f);
        Assert.NotNull(first.seat);
        Assert.Contains("Когда Земля перестала отвечать", g.Screen());
        Continue(g);
        Assert.Contains("отправляй Едрон.", g.Screen());
        return first;
    }

    [Fact]
    public void TutorialPlaysThroughEveryStepToTheLandingPadsAndTheBaseArrow()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=1");
        var s = g.Scene;
        var first = TutorialToTheDroneKick(g);
        Drag(g, first, 25f, 120f);                                         // the kick launches the drone
        for (int i = 0; i < 20 && !g.Screen().Contains("Ну что ж"); i++) g.Do("wait 1");
        Assert.Contains("Ну что ж, ты вроде всё понял, удачи на маршруте!", g.Screen());
        Assert.Contains(s.glider.state, new[] { GliderMission.State.Leaving, GliderMission.State.Away });
        Continue(g);
        string screen = g.Screen();
        Assert.Contains("А, ну это сам поймёшь, зачем нужно.", screen);
        Assert.Contains("\"m/s\"", screen);
        Assert.False(Cover(s.ship.electrical).Locked);
        Continue(g);

        Assert.Contains("Облети корабль: Q и E", g.Screen());
        g.Do("key q\nkey e\nkey q");
        Assert.Contains("\"Готово\"", g.Screen());
        g.Do("wait 1.1");
        Assert.Contains("Зажми Alt", g.Screen());
        g.Do("hold alt\nup alt\nhold alt\nup alt\nwait 1.1");
        Assert.Contains("Наклони камеру: Alt + колесо мыши", g.Screen());
        g.Do("hold alt\nwheel 1\nwheel 1\nwheel -1\nup alt\nwait 1.1");

        screen = g.Screen();
        Assert.Matches("\"Долететь до базы 1\\\\n\\d+ м\"", screen);
        Assert.DoesNotContain("Пропустить обучение", screen);
        Assert.True(s.tutorial.RunFinished && s.ship.baseArrow);
        var pad = Assert.Single(UnityEngine.Object.FindObjectsByType<LandingPad>(FindObjectsSortMode.None), p => p.name == "LandingPad_1");
        Assert.True(pad.blinking);
        Assert.Equal(new Vector2(pad.transform.position.x, pad.transform.position.z), s.ship.baseWorld);
        foreach (var bay in new[] { s.ship.recon, s.ship.engineering, s.ship.plants, s.ship.comms, s.ship.electrical })
            Assert.True(s.tutorial.IsUnlocked(bay) && !Cover(bay).Locked, bay.name);
        Assert.False(s.tutorial.IsUnlocked(s.ship.prayer));               // opened later by the priest
    }

    [Fact]
    public void SkipTutorialEndsItAtOnceWithEveryBayOpen()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=1");
        var s = g.Scene;
        g.Do("wait 0.5\nclick 960 635\nwait 0.3");
        Assert.Contains("\"Пропустить обучение\" [button] at 780,1016", g.Screen());
        g.Do("click 960 1045\nwait 0.2");

        string screen = g.Screen();
        Assert.DoesNotContain("Пропустить обучение", screen);
        Assert.DoesNotContain("Новый рейс", screen);
        Assert.Contains("\"Долететь до базы 1\\n2000 м\"", screen);
        Assert.True(s.tutorial.RunFinished);
        foreach (var bay in new[] { s.ship.recon, s.ship.engineering, s.ship.plants, s.ship.comms, s.ship.electrical, s.ship.prayer })
            Assert.True(s.tutorial.IsUnlocked(bay) && !Cover(bay).Locked && Cover(bay).dust == 0f, bay.name);
        Assert.Equal(3, Aboard(g).Length);
        Assert.Same(s.ship.prayer.transform, s.priest.transform.parent);
        Assert.True(s.field.moving && s.ship.fatigueActive && s.ship.oxygenActive);
    }

    // Skipped while the drone kick is awaited, with an empty slot in a pool of two: the skip ends
    // with the two aboard, and the wait's drop handler goes with the tutorial.
    [Fact]
    public async Task SkipWhileTheDroneKickIsAwaitedEndsAndDropsTheWait()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=1");
        var s = g.Scene;
        TutorialToTheDroneKick(g);
        int handlers = WeightDragger.onDropped.GetInvocationList().Length;
        s.tutorial.crewPool.RemoveRange(2, s.tutorial.crewPool.Count - 2);
        s.tutorial.crewPool.Add(null);
        await Task.Run(() => g.Do("click 960 1045\nwait 0.2")).WaitAsync(TimeSpan.FromSeconds(60));   // a hang times out
        Assert.True(s.tutorial.RunFinished);
        Assert.Equal(2, Aboard(g).Length);
        Assert.Equal(handlers - 1, WeightDragger.onDropped.GetInvocationList().Length);
    }

    [Fact]
    public void DraggedCrewLandInTheBayUnderTheCursor()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        g.Do("wait 0.5\nclick 960 635\nwait 0.5");
        var crew = Aboard(g);
        Drag(g, crew[0], 25f, 315f);
        Drag(g, crew[1], 14f, 135f);
        Assert.Same(s.ship.plants.transform, crew[0].transform.parent);
        Assert.True(s.ship.plants.ContainsLocal(crew[0].transform.localPosition));
        Assert.Equal(1, ShipSystems.Count(s.ship.plants));
        Assert.Same(s.ship.comms.transform, crew[1].transform.parent);
        Assert.Contains(crew[1].seat, s.comms.chairs);                      // sits on a chair
        Assert.False(crew[0].dragging || crew[1].dragging);
    }

    [Fact]
    public void RefusedDropsGoBackWhereTheyCameFrom()
    {
        using var g = TutorialToSelect();
        var s = g.Scene;
        g.Do("click 480 600\nwait 0.2");
        var first = Aboard(g).Single();
        Vector3 home = first.transform.localPosition;
        Drag(g, first, 25f, 135f);                                          // engineering is still locked
        Assert.Same(s.ship.passenger.transform, first.transform.parent);
        Assert.Equal(home, first.transform.localPosition);
        Drag(g, first, 25f, 225f);                                          // so is the prayer room: a toast says why
        Assert.Same(s.ship.passenger.transform, first.transform.parent);
        Assert.Contains("\"Не хватает членов экипажа\"", g.Screen());
        g.Do("wait 2.5");
        Assert.DoesNotContain("Не хватает членов экипажа", g.Screen());

        g.Do("click 960 1045\nwait 0.2");                                   // skip: everything opens
        var fourth = Recruit(g);
        var crew = Aboard(g);
        Assert.Equal(4, crew.Length);
        foreach (var (w, deg) in crew.Take(3).Zip(new[] { 110f, 135f, 160f })) Drag(g, w, 25f, deg);
        Assert.Equal(3, ShipSystems.Count(s.ship.engineering));
        g.Do("wait 3");                                                     // the ferry settles on the light edge
        home = fourth.transform.localPosition;
        Drag(g, fourth, 25f, 150f);                                         // a fourth in one work bay
        Assert.Same(s.ship.passenger.transform, fourth.transform.parent);
        Assert.Equal(home, fourth.transform.localPosition);

        s.comms.chairs.RemoveAt(2);                                         // a comms room with two chairs
        Drag(g, crew[0], 14f, 90f);
        Drag(g, crew[1], 14f, 135f);
        Assert.Equal(2, ShipSystems.Count(s.ship.comms));
        Drag(g, fourth, 14f, 180f);                                         // no free chair
        Assert.Same(s.ship.passenger.transform, fourth.transform.parent);
        Assert.Null(fourth.seat);

        var priest = s.priest;
        priest.carryable = true;                                            // as when he asks to be carried
        foreach (var (r, deg) in new[] { (25f, 315f), (4f, 270f) })
        {
            home = priest.transform.localPosition;
            Drag(g, priest, r, deg);                                        // plants, then the passenger ring
            Assert.Same(s.ship.prayer.transform, priest.transform.parent);
            Assert.True((home - priest.transform.localPosition).magnitude < 0.5f);
        }
    }

    [Fact]
    public void TheBayWithTheMostCrewSetsTheHeadingAndTheElectricalBayBoosts()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        var saucer = s.saucer;
        g.Do("wait 0.5\nclick 960 635\nwait 0.5");
        Assert.Equal(-1, saucer.leader);                                   // nobody in a work bay: no course
        var crew = Aboard(g);
        Drag(g, crew[0], 25f, 135f);                                        // engineering, north-west
        g.Do("wait 1");
        Assert.Equal(1, saucer.leader);
        Assert.True(Vector3.Dot(s.ship.heading, new Vector3(-1f, 0f, 1f).normalized) > 0.999f);
        Assert.Equal(100f, saucer.unboostedTargetSpeed);
        Assert.Contains("\"m/s\"", g.Screen());
        Assert.InRange(saucer.velocity.magnitude, 90f, 100.5f);

        Drag(g, crew[1], 14f, 315f);                                        // electrical, south-east: a boost
        Assert.Equal(1, saucer.leader);
        Assert.Equal(1.2f, saucer.speedBoost, 4);
        Assert.Equal(100f, saucer.unboostedTargetSpeed);
        Drag(g, crew[2], 14f, 300f);                                        // electrical now outweighs: it leads
        Assert.Equal(3, saucer.leader);
        Assert.Equal(1f, saucer.speedBoost);
        Assert.Equal(250f, saucer.unboostedTargetSpeed);                    // (2 + 1 x 0.5) x 100
        g.Do("wait 3");

        // Three in the west with the electrical bay behind: x1.2, x1.4, x1.6.
        var more = new[] { Recruit(g), Recruit(g), Recruit(g) };
        Drag(g, crew[2], 25f, 110f);
        Drag(g, crew[1], 25f, 160f);
        Assert.Equal(1, saucer.leader);
        Assert.Equal(3, ShipSystems.Count(s.ship.engineering));
        g.Do("wait 3");
        foreach (var (w, boost) in more.Zip(new[] { 1.2f, 1.4f, 1.6f }))
        {
            Drag(g, w, 14f, 300f);
            Assert.Equal(1, saucer.leader);
            Assert.Equal(boost, saucer.speedBoost, 4);
            Assert.Equal(300f, saucer.unboostedTargetSpeed);
        }
    }

    [Fact]
    public void HittingTheTutorialMountainStunsTheFerryAndCountsACrash()
    {
        using var g = TutorialToSelect();
        var saucer = g.Scene.saucer;
        g.Do("click 480 600\nwait 0.2");
        Drag(g, Aboard(g).Single(), 25f, 45f);                             // the course leads at the mountain
        g.Do("click 960 1045");                                             // skip: the clock runs, the ferry flies
        for (int i = 0; i < 30 && RunStats.crashes == 0; i++) g.Do("wait 0.5");
        Assert.Equal(1, RunStats.crashes);
        Assert.True(saucer.stunned > 2f);
        Assert.Equal(Vector3.zero, saucer.velocity);
        Assert.Contains("Столкновение с горой: корабль стоит ещё 3 с", g.Screen());
    }

    [Fact]
    public void TheEdgesOfTheLightBandHoldTheFerry()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        var map = s.map;
        float Across() => map.Across(s.saucer.transform.position.x, s.saucer.transform.position.z) - map.FieldCenterNow;
        g.Do("wait 0.5\nclick 960 635\nwait 0.5");
        var crew = Aboard(g);
        Drag(g, crew[0], 25f, 315f);                                        // plants: south-east, into the dark
        g.Do("wait 4");
        Assert.True(s.saucer.atDarkEdge);
        Assert.InRange(Across(), 265f, 265f + 40f * Driver.Step + 0.01f);     // the band moved on after the push
        Assert.Contains("Тьма догоняет", g.Screen());
        Assert.InRange(crew[0].fatigue, 80f, 95f);                          // 1/s at work, 3/s more at the dark edge
        Drag(g, crew[1], 25f, 110f);
        Drag(g, crew[2], 25f, 160f);                                        // engineering leads: north-west, into the light
        g.Do("wait 8");
        Assert.Equal(1, s.saucer.leader);
        Assert.False(s.saucer.atDarkEdge);
        Assert.InRange(Across(), -265f, -265f + 40f * Driver.Step + 0.01f);
        Assert.DoesNotContain("Тьма догоняет", g.Screen());
    }
}
