using MelonLoader;
using RumbleFlightTrainer.Example;
using UnityEngine;
using Xunit;

// The engine, loader and game stand-ins keep global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game session in a fresh UserData folder: the example's host creates the trainer as the
/// loader does. Disposing quits the game.
/// </summary>
internal sealed class Session : IDisposable
{
    public readonly GameHost Host = new();
    private readonly int logStart;
    private bool started;

    public Session()
    {
        // One folder for every session, emptied first: the trainer fixes its config path once.
        var folder = Path.Combine(Path.GetTempPath(), "rft-tests");
        if (Directory.Exists(Path.Combine(folder, "UserData")))
            Directory.Delete(Path.Combine(folder, "UserData"), true);
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        GameHost.Restart();
        logStart = MelonLogger.Lines.Count;
    }

    public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "RumbleFlightTrainer", "config.cfg");

    /// <summary>The log lines written since the session began.</summary>
    public IReadOnlyList<string> Log => MelonLogger.Lines.Skip(logStart).ToList();

    public void Start(string? map = "Gym")
    {
        Host.Start();
        started = true;
        if (map != null)
            Host.LoadMap(map);
    }

    /// <summary>Starts once for the default files, edits them as a player would, and starts again.</summary>
    public void StartWith(params (string Section, string Key, string Value)[] edits)
    {
        Start(map: null);
        Quit();
        foreach (var (section, key, value) in edits)
            GameHost.EditConfig(section, key, value);
        GameHost.Restart();
        Start();
    }

    public void Quit()
    {
        Host.Quit();
        started = false;
    }

    /// <summary>Quits the game and starts it again, so the trainer reads its files anew.</summary>
    public void Restart(string? map = "Gym")
    {
        Host.Quit();
        GameHost.Restart();
        Start(map);
    }

    public static GameObject? HudRoot() => UnityEngine.SceneManagement.SceneManager.GetActiveScene()
        .GetRootGameObjects().FirstOrDefault(root => root.name == "Flight Trainer HUD");

    public void Dispose()
    {
        if (started)
            Host.Quit();
        GameHost.Restart();
    }
}
