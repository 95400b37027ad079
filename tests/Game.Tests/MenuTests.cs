/*
 * Drives the title menu, pause menu, settings page, saving, continuing, the new-run prompt and the
 * intro through scripted input to a TestGame. Each test then checks the screen listing,
 * Time.timeScale, the GameClock flags and run-save.json in the game's data folder. Each test
 * builds a game from start settings, feeds it commands through Do and reads Screen(), where
 * buttons carry a [button] tag and a listed position. Restart starts another game over the same
 * data folder, so settings and saves can be checked across starts. Clicks land 260 right of and 40
 * above a button's listed position: "Новая игра" at 700,595 is clicked at 960 635.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// J1..J6: the title and pause menus, settings, saving and continuing, a new game, the intro.
public class MenuTests
{
    /// <summary>
    /// The first wait lets the title come up and the last lets the new run get going; with
    /// set_tutorial=0 the click on New game leads straight into a live run.
    /// </summary>
    const string Plain = "wait 1\nclick 960 635\nwait 1";   // title → New game → a plain run

    [Fact]
    public void TitleMenuPausesTheGameAndGreysContinueWithoutASave()
    {
        // No save exists in a fresh data folder, so Continue is listed without the [button] tag
        // and cannot be clicked.
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        g.Do("wait 1");
        string s = g.Screen();
        Assert.Contains("\"ПОЛУТЕНЬ\" at 260,790", s);
        Assert.Contains("\"Новая игра\" [button] at 700,595", s);
        Assert.Contains("\"Продолжить\" at 700,503", s);              // no save: not a button
        Assert.Contains("\"Настройки\" [button] at 700,411", s);
        Assert.Contains("\"Выйти\" [button] at 700,319", s);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(GameClock.Menu);
        // Both the ferry's position and GameClock.Time are read before a two-second wait and must
        // match after it, which proves the title menu holds the run still and does not just hide
        // it.
        Vector3 pos = g.Scene.saucer.transform.position;
        float clock = GameClock.Time;
        g.Do("wait 2");
        Assert.Equal(pos, g.Scene.saucer.transform.position);
        Assert.Equal(clock, GameClock.Time);

        g.Do("click 960 359");                                         // Quit with no run: no save
        Assert.True(g.Driver.Closed);
        // Carriage returns are stripped so the check on the closing marker holds whatever line
        // endings the output uses.
        Assert.EndsWith("(the game has closed)\n", g.Output.ToString().Replace("\r", ""));
        Assert.False(File.Exists(Path.Combine(g.Data, "run-save.json")));
    }

    [Fact]
    public void SettingsCycleAreKeptAndReadOnTheNextStart()
    {
        // set_music=0 starts music at 0%; Single requires exactly one looping source, so a second
        // looping source would fail the test here rather than later.
        using var g0 = new TestGame("set_intro=0", "set_tutorial=0", "set_music=0");
        var ambient = g0.Scene.audio.GetComponents<AudioSource>().Single(a => a.loop);
        g0.Do("wait 0.1");
        Assert.True(ambient.isPlaying);
        Assert.Equal(0f, ambient.volume);                              // no intro: the ambient starts at the music level
        g0.Do("wait 1\nclick 960 451");                                // Settings
        Assert.Contains("\"Музыка: 0%\" [button] at 700,720", g0.Screen());
        g0.Do("click 960 760\nclick 960 760\nclick 960 760\nclick 960 668");   // music 100, 75, 50, sounds once
        // From 0% the music button wraps to 100% and then steps down by 25, so three clicks leave
        // 50%; one click on sounds takes them from 100% to 75%.
        Assert.Equal(0.5f, GameAudio.MusicMul);
        Assert.Equal(0.75f, GameAudio.FxMul);
        g0.Do("wait 2.5");                                             // the ambient eases to the music level
        Assert.Equal(0.5f, ambient.volume, 3);
        g0.Do("click 960 760\nclick 960 760\nclick 960 760");          // 25, 0, back to 100
        Assert.Equal(1f, GameAudio.MusicMul);
        g0.Do("click 960 760\nclick 960 576\nclick 960 484\nclick 960 392");   // music 75, window, intro on, tutorial on
        string s = g0.Screen();
        Assert.Contains("\"Музыка: 75%\"", s);
        Assert.Contains("\"Звуки: 75%\"", s);
        Assert.Contains("\"Экран: окно\"", s);
        Assert.Contains("\"Вступление: вкл\"", s);
        Assert.Contains("\"Обучение: вкл\"", s);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
        g0.Do("click 960 300");                                        // Back
        Assert.Contains("\"ПОЛУТЕНЬ\"", g0.Screen());

        Screen.fullScreenMode = FullScreenMode.FullScreenWindow;      // the next start reads set_full
        // The second start reads the stored settings from the same data folder, so the windowed
        // mode must come back even though the screen was switched to full just before.
        using var g = g0.Restart();
        Assert.Equal(0.75f, GameAudio.MusicMul);
        Assert.Equal(0.75f, GameAudio.FxMul);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
        // An intro turned on shows as IntroScreen.Running at start, and a tutorial turned on
        // leaves RunFinished false.
        Assert.True(IntroScreen.Running);                              // intro back on
        g.Do("wait 1");
        Assert.False(g.Scene.tutorial.RunFinished);                    // tutorial back on
        g.Do("click 960 451\nclick 960 576");                          // window → full again
        s = g.Screen();
        Assert.Contains("\"Экран: полный\"", s);
        Assert.Contains("\"Вступление: вкл\"", s);
        Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
    }

    [Fact]
    public void EscOpensThePauseMenuAndStepsBackOneLevelToMainMenuAndQuitSave()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        string save = Path.Combine(g.Data, "run-save.json");
        // The pause page lists Continue at 700,720, Settings at 700,628, To main menu at 700,536
        // and Quit at 700,444, so the clicks below go to 960 668, 960 576 and 960 484.
        g.Do(Plain + "\nkey escape");
        string s = g.Screen();
        Assert.Contains("\"Продолжить\" [button] at 700,720", s);
        Assert.Contains("\"Настройки\" [button] at 700,628", s);
        Assert.Contains("\"В главное меню\" [button] at 700,536", s);
        Assert.Contains("\"Выйти\" [button] at 700,444", s);
        Assert.Equal(0f, Time.timeScale);
        g.Do("key escape");                                            // Pause → run
        Assert.Equal(1f, Time.timeScale);
        Assert.False(GameClock.Menu);
        Assert.DoesNotContain("\"Выйти\"", g.Screen());

        g.Do("key escape\nclick 960 668");                             // Pause → Settings
        Assert.Contains("\"Музыка: 100%\"", g.Screen());
        g.Do("key escape");                                            // Settings → Pause
        Assert.Contains("\"В главное меню\" [button]", g.Screen());
        g.Do("key escape");                                            // Pause → run
        Assert.Equal(1f, Time.timeScale);

        // Pausing, resuming and visiting Settings must not write a save; only leaving the run
        // does.
        Assert.False(File.Exists(save));
        g.Do("key escape\nclick 960 576");                             // To main menu: saves
        s = g.Screen();
        Assert.True(File.Exists(save));
        Assert.Contains("\"ПОЛУТЕНЬ\"", s);
        Assert.Contains("\"Продолжить\" [button] at 700,503", s);     // the run goes on from here
        Assert.Equal(0f, Time.timeScale);
        // Continue at 700,503 is now a button because the save exists, and clicking it at 960 543
        // resumes the run at full speed.
        g.Do("click 960 543");
        Assert.Equal(1f, Time.timeScale);

        // The save is deleted first so its presence afterwards proves that Quit wrote it.
        File.Delete(save);
        g.Do("key escape\nclick 960 484");                             // Quit: saves, then closes
        Assert.True(g.Driver.Closed);
        Assert.True(File.Exists(save));
    }

    [Fact]
    public void ContinueOnTheNextStartLoadsTheSavedRun()
    {
        using var g0 = new TestGame("set_intro=0", "set_tutorial=0");
        g0.Do(Plain);
        var sc = g0.Scene;
        Vector3 start = sc.saucer.transform.position;
        Vector3 crew = sc.cam.WorldToScreenPoint(sc.tutorial.crewPool[0].transform.position);
        // The point (17.7, 0, 17.7) lies at 45 degrees about 25 units from the disk centre (17.7 ×
        // √2 ≈ 25.03), inside the recon bay.
        Vector3 recon = sc.cam.WorldToScreenPoint(sc.saucer.disk.TransformPoint(new Vector3(17.7f, 0f, 17.7f)));
        g0.Do($"press {crew.x:0} {crew.y:0}\nmove {recon.x:0} {recon.y:0}\nrelease\nwait 3\nkey escape\nclick 960 576");   // a crew member to recon, fly, To main menu
        Vector3 pos = sc.saucer.transform.position;
        float oxygen = sc.ship.oxygen, clock = GameClock.Time;
        // Each crew member is recorded by the name of the bay it stands in, or "-" when it is not
        // active, so placement can be compared after loading.
        string[] rooms = sc.tutorial.crewPool.Select(w => w.gameObject.activeSelf ? w.transform.parent.name : "-").ToArray();
        Assert.True(RunSave.CanSave());
        Assert.True((pos - start).magnitude > 10f);                    // the ferry flew before the save
        Assert.Equal("Bay_Recon", rooms[0]);

        using var g = g0.Restart("set_intro=0", "set_tutorial=0");
        Assert.NotSame(sc, g.Scene);
        g.Do("wait 1\nclick 960 543");                                 // Continue
        sc = g.Scene;
        Assert.Equal(1f, Time.timeScale);
        Assert.True(sc.tutorial.RunFinished);
        // Position must agree within one unit, and oxygen and clock to whole numbers, since the
        // run has moved slightly between the save and the reading.
        Assert.True((pos - sc.saucer.transform.position).magnitude < 1f);
        Assert.Equal(oxygen, sc.ship.oxygen, 0);
        Assert.Equal(clock, GameClock.Time, 0);
        Assert.Equal(rooms, sc.tutorial.crewPool.Select(w => w.gameObject.activeSelf ? w.transform.parent.name : "-").ToArray());
        g.Do("wait 1");                                                // and flies on from there
        Assert.True((pos - sc.saucer.transform.position).magnitude > 10f);
        // One second of waiting adds one second of game time, so the loaded run's clock runs
        // normally.
        Assert.Equal(clock + 1f, GameClock.Time, 0);
    }

    [Fact]
    public void ASaveThatFailsToLoadShowsTheErrorAndBackReloadsTheScene()
    {
        using var g0 = new TestGame("set_intro=0", "set_tutorial=0");
        string save = Path.Combine(g0.Data, "run-save.json");
        // An empty file still exists, so Continue becomes a button, but loading it fails.
        File.WriteAllText(save, "");
        using var g = g0.Restart("set_intro=0", "set_tutorial=0");   // a start with the broken save
        g.Do("wait 1");
        var sc = g.Scene;
        g.Do("click 960 543");                                         // Continue is a button: a save exists
        string s = g.Screen();
        Assert.Contains("\"Не удалось загрузить сохранение. Оно не изменено.\"", s);
        Assert.Contains("\"Назад\" [button] at 700,536", s);
        Assert.Equal(0f, Time.timeScale);
        // Back is listed at 700,536, so it is clicked at 960 576.
        g.Do("click 960 576");                                         // Back reloads the scene
        Assert.NotSame(sc, g.Scene);
        s = g.Screen();
        Assert.Contains("\"ПОЛУТЕНЬ\"", s);
        Assert.DoesNotContain("Не удалось", s);
        Assert.Equal("", File.ReadAllText(save));                      // left as it was
    }

    [Fact]
    public void NewGameOverALiveRunAsksThenStartsAFreshSceneWithoutTheMenu()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        // With a saved run behind the title, New game asks first instead of starting at once.
        g.Do(Plain + "\nwait 2\nkey escape\nclick 960 576\nclick 960 635");   // run, To main menu, New game
        var sc = g.Scene;
        string s = g.Screen();
        Assert.Contains("\"Новый рейс перезапишет сохранение после обучения\"", s);
        Assert.Contains("\"Начать новый рейс\" [button] at 700,536", s);
        Assert.Contains("\"Отмена\" [button] at 700,444", s);
        // Cancel is listed at 700,444; it returns to the title in the same scene.
        g.Do("click 960 484");                                         // Cancel: back to the title
        Assert.Contains("\"ПОЛУТЕНЬ\"", g.Screen());
        Assert.Same(sc, g.Scene);

        // Start a new run is listed at 700,536.
        g.Do("click 960 635\nclick 960 576\nwait 0.5");                // New game, Start a new run
        Assert.NotSame(sc, g.Scene);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(GameClock.Menu);
        Assert.DoesNotContain("ПОЛУТЕНЬ", g.Screen());
        // With the tutorial off, the fresh run counts as past the tutorial from its start.
        Assert.True(g.Scene.tutorial.RunFinished);
        g.Do("key escape");                                            // the fresh run is live: Esc pauses
        Assert.Contains("\"В главное меню\" [button]", g.Screen());
    }

    [Fact]
    public void IntroShowsPagesLineByLineAClickCompletesAndTheNextFadesOut()
    {
        // set_intro=0 is not passed here, so the intro is running from the start, held behind the
        // title menu.
        using var g = new TestGame("set_tutorial=0");
        var intro = g.Scene.intro;
        Assert.True(IntroScreen.Running);
        g.Do("wait 1");                                                // held behind the title menu
        Assert.DoesNotContain(intro.lines[0], g.Screen());
        g.Do("click 960 635\nwait 1");                                 // New game: the first line fades in
        string s = g.Screen();
        // Lines of a page sit 170 apart: the first at y 625 and the third at y 285, two lines
        // lower.
        Assert.Contains("\"" + intro.lines[0] + "\" at 260,625", s);
        Assert.DoesNotContain(intro.lines[1], s);
        g.Do("wait 3");                                                // the second after its hold
        s = g.Screen();
        Assert.Contains(intro.lines[1], s);
        Assert.DoesNotContain(intro.lines[2], s);
        g.Do("click 100 100");                                         // completes the page
        Assert.Contains("\"" + intro.lines[2] + "\" at 260,285", g.Screen());
        g.Do("click 100 100\nwait 1.2");                               // fades it out: the next page begins
        s = g.Screen();
        Assert.DoesNotContain(intro.lines[0], s);
        Assert.Contains(intro.lines[3], s);
        // Two clicks complete and fade the last page; for the next 1.5 s the screen fades through
        // black and the intro still runs.
        g.Do("click 100 100\nclick 100 100\nwait 1.5");                // last page done, the black fading
        Assert.True(IntroScreen.Running);
        Assert.DoesNotContain(intro.lines[5], g.Screen());
        g.Do("wait 2");
        Assert.False(IntroScreen.Running);
        // Unity's equality operator reports a destroyed object as null, so this checks that the
        // intro object was removed.
        Assert.True(intro == null);                                    // removed

        using var off = g.Restart("set_intro=0", "set_tutorial=0");     // off by the setting
        Assert.False(IntroScreen.Running);
        off.Do("wait 1\nclick 960 635\nwait 1");
        Assert.DoesNotContain(off.Scene.intro.lines[0], off.Screen());
    }

    [Fact]
    public void NoSaveDuringTheTutorialAndAFailedWriteKeepsTheGameOpen()
    {
        // Without set_tutorial=0 the tutorial runs, and leaving for the menu goes ahead without
        // writing a save.
        using (var t = new TestGame("set_intro=0"))                   // the tutorial runs: CanSave refuses
        {
            t.Do("wait 1\nclick 960 635\nwait 1\nkey escape\nclick 960 576");
            Assert.False(RunSave.CanSave());
            Assert.Contains("\"ПОЛУТЕНЬ\"", t.Screen());              // left for the menu all the same
            Assert.False(File.Exists(Path.Combine(t.Data, "run-save.json")));
        }

        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        // A directory at the save's path makes the file write fail.
        Directory.CreateDirectory(Path.Combine(g.Data, "run-save.json"));   // the save cannot be written
        g.Do(Plain + "\nkey escape\nclick 960 484");                   // Quit from the pause page
        // The game stays open and shows the error rather than closing without a save.
        Assert.False(g.Driver.Closed);
        string s = g.Screen();
        Assert.Contains("\"Не удалось сохранить рейс. Игра не закрыта.\"", s);
        // Back is listed at 700,536 and returns to the pause page, not the title.
        g.Do("click 960 576");                                         // Back: to the pause page
        Assert.Contains("\"В главное меню\" [button]", g.Screen());
        // The directory is removed so the blocked save path does not stay behind in the data
        // folder.
        Directory.Delete(Path.Combine(g.Data, "run-save.json"));
    }
}
