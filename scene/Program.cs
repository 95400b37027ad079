// The start: builds the scene, then runs frames at 1/30 s and takes the player's commands, one a
// line, from standard input or from a file named as the argument (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Entry point: builds a Driver, which builds the scene, prints the command list, then feeds the
/// Driver one input line at a time until the input ends or the game closes.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // A file named as the first argument replaces standard input as the command source.
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        // Echo only when lines come from a file or redirected input, since those lines never
        // appear on the console; the transcript then shows each command above its output.
        bool echo = args.Length > 0 || Console.IsInputRedirected;
        var driver = new Driver(Console.Out);
        Console.WriteLine("Ferry on the terminator. Commands: wait S, click X Y, press X Y, move X Y, release, key K, hold K, up K, wheel N, screen, quit");
        string line;
        // Closed is tested before each read, so no further line is consumed once a quit command or
        // a quit request from the game has closed the driver.
        while (!driver.Closed && (line = input.ReadLine()) != null)
        {
            // Blank lines are not echoed but still go to Run, which ignores them.
            if (echo && line.Trim() != "") Console.WriteLine("> " + line);
            driver.Run(line);
        }
        // At end of input the game is closed as if the window were shut, so the quit path runs
        // even without a quit command.
        if (!driver.Closed) driver.Close();
        return 0;
    }
}

// Runs the game's frames and turns the player's commands into mouse and keyboard input.
public class Driver
{
    /// <summary>
    /// One frame is 1/30 s; Wait turns seconds into a frame count with it.
    /// </summary>
    public const float Step = 1f / 30f;
    readonly TextWriter output;
    public bool Closed { get; private set; }
    /// <summary>
    /// Follows Scene.Current, which Scene.Build sets, so this always gives the most recently built
    /// scene.
    /// </summary>
    public Scene Scene => Scene.Current;

    public Driver(TextWriter output)
    {
        this.output = output;
        // Clock, quit flag, saved prefs and both input devices are reset before building, so each
        // Driver starts from the same state.
        Time.Reset();
        Application.ResetQuit();
        PlayerPrefs.Reload();
        Keyboard.current.Reset();
        Mouse.current.Reset();
        // The builder is registered before the first build, so a later scene load also goes
        // through Scene.Build.
        SceneManager.builder = () => Scene.Build();
        Scene.Build();
    }

    public void Frame()
    {
        if (Closed) return;
        Engine.Step(Step);
        // Scroll is cleared after the step, so a wheel command is seen for exactly one frame.
        Mouse.current.scroll.value = Vector2.zero;
        // A quit request raised during this step closes the driver, which also ends the loop in
        // Main.
        if (Application.quitRequested) Close();
    }

