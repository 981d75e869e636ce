// Starts the trainer as the loader would, runs a short session in the Gym and the Park, and prints
// what the mod shows: its log, the HUD's texts and drawn lines, and the files it wrote.
using MelonLoader.Utils;
using RumbleFlightTrainer.Example;
using UnityEngine;

// Each run starts from an empty folder, so the first start finds no saved preferences and writes
// the defaults, and the listing at the end shows only files from this run.
var workspace = Path.Combine(Path.GetTempPath(), "rumble-flight-trainer-example");
if (Directory.Exists(workspace))
    Directory.Delete(workspace, true);
Directory.CreateDirectory(workspace);
Directory.SetCurrentDirectory(workspace);

Section("First start: default settings are written");
// The settings-menu mod is installed, so the loader registers it before the trainer.
var host = new GameHost { Menu = new UIFramework.MenuMod() };
// Start registers the menu mod before the trainer and then runs both of the trainer's initialize
// steps, so the trainer can find the menu when it sets up.
host.Start();
host.LoadMap("Gym");
// Run steps frames of 1/50 s while the elapsed time is below 3.5 s minus 1e-4, which gives 175
// frames; the small margin stops float rounding from adding a 176th.
host.Run(3.5f);
Show();

Section("Settings menu: a palette chosen, the speed instrument switched on and saved");
var menu = UIFramework.UI.Registered.Single();
Console.WriteLine($"Tabs registered: {string.Join(", ", menu.Categories.Select(tab => tab.DisplayName))}");
var palette = menu.Categories[0].GetEntry<string>("HudPalette");
var playerColor = menu.Categories[0].GetEntry<string>("HudPlayerColor");
// The player-colour choices are read only after one frame, so they reflect the edited palette
// rather than the one in place before the edit.
palette.EditedValue = "muted";
host.Frame();
var choices = (UIFramework.UiExtensions.DynamicDropdownDescriptor)playerColor.Validator;
Console.WriteLine($"Player colours for {palette.EditedValue}: {string.Join(", ", choices.Items.Select(item => $"{item.Value} {item.Name}"))}; chosen {playerColor.EditedValue}");
// Saving commits what the menu edited, then raises its saved event.
var speed = menu.Categories.First(tab => tab.Identifier == "RumbleFlightTrainer_Instrument_speed").GetEntry<bool>("Enabled");
// The chained assignment sets EditedValue first and then Value to the same true, so the value Save
// commits matches what the menu shows.
speed.Value = speed.EditedValue = true;
palette.Value = palette.EditedValue;
playerColor.Value = playerColor.EditedValue;
menu.Save();
// (3, 0, 4) is a speed of 5 m/s for the speed instrument that was just enabled; Run(0.2f) steps 10
// frames.
host.PlayerVelocity = new Vector3(3f, 0f, 4f);
host.Run(0.2f);
Show();
// Quit saves every preference file, so the second start finds a config.cfg that EditConfig can
// edit.
host.Quit();

Section("Second start: settings edited in config.cfg are read back");
const string Prefix = "RumbleFlightTrainer";
// EditConfig only rewrites a line that already reads "key = " inside the named section, so a key
// the mod never wrote is left out without any error.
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
// Style values: Iron Boots and flick strokes and outlines, the speed tape's text colour.
GameHost.EditConfig(Prefix + "_IronBootsHud", "LineThicknessMm", "3.2");
GameHost.EditConfig(Prefix + "_IronBootsHud", "LineOutlineThicknessMm", "2.0");
GameHost.EditConfig(Prefix + "_FlickDisplay", "LineThicknessMm", "21.0");
GameHost.EditConfig(Prefix + "_FlickDisplay", "LineOutlineThicknessMm", "2.0");
// A TOML string needs its quotes, so the colour is passed with them; booleans and numbers are
// written bare.
GameHost.EditConfig(Prefix + "_Instrument_speed", "TextColor", "\"#FFFF00\"");
// Without Restart, the preferences already in memory would be kept, and the new start would not
// see the edits to the file.
GameHost.Restart();
host = new GameHost { Menu = new UIFramework.MenuMod() };
host.Start();
host.LoadMap("Gym");
host.Run(3.5f);

