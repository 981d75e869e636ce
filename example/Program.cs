// Starts the trainer as the loader would, runs a short session in the Gym and the Park, and prints
// what the mod shows: its log, the HUD's texts and drawn lines, and the files it wrote.
using MelonLoader.Utils;
using RumbleFlightTrainer.Example;
using UnityEngine;

var workspace = Path.Combine(Path.GetTempPath(), "rumble-flight-trainer-example");
if (Directory.Exists(workspace))
    Directory.Delete(workspace, true);
Directory.CreateDirectory(workspace);
Directory.SetCurrentDirectory(workspace);

Section("First start: default settings are written");
var host = new GameHost();
host.Start();
host.LoadMap("Gym");
host.Run(3.5f);
Show();
host.Quit();

Section("Second start: settings edited in config.cfg are read back");
const string Prefix = "RumbleFlightTrainer";
GameHost.EditConfig(Prefix, "DebugLogging", "true");
GameHost.EditConfig(Prefix + "_PhysicsHud", "HudShowPlayerVelocity", "true");
GameHost.EditConfig(Prefix + "_PhysicsHud", "HudShowStructureVelocity", "true");
foreach (var instrument in new[] { "speed", "altitude", "heading", "horizon", "pitchLadder", "bankAngle", "climbRate", "xzLocation" })
    GameHost.EditConfig($"{Prefix}_Instrument_{instrument}", "Enabled", "true");
GameHost.EditConfig(Prefix + "_Instrument_heading", "ShowCompassLabels", "true");
GameHost.EditConfig(Prefix + "_Instrument_altitude", "ShowElevationMarkers", "true");
foreach (var key in new[] { "ShowPredictedPath", "ShowPlayerProjections", "ShowStructureProjections", "HeldShowPredictedPath" })
    GameHost.EditConfig(Prefix + "_Instrument_flightPath", key, "true");
GameHost.EditConfig(Prefix + "_Instrument_velocity", "ShowReticle", "true");
GameHost.EditConfig(Prefix + "_Instrument_velocity", "HeldShowReticle", "true");
GameHost.Restart();
host = new GameHost();
host.Start();
host.LoadMap("Gym");
host.Run(3.5f);

Section("Gym: running, holding the disc, a hit, a floor collision and a break");
host.PlayerVelocity = new Vector3(0f, 0f, 4f);
host.FetchDisc();
for (int step = 0; step < 20; step++)
{
    host.HoldDisc(new Vector3(0f, 0f, 4f));
    host.Frame();
}
Section("Gym: holding the disc");
Show();
for (int step = 0; step < 10; step++)
{
    host.FlickDisc(new Vector3(0f, 2f, 6f));
    host.Frame();
}
Section("Gym: flicking the disc");
Show();
host.HitPlayer();
host.DiscHitsFloor();
host.PlayerVelocity = new Vector3(0f, -3f, 1f);
host.OnDisc = true;
host.Frame();
host.PlayerVelocity = new Vector3(0f, 0f, 1f);
host.Run(1f);
Section("Gym: standing on the disc");
Show();
host.OnDisc = false;
host.Run(0.1f);
Section("Gym: stepped off the disc");
ShowLoss();
host.OnDisc = true;
host.BreakDisc = true;
host.Frame();
host.OnDisc = false;
host.Frame();
Section("Gym: the disc broke under the player");
ShowLoss();
host.PlayerVelocity = new Vector3(2f, 3f, 3f);
host.Run(0.5f);
Section("Gym: climbing away after the disc broke");
Show();

Section("F7 marks a discontinuity");
host.Press(keyboard => keyboard.f7Key);
host.Frame();
Section("F8 switches the HUD off, F8 again back on");
host.Press(keyboard => keyboard.f8Key);
host.Frame();
Console.WriteLine($"HUD texts shown after F8: {GameHost.VisibleTexts().Count}");
host.Press(keyboard => keyboard.f8Key);
host.Run(0.2f);

Section("Park");
host.LoadMap("Park");
host.PlayerVelocity = new Vector3(3f, 0f, 0f);
host.Run(3.5f);
Show();
Section("Leaving for another scene");
host.LoadMap("Lobby");
host.Run(0.2f);
host.Quit();

Section("Files written");
foreach (var file in Directory.GetFiles(MelonEnvironment.UserDataDirectory, "*", SearchOption.AllDirectories))
    Console.WriteLine($"{Path.GetRelativePath(workspace, file)} ({new FileInfo(file).Length} bytes)");

static void Section(string title) => Console.WriteLine($"\n== {title} ==");

static void Show()
{
    Console.WriteLine("HUD texts:");
    foreach (var text in GameHost.VisibleTexts())
        Console.WriteLine($"  {text.Replace('\n', ' ')}");
    var lines = GameHost.VisibleLines();
    Console.WriteLine($"HUD lines drawn: {lines.Count} ({string.Join(", ", lines.Distinct())})");
}

// The contact status text, and how many lost-contact markers and break outlines are drawn.
static void ShowLoss()
{
    var drawn = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
        .SelectMany(root => root.GetComponentsInChildren<Transform>()).Where(o => o.gameObject.activeInHierarchy).ToList();
    Console.WriteLine($"{GameHost.VisibleTexts().FirstOrDefault(text => text.StartsWith("Contact status")) ?? "Contact status: (none)"}; "
        + $"lost-contact markers: {drawn.Count(o => o.name == "Lost contact")}, break outlines: {drawn.Count(o => o.name == "Broken structure outline")}");
}
