using System;
using System.IO;
using UnityEngine;

// Starts the game as the start program does (scene/, Driver) in a fresh data folder, and drives it
// with the start's own commands. Dispose ends the run and unloads the scene.
public sealed class TestGame : IDisposable
{
    public readonly string Data;
    public readonly StringWriter Output = new StringWriter();
    public Driver Driver { get; private set; }
    public Scene Scene => Scene.Current;

    // settings: PlayerPrefs lines ("set_intro=0") written before the start.
    public TestGame(params string[] settings) : this(NewFolder(), settings) { }
    // Not params: with it, new TestGame("set_a=0", "set_b=0") would take the first setting as the folder.
    public TestGame(string data, string[] settings)
    {
        Data = data;
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", data);
        Directory.CreateDirectory(data);
        if (settings.Length > 0) File.WriteAllLines(Path.Combine(data, "prefs.txt"), settings);
        Driver = new Driver(Output);
    }

    static string NewFolder() => Path.Combine(Path.GetTempPath(), "ferry-test-" + Guid.NewGuid().ToString("N"));

    // Runs commands, one a line, as typed at the start's prompt.
    public TestGame Do(string commands)
    {
        foreach (string line in commands.Split('\n')) Driver.Run(line);
        return this;
    }

    public string Screen() => Driver.Screen();

    // Closes this start and opens another on the same data folder (a second start of the game).
    public TestGame Restart(params string[] settings)
    {
        Driver.Close();
        Engine.Unload();
        return new TestGame(Data, settings);
    }

    public void Dispose()
    {
        Driver.Close();
        Engine.Unload();
    }
}