Section("Gym: running, holding the disc, a hit, a floor collision and a break");
host.PlayerVelocity = new Vector3(0f, 0f, 4f);
host.FetchDisc();
for (int step = 0; step < 20; step++)
{
    // One hold step each frame keeps the same hold coroutine going, because a step less than one
    // and a half fixed steps after the last one continues the running routine instead of starting
    // a new one.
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
ShowStyle("Axis");
host.HitPlayer();
host.DiscHitsFloor();
host.PlayerVelocity = new Vector3(0f, -3f, 1f);
// The disc is set under the feet on the same frame as the downward velocity, so the first contact
// report comes during a landing.
host.OnDisc = true;
host.Frame();
host.PlayerVelocity = new Vector3(0f, 0f, 1f);
host.Run(1f);
Section("Gym: standing on the disc");
Show();
ShowStyle("Box cross-section", "Approach angle arc", "Current speed");
// The fixed step after OnDisc is cleared sends a single OnCollisionExit, because the host
// remembers that the previous step had contact.
host.OnDisc = false;
host.Run(0.1f);
Section("Gym: stepped off the disc");
ShowLoss();
host.OnDisc = true;
// In that fixed step, the contact report comes before Kill, so the mod sees the feet on the disc
// just before it breaks; the next frame clears OnDisc and reports the exit.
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
// The key is pressed at the start of the next Frame, before its fixed steps and update.
host.Press(keyboard => keyboard.f7Key);
host.Frame();
Section("F8 switches the HUD off, F8 again back on");
host.Press(keyboard => keyboard.f8Key);
host.Frame();
Console.WriteLine($"HUD texts shown after F8: {GameHost.VisibleTexts().Count}");
host.Press(keyboard => keyboard.f8Key);
host.Run(0.2f);

Section("Park");
// LoadMap builds a new player and disc whatever the scene's name, and the host's properties then
// point at the new objects.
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

// Stroke and outline widths (mm) and colours of the named lines and texts, as the edited styles draw them.
static void ShowStyle(params string[] names)
{
    var roots = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
    // DistinctBy prints each name once, even when several lines share it. Each named line needs a
    // LineRenderer on its first child for the outline width. Widths are in metres, so 0.0032 is
    // shown as 3.2 mm, and the invariant format keeps the decimal point the same in every culture.
    foreach (var line in roots.SelectMany(r => r.GetComponentsInChildren<LineRenderer>()).Where(l => names.Contains(l.name) && l.enabled && l.gameObject.activeInHierarchy).DistinctBy(l => l.name))
        Console.WriteLine(FormattableString.Invariant($"  {line.name}: {line.startWidth * 1000f:F1} mm ({line.transform.GetChild(0).GetComponent<LineRenderer>().startWidth * 1000f:F1} mm with its outline), colour {line.sharedMaterial.GetColor("_Color")}"));
    foreach (var text in roots.SelectMany(r => r.GetComponentsInChildren<Il2CppTMPro.TextMeshPro>()).Where(t => names.Contains(t.name) && t.gameObject.activeInHierarchy).DistinctBy(t => t.name))
        Console.WriteLine($"  {text.name}: text colour {text.color}");
}

static void Show()
{
    Console.WriteLine("HUD texts:");
    foreach (var text in GameHost.VisibleTexts())
        Console.WriteLine($"  {text.Replace('\n', ' ')}");
    var lines = GameHost.VisibleLines();
    // The count includes every drawn object, while the names in brackets are listed only once
    // each.
    Console.WriteLine($"HUD lines drawn: {lines.Count} ({string.Join(", ", lines.Distinct())})");
}

// The contact status text, and how many lost-contact markers and break outlines are drawn.
static void ShowLoss()
{
    // Markers and outlines are counted by object name among all active transforms in the scene,
    // including nested ones.
    var drawn = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
        .SelectMany(root => root.GetComponentsInChildren<Transform>()).Where(o => o.gameObject.activeInHierarchy).ToList();
    Console.WriteLine($"{GameHost.VisibleTexts().FirstOrDefault(text => text.StartsWith("Contact status")) ?? "Contact status: (none)"}; "
        + $"lost-contact markers: {drawn.Count(o => o.name == "Lost contact")}, break outlines: {drawn.Count(o => o.name == "Broken structure outline")}");
}