    public void Wait(float seconds)
    {
        // Rounds to the nearest frame count, at least one: wait 1 gives 30 frames, wait 0.01
        // rounds 0.3 to 0 and still runs 1; the loop stops early if the game closes.
        for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds / Step)); i < n && !Closed; i++) Frame();
    }

    // The window closes: OnApplicationQuit, then the loop ends.
    public void Close()
    {
        // Calling Close again does nothing, so Engine.Quit runs at most once.
        if (Closed) return;
        Engine.Quit();
        Closed = true;
        output.WriteLine("(the game has closed)");
    }

    public void Run(string line)
    {
        // Splitting on null separators splits on any whitespace; an empty line or one starting
        // with # is ignored.
        string[] p = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0 || p[0].StartsWith("#")) return;
        try
        {
            var mouse = Mouse.current;
            switch (p[0])
            {
                case "wait": Wait(Number(p, 1)); break;
                // Move, press and release each get their own frame, so the game sees the pointer
                // arrive, the button go down, then come up.
                case "click": Point(p); Frame(); mouse.leftButton.Press(); Frame(); mouse.leftButton.Release(); Frame(); break;
                case "press": Point(p); Frame(); mouse.leftButton.Press(); Frame(); break;
                case "move": Point(p); Frame(); break;
                case "release": mouse.leftButton.Release(); Frame(); break;
                // Key(p) is called twice and looks up the same control by name both times.
                case "key": Key(p).Press(); Frame(); Key(p).Release(); Frame(); break;
                case "hold": Key(p).Press(); Frame(); break;
                case "up": Key(p).Release(); Frame(); break;
                // Vertical scroll only; Frame clears it again after one step.
                case "wheel": mouse.scroll.value = new Vector2(0f, Number(p, 1)); Frame(); break;
                case "screen": output.Write(Screen()); break;
                case "quit": Close(); break;
                // Unknown commands throw the same FormatException as bad arguments, so both are
                // reported and skipped rather than stopping the run.
                default: throw new FormatException("unknown command '" + p[0] + "'");
            }
        }
        catch (FormatException e) { output.WriteLine("error: " + e.Message + " (line skipped)"); }
    }

    static float Number(string[] p, int i)
    {
        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale; a
        // missing or unparsable argument names the whole command in the error.
        if (p.Length <= i || !float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            throw new FormatException("'" + string.Join(" ", p) + "' needs a number");
        return v;
    }

    /// <summary>
    /// Both coordinates are parsed before the assignment, so a bad Y leaves the pointer where it
    /// was.
    /// </summary>
    static void Point(string[] p) => Mouse.current.position.value = new Vector2(Number(p, 1), Number(p, 2));

    static UnityEngine.InputSystem.Controls.ButtonControl Key(string[] p)
    {
        if (p.Length < 2) throw new FormatException("'" + p[0] + "' needs a key name");
        // Key names are lowercased before the lookup, so "Space" and "space" name the same key.
        return Keyboard.current[p[1].ToLowerInvariant()];
    }

    // What the screen shows: the UI top to bottom, then the world's sprites.
    public string Screen()
    {
        var sb = new StringBuilder();
        // Rows run from the highest top edge down, since screen y grows upward; equal tops go left
        // to right.
        foreach (var (g, r, button) in UIScreen.Visible().OrderByDescending(v => v.screenRect.yMax).ThenBy(v => v.screenRect.xMin))
        {
            // Text is quoted with newlines escaped; a filled image shows its fill as a percentage,
            // e.g. fillAmount 0.456 prints as 46%.
            string what = g is Text t ? "\"" + t.text.Replace("\n", "\\n") + "\""
                : g is Image i && i.type == Image.Type.Filled ? "gauge " + g.name + " " + Mathf.RoundToInt(i.fillAmount * 100f) + "%"
                : null;
            // Only text, gauges and buttons without a child Text are listed; a labelled button is
            // skipped here.
            if (what == null && (!button || g.GetComponentInChildren<Text>() != null)) continue;
            // A nameless entry is an unlabelled button, shown by its object name; the rect is
            // printed rounded as x,y widthxheight.
            sb.Append(what ?? "[" + g.name + "]").Append(button ? " [button]" : "")
              .AppendFormat(CultureInfo.InvariantCulture, " at {0:0},{1:0} {2:0}x{3:0}\n", r.x, r.y, r.width, r.height);
        }
        Camera cam = Camera.main;
        // Without a main camera, only the UI is listed.
        if (cam == null) return sb.ToString();
        var counts = new Dictionary<string, int>();
        foreach (var sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
        {
            if (!sr.enabled || sr.sprite == null) continue;
            Vector3 s = cam.WorldToScreenPoint(sr.transform.position);
            // Keeps only sprites in front of the camera (positive z) whose centre falls inside the
            // screen.
            if (s.z <= 0f || s.x < 0f || s.y < 0f || s.x > UnityEngine.Screen.width || s.y > UnityEngine.Screen.height) continue;
            // A sprite under a SaucerWeight is reported by the weight's name, so crew figures
            // print as Crew_n or Priest.
            string name = sr.GetComponentInParent<SaucerWeight>() is SaucerWeight w ? w.name : sr.name;
            // Sprites named Fig, Puff or Sprite are only counted, and the counts are printed after
            // all listed sprites.
            if (name == "Fig" || name == "Puff" || name == "Sprite") { counts[name] = counts.TryGetValue(name, out int n) ? n + 1 : 1; continue; }
            sb.AppendFormat(CultureInfo.InvariantCulture, "sprite {0} at {1:0},{2:0}\n", name, s.x, s.y);
        }
        foreach (var kv in counts) sb.AppendFormat("sprites {0} x{1}\n", kv.Key, kv.Value);
        return sb.ToString();
    }
}
