/*
 * Checks the trainer's settings files through full game sessions. The tests start the game, change
 * a file or a menu value, then start again or save, and read back the config, the log or the
 * visible HUD text. This covers saving defaults, falling back on values that are out of range or
 * not finite, moving keys from an old tab, loading palettes, and the optional menu mod.
 */
using MelonLoader;
using RumbleFlightTrainer.Example;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// The palette file sits in the same folder as config.cfg.
    /// </summary>
    private static string PaletteFile => Path.Combine(Path.GetDirectoryName(Session.ConfigPath)!, "HudPalettes.json");

    [Fact]
    public void EveryCategoryIsSavedAndAnEditedValueIsReadBackOnTheNextStart()
    {
        // The first start and quit write the default file, which contains every category section.
        using var session = new Session();
        session.Start();
        session.Quit();
        var config = File.ReadAllText(Session.ConfigPath);
        foreach (var section in new[] { "[RumbleFlightTrainer]", "[RumbleFlightTrainer_PhysicsHud]", "[RumbleFlightTrainer_IronBootsHud]",
                     "[RumbleFlightTrainer_SlipBallHud]", "[RumbleFlightTrainer_FlickDisplay]", "[RumbleFlightTrainer_Instrument_speed]" })
            Assert.Contains(section, config);
        Assert.Contains("HudPalette = \"neon\"", config);

        GameHost.EditConfig("RumbleFlightTrainer_Instrument_speed", "Enabled", "true");
        GameHost.Restart();
        // The HUD opens only after three stable seconds in a trainer map, so the test runs the
        // session for 3.5 s before reading the text.
        session.Start();
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, 0f, 4f);
        session.Host.Run(3.5f);
        Assert.Contains("Current speed: 4.0", GameHost.VisibleTexts());
    }

    [Fact]
    public void OutOfRangeAndNonFiniteValuesFallBackToTheirDefaults()
    {
        using var session = new Session();
        session.StartWith(
            ("RumbleFlightTrainer_Instrument_altitude", "ElevationBarLengthMeters", "5.0"),
            ("RumbleFlightTrainer_Instrument_altitude", "ElevationOffsetX", "nan"),
            ("RumbleFlightTrainer_Instrument_altitude", "ShowElevationMarkers", "true"));
        // The 5 m length is outside the 0.1 to 0.6 range, so the default of 0.3 is used and
        // logged.
        Assert.Contains(session.Log, line => line.Contains("ElevationBarLengthMeters was 5, outside 0.1 to 0.6. Using 0.3."));
        session.Host.Run(3.5f);
        var bar = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
            .SelectMany(root => root.GetComponentsInChildren<UnityEngine.LineRenderer>())
            .Where(line => line.name is "Lower bound" or "Upper bound" && line.enabled).ToList();
        Assert.Equal(2, bar.Count);
        // The NaN offset falls back as well, so both bound lines end up at finite positions.
        Assert.All(bar, line => Assert.True(float.IsFinite(line.transform.position.x)));
    }

    [Fact]
    public void KeysFromTheOldFlightPathTabMoveToTheVelocityTab()
    {
        using var session = new Session();
        Directory.CreateDirectory(Path.GetDirectoryName(Session.ConfigPath)!);
        // Only the old section is written before the first start, so any velocity keys must have
        // been moved there from it.
        File.WriteAllText(Session.ConfigPath, "[RumbleFlightTrainer_Instrument_flightPath]\nShowReticle = true\nHeldSizeMeters = 0.05\nHeldInPhysicsHud = false\n");
        session.Start(map: null);
        session.Quit();
        var config = File.ReadAllText(Session.ConfigPath);
        var velocity = config[config.IndexOf("[RumbleFlightTrainer_Instrument_velocity]")..];
        // The slice runs up to the next section header, or to the end of the file if the velocity
        // section comes last.
        velocity = velocity[..(velocity.IndexOf("\n[") is var end and > 0 ? end : velocity.Length)];
        Assert.Contains("ShowReticle = true", velocity);
        Assert.Contains("HeldSizeMeters = 0.05", velocity);
        var flightPath = config[config.IndexOf("[RumbleFlightTrainer_Instrument_flightPath]")..];
        flightPath = flightPath[..flightPath.IndexOf("\n[")];
        Assert.DoesNotContain("ShowReticle", flightPath);
        // HeldInPhysicsHud stays in the old tab under the new name InPhysicsHud, and the old name
        // is removed.
        Assert.Contains("\nInPhysicsHud = false", flightPath);
        Assert.DoesNotContain("HeldInPhysicsHud", flightPath);
    }

    [Fact]
    public void PalettesAreWrittenWhenMissingAndAMalformedFileIsReportedWithDefaultsKept()
    {
        using var session = new Session();
        session.Start(map: null);
        Assert.Contains("\"neon\"", File.ReadAllText(PaletteFile));

        // The JSON is cut off partway, so the file cannot be parsed.
        File.WriteAllText(PaletteFile, "{ \"version\": 1, \"palettes\": [");
        session.Restart();
        Assert.Contains(session.Log, line => line.Contains("Could not load") && line.Contains("Using built-in HUD palettes."));
        session.Host.Run(3.5f);
        // Even with the palette file rejected, the HUD still opens using the built-in palettes.
        Assert.NotNull(Session.HudRoot());

        // An edited but valid file is used as it stands.
        File.WriteAllText(PaletteFile, """
            {"version":1,"palettes":[{"id":"mine","name":"Mine","warning":"#FF0000",
              "colors":[{"name":"A","hex":"#00FF00"},{"name":"B","hex":"#0000FF"}]}]}
            """);
        session.Restart(map: null);
        session.Quit();
        // "mine" is the only palette in the edited file, and it becomes the saved selection.
        Assert.Contains("HudPalette = \"mine\"", File.ReadAllText(Session.ConfigPath));
    }

    [Fact]
    public void TheMenuIsSkippedWithoutUIFrameworkAndSavingItAppliesTheSettings()
    {
        using var session = new Session();
        session.Start();
        // Without the menu mod nothing about UIFramework is logged, not even a failure.
        Assert.DoesNotContain(session.Log, line => line.Contains("UIFramework"));
        session.Host.Run(3.5f);

        // The menu mod installed: the host registers it before the trainer, as the loader does.
        session.Host.Menu = new UIFramework.MenuMod();
        try
        {
            session.Restart();
            // Exactly one menu model is registered, and it carries the trainer's categories.
            var model = Assert.Single(UIFramework.UI.Registered);
            Assert.Contains(model.Categories, category => category.Identifier == "RumbleFlightTrainer_Instrument_speed");
            Assert.DoesNotContain(session.Log, line => line.Contains("Could not"));
            session.Host.Run(3.5f);
            // The speed readout is off by default, so no speed text is shown before the edit.
            Assert.DoesNotContain(GameHost.VisibleTexts(), text => text.StartsWith("Current speed"));

            // A saved menu change rebuilds the view with the new setting.
            MelonPreferences.GetCategory("RumbleFlightTrainer_Instrument_speed").GetEntry<bool>("Enabled").Value = true;
            // Saving applies the change to the running HUD, and a short run is enough to show it.
            model.Save();
            session.Host.Run(0.2f);
            Assert.Contains(GameHost.VisibleTexts(), text => text.StartsWith("Current speed"));
        }
        finally
        {
            // The registration list is static, so it is cleared here for later tests whether or
            // not this one passes.
            UIFramework.UI.Registered.Clear();
        }
    }
}
