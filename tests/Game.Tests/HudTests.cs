using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// J12-J14, J19-J21 and J22's end screen: ship systems, scanner, route, Alt overlays, camera, alert
// mode, driven through the start's own commands.
public class HudTests
{
    // A plain run: tutorial skipped, every bay open, three crew in the passenger ring, field moving.
    static TestGame Run()
    {
        var g = new TestGame("set_intro=0", "set_tutorial=0");
        g.Do("wait 1\nclick 960 635\nwait 0.3");
        return g;
    }

    static string P(Vector3 s) => string.Format(CultureInfo.InvariantCulture, "{0:0} {1:0}", s.x, s.y);
    static Vector3 Bay(TestGame g, float r, float deg)
    {
        float a = deg * Mathf.Deg2Rad;
        return g.Scene.cam.WorldToScreenPoint(g.Scene.saucer.disk.TransformPoint(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)));
    }
    static void Drag(TestGame g, SaucerWeight w, float r, float deg)
    {
        g.Do("press " + P(g.Scene.cam.WorldToScreenPoint(w.transform.position)));
        g.Do("move " + P(Bay(g, r, deg)));
        g.Do("release");
    }
    static SaucerWeight[] Crew(TestGame g) => g.Scene.crew.Where(c => c.gameObject.activeSelf).ToArray();
    static int Oxygen(string screen) => int.Parse(Regex.Match(screen, "^\"(\\d+)%\"", RegexOptions.Multiline).Groups[1].Value);
    static int[] Bars(string screen) =>
        Regex.Matches(screen, "^gauge Fill (\\d+)% at \\S+ 17x112$", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    static GameObject Hud(TestGame g, string name) =>
        g.Scene.hud.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    [Fact]
    public void PlantsMakeOxygenWorkAndAnExhaustedMemberLeaves()
    {
        using var g = Run();
        var ship = g.Scene.ship;
        var crew = Crew(g);
        Assert.Equal(3, crew.Length);
        g.Do("wait 2");
        string screen = g.Screen();
        int before = Oxygen(screen);
        Assert.InRange(before, 94, 98);                              // three outside the plants bay: -1.5 %/s
        Assert.Equal(new[] { 94, 94, 94 }, Bars(screen));            // everyone rested, no fatigue in the passenger ring

        Drag(g, crew[0], 25f, 315f);                                 // plants: +4 - 2 x 0.5 = +3 %/s; the ferry heads east
        Assert.Same(ship.plants.transform, crew[0].transform.parent);
        g.Do("wait 1");
        Assert.InRange(Oxygen(g.Screen()), before + 2, before + 4);
        Assert.InRange(Mathf.DeltaAngle(-90f, Hud(g, "Compass").transform.Find("Arrow").localEulerAngles.z), -3f, 3f);   // compass: heading E
        crew[0].fatigue = 0.2f;                                      // near the end of its strength
        g.Do("wait 0.5");
        Assert.Same(ship.passenger.transform, crew[0].transform.parent);   // walks off to the passengers
        Assert.Equal(0, RunStats.lost);
        g.Do("wait 3");
        Assert.False(crew[0].gameObject.activeSelf);
        Assert.Equal(1, RunStats.lost);
        Assert.Equal(2, ship.CrewTotal());
        Assert.Equal(new[] { 94, 94 }, Bars(g.Screen()));
    }

    [Fact]
    public void PrayerRestsAndWithoutOxygenWorkTiresFourTimesFaster()
    {
        using var g = Run();
        var ship = g.Scene.ship;
        var crew = Crew(g);
        ship.oxygen = 0f;                                            // nobody in plants: it stays empty
        crew[0].fatigue = 50f;
        Drag(g, crew[0], 25f, 225f);                                 // prayer (not a work bay: the ferry stays)
        Drag(g, crew[1], 25f, 45f);                                  // recon: along the field, clear of its edges
        Assert.Same(ship.prayer.transform, crew[0].transform.parent);
        Assert.Same(ship.recon.transform, crew[1].transform.parent);
        float rested = crew[0].fatigue, worked = crew[1].fatigue;
        g.Do("wait 2");
        Assert.Equal(rested + 8f, crew[0].fatigue, 0.6f);            // +4/s
        Assert.Equal(worked - 8f, crew[1].fatigue, 0.6f);            // 1/s x 4 without oxygen
        Assert.Equal(100f, crew[2].fatigue);
        Assert.False(ship.saucer.atDarkEdge);
        string screen = g.Screen();
        Assert.Contains("\"0%\"", screen);
        Assert.Contains("\"Нет кислорода: экипаж вне растительного отсека устаёт в 4 раза быстрее\"", screen);
    }

    [Fact]
    public void ReconCrewGiveTheScannerRangeAndTheArrowsSpeedAndCompassShowTheWay()
    {
        using var g = Run();
        var s = g.Scene;
        var ship = s.ship;
        var crew = Crew(g);
        // A mountain 1400 m ahead along the field (the map's run-time list, where TerminatorField puts
        // new ones): 1400 - 150 (its blocking rim) - 35 (the ferry) = 1215 m edge to edge.
        Vector3 at = s.saucer.transform.position, north = s.map.FieldNorth;
        s.map.spawned.Add(new MoonMapData.Mountain { pos = new Vector2(at.x + north.x * 1400f, at.z + north.z * 1400f), radius = 200f, height = 60f });
        Drag(g, crew[0], 25f, 45f);                                  // recon: 1 km of range, the ferry heads field north
        g.Do("wait 0.1");
        Assert.False(ship.hasTarget);                                // out of one member's reach
        Assert.False(Hud(g, "ObstacleArrow").activeSelf);

        g.Do("wait 3");
        Assert.True(ship.hasTarget && ship.targetFacing);
        Assert.InRange(ship.targetDistance, 501f, 1000f);
        Assert.True(Hud(g, "ObstacleArrow").activeSelf);
        Assert.False(Hud(g, "Distance").activeSelf);                 // distance only within 500 m
        Assert.True(s.alert.warning);                                // an obstacle on the course raises the alert
        Assert.Equal("100", Hud(g, "Compass").GetComponentsInChildren<Text>().First(t => t.name == "0").text);
        Assert.InRange(Mathf.DeltaAngle(0f, Hud(g, "Compass").transform.Find("Arrow").localEulerAngles.z), -3f, 3f);   // heading N

        // The base arrow points from the ferry toward base 1.
        var baseArrow = Hud(g, "BaseArrow");
        Assert.True(baseArrow.activeSelf);
        Vector3 s0 = s.cam.WorldToScreenPoint(s.saucer.transform.position);
        Vector3 s1 = s.cam.WorldToScreenPoint(new Vector3(ship.baseWorld.x, s.saucer.transform.position.y, ship.baseWorld.y));
        Vector3 up = baseArrow.transform.localRotation * Vector3.up;
        Assert.True(Vector2.Dot(new Vector2(up.x, up.y), new Vector2(s1.x - s0.x, s1.y - s0.y).normalized) > 0.95f);

        g.Do("wait 6");
        Assert.InRange(ship.targetDistance, 1f, 500f);
        var shown = Regex.Match(g.Screen(), "^\"(\\d+) м\"", RegexOptions.Multiline);
        Assert.True(shown.Success);
        Assert.InRange(int.Parse(shown.Groups[1].Value), ship.targetDistance - 1f, ship.targetDistance + 5f);   // read a frame earlier
        var block = new MaterialPropertyBlock();                     // the scanner bay's panel scrolls with the ferry
        s.ship.recon.GetComponentInChildren<HoloPanel>().GetComponent<MeshRenderer>().GetPropertyBlock(block);
        Vector3 now = s.saucer.transform.position;
        Assert.Equal(new Vector4(now.x, now.z, 0f, 0f), block.GetVector("_Scroll"));
    }

    [Fact]
    public void BasesOneToFiveComeInTurnACrewChoiceRecruitsAndTheFifthShowsTheEnd()
    {
        using var g = Run();
        var s = g.Scene;
        var ship = s.ship;
        // 30 s of game time bank one crew choice (played five times faster).
        Time.timeScale = 5f;
        g.Do("wait 6.1");
        Time.timeScale = 1f;
        Assert.Equal(1, s.tutorial.crewChoices);
        g.Do("click " + P(Bay(g, 0f, 0f)) + "\nwait 0.3");           // the passenger ring: the choice window opens
        Assert.True(s.hud.select.IsOpen);
        g.Do("move 480 600\nwait 0.3\nclick 480 600\nwait 0.3");
        Assert.False(s.hud.select.IsOpen);
        Assert.Equal(0, s.tutorial.crewChoices);
        Assert.Equal(4, Crew(g).Length);
        Assert.Equal(4, RunStats.recruited);                         // three on board from the start, one picked

        // Instead of flying minutes, the ferry is set down next to each base in turn.
        for (int n = 1; n <= 5; n++)
        {
            Assert.Contains(n < 5 ? "\"Долететь до базы " + n + "\\n" : "\"Долететь до финальной базы\\n", g.Screen());
            Vector3 p = s.saucer.transform.position;
            s.saucer.transform.position = new Vector3(ship.baseWorld.x, p.y, ship.baseWorld.y);
            g.Do("wait 0.2");
            if (n < 5)
            {
                Assert.Contains("\"База " + n + " достигнута\"", g.Screen());
                Assert.Equal(n, RunStats.bases);
                Assert.Equal(n + 1, s.tutorial.baseIndex);
            }
        }
        string end = g.Screen();
        Assert.Contains("Рейс завершён", end);
        Assert.Contains("Баз пройдено: 5", end);
        Assert.Contains("Экипаж: набрано 4, ушли к пассажирам 0", end);
        Assert.Contains("Безупречный рейс", end);
        Assert.Contains("\"Финальная база достигнута\"", end);
        Assert.True(GameClock.Paused);                               // the run is over behind the end screen
        Assert.False(Hud(g, "BaseArrow").activeSelf);
    }

    [Fact]
    public void HoldingAltLabelsTheBaysOutlinesTheShipSwapsTheSignAndWallHoverFollowsTheCursor()
    {
        using var g = Run();
        var s = g.Scene;
        var sign = Object.FindFirstObjectByType<AltSpriteSwap>();
        var sr = sign.GetComponent<SpriteRenderer>();
        g.Do("move " + P(Bay(g, 25f, 45f)) + "\nwait 0.1");
        Assert.Equal(0f, Shader.GetGlobalFloat("_SaucerOutlineOn"));
        Assert.Same(sign.normalSprite, sr.sprite);
        Assert.DoesNotContain("км\"", g.Screen());

        g.Do("hold alt\nwait 0.1");
        string screen = g.Screen();
        Assert.Equal("0", Hud(g, "BayInfo_Bay_Passenger").GetComponent<Text>().text);   // crew choices banked
        foreach (string label in new[] { "\"0 км\"", "\"-1,5%/с\"", "\"+0%\"", "\"Едрон: нужен человек\"", "\"нет связи\"" })
            Assert.Contains(label, screen);
        Assert.Equal(1f, Shader.GetGlobalFloat("_SaucerOutlineOn"));
        Assert.Same(sign.altSprite, sr.sprite);
        // The pointer on the recon label shows its hint.
        var recon = Hud(g, "BayInfo_Bay_Recon").GetComponent<RectTransform>();
        g.Do("move " + P(recon.TransformPoint(new Vector3(recon.rect.x + recon.rect.width * 0.5f, recon.rect.y + recon.rect.height * 0.5f, 0f))) + "\nwait 0.1");   // overlay canvas: world is screen
        Assert.Contains("\"Дальность сканера: 1 км на каждого человека в отсеке.\"", g.Screen());

        Vector2 mouse = new Vector2(700f, 400f);
        g.Do("move 700 400\nwait 0.1");
        Ray ray = s.cam.ScreenPointToRay(mouse);
        Vector4 hover = Shader.GetGlobalVector("_WallHoverPos");
        Assert.True((new Vector3(hover.x, hover.y, hover.z) - (ray.origin + ray.direction * 100f)).magnitude < 0.01f);
        Assert.Equal(1f, Shader.GetGlobalFloat("_WallHoverOn"));
        Assert.Equal(3.6f, Shader.GetGlobalFloat("_WallHoverRadius"));

        g.Do("up alt\nwait 0.1");
        Assert.DoesNotContain("\"нет связи\"", g.Screen());
        Assert.Equal(0f, Shader.GetGlobalFloat("_SaucerOutlineOn"));
        Assert.Same(sign.normalSprite, sr.sprite);
    }

    [Fact]
    public void InTheTutorialLockedBaysGetNoLabelAndNoSeeThrough()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=1");
        g.Do("wait 1\nclick 960 635\nwait 0.5");
        g.Do("move " + P(Bay(g, 25f, 315f)) + "\nhold alt\nwait 0.1");   // plants: locked at the start
        Assert.Equal(0f, Shader.GetGlobalFloat("_WallHoverOn"));
        string screen = g.Screen();
        Assert.Contains("\"0 км\"", screen);                          // recon is open from the start
        Assert.DoesNotContain("%/с\"", screen);
        g.Do("move " + P(Bay(g, 25f, 45f)) + "\nwait 0.1");
        Assert.Equal(1f, Shader.GetGlobalFloat("_WallHoverOn"));
    }

    [Fact]
    public void WheelZoomsAltWheelTiltsQAndETurnTheViewAndAMenuFreezesThem()
    {
        using var g = Run();
        var s = g.Scene;
        var f = s.follow;
        Vector3 Off() => s.cam.transform.position - s.saucer.transform.position;
        float far = Off().magnitude;
        g.Do("wheel 1\nwait 0.6");
        Assert.Equal(0.9f, f.zoom, 4);
        Assert.Equal(far * 0.9f, Off().magnitude, 0);

        g.Do("hold alt\nwheel 1\nup alt\nwait 0.6");
        Assert.Equal(0.9f, f.zoom, 4);                                // Alt: tilt, not zoom
        float basePitch = Mathf.Atan2(f.offset.y, new Vector2(f.offset.x, f.offset.z).magnitude) * Mathf.Rad2Deg;
        Assert.Equal(basePitch + 5f, f.pitch, 3);
        Vector3 o = Off();
        Assert.Equal(basePitch + 5f, Mathf.Atan2(o.y, new Vector2(o.x, o.z).magnitude) * Mathf.Rad2Deg, 0);
        Assert.True(o.z < -20f);                                       // from the south

        g.Do("key e\nwait 1");
        Assert.Equal(1, f.view);
        o = Off();
        Assert.True(o.x < -20f && Mathf.Abs(o.z) < 2f);                // turned 90 degrees: from the west
        g.Do("key q\nkey q\nwait 1");
        Assert.Equal(3, f.view);
        o = Off();
        Assert.True(o.x > 20f && Mathf.Abs(o.z) < 2f);

        g.Do("key escape\nwait 0.2");                                 // the pause menu
        Assert.True(GameClock.Menu);
        Vector3 camAt = s.cam.transform.position;
        g.Do("wheel 1\nkey e\nhold alt\nwheel -1\nup alt\nwait 0.5");
        Assert.Equal(0.9f, f.zoom, 4);
        Assert.Equal(3, f.view);
        Assert.Equal(basePitch + 5f, f.pitch, 3);
        Assert.Equal(camAt, s.cam.transform.position);
    }

    [Fact]
    public void TheTutorialMountainOnTheCourseRaisesTheAlertTurningAwayLowersItAndTheModeButtonToggles()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=1");
        var a = g.Scene.alert;
        var rim = a.swaps[0];
        var light = a.lights[0].light;
        g.Do("wait 0.5\nclick 960 635\nwait 0.3\nclick 1100 150\nwait 0.2");          // New game, the first robot line
        g.Do("click " + P(Bay(g, 1.5f, 270f)) + "\nwait 0.2\nclick 480 600\nwait 0.2");   // the first recruit
        Assert.Contains("\"Режим: обычный\" [button] at 12,12 300x60", g.Screen());
        Drag(g, Crew(g)[0], 25f, 45f);                                // the scanner finds the mountain on the course
        g.Do("wait 0.2");
        Assert.True(a.warning);
        Assert.Same(rim.warning, rim.renderer.sharedMaterial);
        Assert.Equal(Color.red, light.color);
        Assert.Contains("\"Режим: предупреждение\"", g.Screen());
        g.Do("click 1100 150\nwait 0.2\nclick 1100 150\nwait 0.2");
        Drag(g, Crew(g)[0], 25f, 135f);                               // west: the ferry turns off the course
        g.Do("click 1100 150\nwait 3");
        Assert.False(a.warning);
        Assert.Same(rim.normal, rim.renderer.sharedMaterial);
        Assert.Equal(Color.white, light.color);
        g.Do("click 162 42\nwait 0.1");                               // the mode button
        Assert.True(a.warning);
        Assert.Contains("\"Режим: предупреждение\"", g.Screen());
        g.Do("click 162 42\nwait 0.1");
        Assert.Same(rim.normal, rim.renderer.sharedMaterial);
        Assert.Contains("\"Режим: обычный\"", g.Screen());
    }
}
