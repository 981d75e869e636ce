/*
 * Xunit tests that run the flight trainer's HUD in a simulated host. Each test opens a Session in
 * a using block and starts it with (category, key, value) configuration triples. It then drives
 * session.Host by setting the player's velocity and the disc's contact, hold, flick or break
 * state, and by stepping frames. Results are read back by object name through the HUD root's
 * transforms, GameHost's visible line and text lists, and the session log. The disc tests share
 * one order: Run(3.5f), FetchDisc, then per-frame driving.
 */
using RumbleFlightTrainer.Example;
using UnityEngine;
using Xunit;

public class HudTests
{
    private const string Prefix = "RumbleFlightTrainer";

    /// <summary>
    /// Yields nothing while there is no HUD root, so the assertions below fail cleanly rather than
    /// throwing before the HUD is built.
    /// </summary>
    private static IEnumerable<GameObject> HudObjects() => Session.HudRoot() is { } root
        ? root.GetComponentsInChildren<Transform>().Select(transform => transform.gameObject)
        : [];

    /// <summary>
    /// An object counts as drawn only if it is active in the hierarchy and has an enabled
    /// LineRenderer, so a hidden or disabled line does not pass.
    /// </summary>
    private static bool Drawn(string name) => HudObjects().Any(o => o.name == name && o.activeInHierarchy
        && o.GetComponent<LineRenderer>() is { enabled: true });

    [Fact]
    public void TapesAndReadoutsShowTheValuesOfThePlayersMotion()
    {
        using var session = new Session();
        // Values are raw text: booleans are written bare and strings carry their own quotes, as
        // the palette and colour entries in the later tests show.
        session.StartWith(
            ($"{Prefix}_Instrument_speed", "Enabled", "true"),
            ($"{Prefix}_Instrument_altitude", "Enabled", "true"),
            ($"{Prefix}_Instrument_climbRate", "Enabled", "true"),
            ($"{Prefix}_Instrument_xzLocation", "Enabled", "true"),
            ($"{Prefix}_Instrument_heading", "Enabled", "true"),
            ($"{Prefix}_Instrument_heading", "ShowCompassLabels", "true"));
        // Worked numbers: |(3, 4, 0)| = sqrt(9 + 16) = 5 gives "Current speed: 5.0", the y part
        // gives "Vertical speed: +4.0", and with no z motion the heading is 90°, so the compass
        // reads E.
        session.Host.PlayerVelocity = new UnityEngine.Vector3(3f, 4f, 0f);
        session.Host.Run(4f);

        var texts = GameHost.VisibleTexts();
        Assert.Contains("Current speed: 5.0", texts);
        Assert.Contains("Vertical speed: +4.0", texts);
        // text[18..] skips the 18 characters of "Current altitude: ", so only the number is
        // parsed; any climb above 1 passes.
        Assert.Contains(texts, text => text.StartsWith("Current altitude: ") && float.Parse(text[18..]) > 1f);
        // Only the X sign and the final Z are checked, because the velocity has no z part and the
        // X value depends on the run length.
        Assert.Contains(texts, text => text.StartsWith("X/Z location: X +") && text.EndsWith("Z 0.0 m"));
        Assert.Contains("Current heading: 90°", texts);
        Assert.Contains("Compass direction: E", texts);
    }

    [Fact]
    public void DisabledInstrumentsBuildNothingAndStoppingRemovesEveryHudObject()
    {
        using var session = new Session();
        session.Start();
        // Root object names are taken after Start but before any frames run, so the later
        // comparison shows that F8 removes every root added since then, with order kept.
        var before = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Select(o => o.name).ToList();
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, 0f, 4f);
        session.Host.Run(4f);

        // The defaults show the physics HUD only: no tape, heading, horizon or path objects exist.
        Assert.NotEmpty(HudObjects());
        Assert.DoesNotContain(HudObjects(), o => o.name is "Speed tape" or "Heading instruments" or "Artificial horizon"
            or "Predicted path" or "Slip Ball panel");
        // With default settings no readout whose text starts with "Current" is visible.
        Assert.DoesNotContain(GameHost.VisibleTexts(), text => text.StartsWith("Current"));

        session.Host.Press(keyboard => keyboard.f8Key);
        // The key press takes effect on the next Frame, so one frame runs before the roots are
        // compared.
        session.Host.Frame();
        Assert.Equal(before, UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Select(o => o.name));
    }

    [Fact]
    public void PathsProjectionsHorizonAndElevationAreDrawnInThePalettesColours()
    {
        using var session = new Session();
        session.StartWith(
            (Prefix, "HudPalette", "\"muted\""),
            (Prefix, "HudPlayerColor", "\"1\""),
            ($"{Prefix}_Instrument_flightPath", "ShowPredictedPath", "true"),
            ($"{Prefix}_Instrument_flightPath", "ShowPlayerProjections", "true"),
            ($"{Prefix}_Instrument_flightPath", "HeldShowPredictedPath", "true"),
            ($"{Prefix}_Instrument_horizon", "Enabled", "true"),
            ($"{Prefix}_Instrument_altitude", "ShowElevationMarkers", "true"));
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, 0f, 4f);
        session.Host.Run(4f);

        Assert.True(Drawn("Predicted path"));
        Assert.True(Drawn("Projection"));
        Assert.True(Drawn("Horizon left") && Drawn("Horizon right"));
        Assert.True(Drawn("Lower bound") && Drawn("Upper bound") && Drawn("You"));

        // The player's colour is the palette's first swatch (Teal, #4FA3A5).
        var path = HudObjects().First(o => o.name == "Predicted path").GetComponent<LineRenderer>();
        var color = path.sharedMaterial.GetColor("_Color");
        // Only RGB is compared: the colour is rebuilt with the three-argument constructor, so the
        // material's alpha has no effect on the result.
        Assert.Equal(new Color(0x4F / 255f, 0xA3 / 255f, 0xA5 / 255f), new Color(color.r, color.g, color.b));
    }

    [Fact]
    public void TheSpeedTapesLabelsTakeItsTextColour()
    {
        using var session = new Session();
        session.StartWith(($"{Prefix}_Instrument_speed", "Enabled", "true"), ($"{Prefix}_Instrument_speed", "TextColor", "\"#FF0000\""));
        session.Host.Run(4f);
        // "#FF0000" must reach the "Current speed" label as pure red, Color(1, 0, 0).
        Assert.Equal(new Color(1f, 0f, 0f), HudObjects().First(o => o.name == "Current speed").GetComponent<Il2CppTMPro.TextMeshPro>().color);
    }
}

public class HudContactTests
{
    [Fact]
    public void LandingOnAStructureDrawsIronBootsSlipBallContactGeometryAndAttitude()
    {
        using var session = new Session();
        session.StartWith(
            ("RumbleFlightTrainer_Instrument_pitchLadder", "Enabled", "true"),
            ("RumbleFlightTrainer_Instrument_bankAngle", "Enabled", "true"));
        session.Host.Run(3.5f);
        session.Host.FetchDisc();
        // Landing on the disc, then riding it.
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, -3f, 1f);
        session.Host.OnDisc = true;
        session.Host.Frame();
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, 0f, 1f);
        // The player then rides the disc at (0, 0, 1) for a further Run(1f) before the contact
        // lines are checked.
        session.Host.Run(1f);

        var lines = GameHost.VisibleLines();
        Assert.Contains("Face outline", lines);
        Assert.Contains("Ball", lines);
        Assert.Contains("Feet", lines);
        Assert.Contains("Contact point", lines);
        Assert.Contains("Bank arc", lines);
        Assert.Contains("Box cross-section", lines);
        Assert.Contains(GameHost.VisibleTexts(), text => text.StartsWith("Approach angle: "));
        Assert.Contains(GameHost.VisibleTexts(), text => text.StartsWith("Rung label"));
        // The log must contain no HUD error from drawing these panels.
        Assert.DoesNotContain(session.Log, line => line.Contains("Flight HUD error"));

        // Stepping off keeps the panel for the last-contact hold, timed on the trace clock, then hides it.
        session.Host.OnDisc = false;
        session.Host.Disc.Rigidbody.linearVelocity = UnityEngine.Vector3.zero;
        // A short run straight after stepping off still shows the contact panel.
        session.Host.Run(0.2f);
        Assert.Contains("Face outline", GameHost.VisibleLines());
        // Simulated runs alone do not end the hold: the 1.1 s real sleep, followed by one more
        // short run, is what hides the panel.
        Thread.Sleep(1100);
        session.Host.Run(0.1f);
        Assert.DoesNotContain("Face outline", GameHost.VisibleLines());
    }

    [Fact]
    public void TheSlipBallShowsTheHoldTargetWithThePhysicsHudOff()
    {
        using var session = new Session();
        session.StartWith(
            ("RumbleFlightTrainer_PhysicsHud", "PhysicsHudEnabled", "false"),
            ("RumbleFlightTrainer_SlipBallHud", "SlipBallShowHoldTarget", "true"));
        session.Host.Run(3.5f);
        session.Host.FetchDisc();
        session.Host.OnDisc = true;
        // Ten frames of holding the disc at zero velocity while in contact produce the hold-target
        // ghost, even with the physics HUD turned off.
        for (int step = 0; step < 10; step++)
        {
            session.Host.HoldDisc(UnityEngine.Vector3.zero);
            session.Host.Frame();
        }
        Assert.Contains("Hold target ghost", GameHost.VisibleLines());
    }
}

public class HudLossTests
{
    /// <summary>
    /// The null-forgiving root throws if the HUD is absent. Only activeInHierarchy is checked, so
    /// objects without lines count too.
    /// </summary>
    private static bool Shown(string name) => Session.HudRoot()!.GetComponentsInChildren<Transform>()
        .Any(o => o.name == name && o.gameObject.activeInHierarchy);

    [Fact]
    public void SteppingOffShowsTheLostContactAndABreakUnderThePlayerShowsWhyItBroke()
    {
        using var session = new Session();
        session.Start();
        session.Host.Run(3.5f);
        session.Host.FetchDisc();
        session.Host.OnDisc = true;
        session.Host.Run(0.2f);
        session.Host.OnDisc = false;
        // Stepping off after 0.2 on the disc gives "Lost Contact" within one short run.
        session.Host.Run(0.1f);
        Assert.Contains("Contact status: Lost Contact", GameHost.VisibleTexts());
        Assert.True(Shown("Lost contact"));

        session.Host.OnDisc = true;
        session.Host.BreakDisc = true;
        // The break is set during a single frame in contact, and the next frame off the disc
        // reports it, with the broken outline shown.
        session.Host.Frame();
        session.Host.OnDisc = false;
        session.Host.Frame();
        Assert.Contains(GameHost.VisibleTexts(), text => text.StartsWith("Contact status: Structure Broke, "));
        Assert.True(Shown("Broken structure outline"));
    }
}

public class HudHeldTests
{
    [Fact]
    public void AHeldStructureGetsItsMarkerPredictedPathAndBoxPreview()
    {
        using var session = new Session();
        session.StartWith(
            ("RumbleFlightTrainer_Instrument_flightPath", "HeldShowPredictedPath", "true"),
            ("RumbleFlightTrainer_Instrument_velocity", "HeldShowReticle", "true"));
        session.Host.Run(3.5f);
        // No box preview exists before a disc is fetched and held.
        Assert.DoesNotContain("Box edge", GameHost.VisibleLines());

        session.Host.FetchDisc();
        session.Host.PlayerVelocity = new UnityEngine.Vector3(0f, 0f, 2f);
        // The disc is held for 20 frames at the player's own velocity, (0, 0, 2).
        for (int step = 0; step < 20; step++)
        {
            session.Host.HoldDisc(new UnityEngine.Vector3(0f, 0f, 2f));
            session.Host.Frame();
        }
        var lines = GameHost.VisibleLines();
        Assert.Contains("Held structure marker", lines);
        Assert.Contains("Box edge", lines);
        // At least one predicted path must be visible, since the held structure's path is enabled
        // in this test.
        Assert.True(lines.Count(name => name == "Predicted path") >= 1);
    }
}

public class HudFlickTests
{
    /// <summary>
    /// Shared by both halves of the flick test, so the same Run, fetch and ten-frame flick at (0,
    /// 2, 6) are compared with the display on and then off.
    /// </summary>
    private static List<string> FlickFor(Session session)
    {
        session.Host.Run(3.5f);
        session.Host.FetchDisc();
        for (int step = 0; step < 10; step++)
        {
            session.Host.FlickDisc(new UnityEngine.Vector3(0f, 2f, 6f));
            session.Host.Frame();
        }
        return GameHost.VisibleLines();
    }

    [Fact]
    public void AFlickShowsItsAxesOnlyWhileTheFlickDisplayIsOn()
    {
        using var session = new Session();
        session.Start();
        var lines = FlickFor(session);
        Assert.Contains("Axis", lines);
        Assert.Contains("Structure roll tick", lines);

        // Once the flick's steps stop, its display goes.
        session.Host.Run(0.2f);
        Assert.DoesNotContain("Structure roll tick", GameHost.VisibleLines());

        // The config is edited between Quit and Restart, and the same session then starts again
        // with the flick display disabled.
        session.Quit();
        GameHost.EditConfig("RumbleFlightTrainer_FlickDisplay", "FlickDisplayEnabled", "false");
        GameHost.Restart();
        session.Start();
        Assert.DoesNotContain("Structure roll tick", FlickFor(session));
    }
}

public class HudHitWarningTests
{
    /// <summary>
    /// Any enabled, active line counts whose red is about 1 and green about 0x2A/255, both within
    /// 0.01; blue is not checked.
    /// </summary>
    private static bool WarningDrawn() => Session.HudRoot()!.GetComponentsInChildren<LineRenderer>()
        .Where(line => line.enabled && line.gameObject.activeInHierarchy)
        .Select(line => line.sharedMaterial.GetColor("_Color"))
        .Any(color => Mathf.Abs(color.r - 1f) < 0.01f && Mathf.Abs(color.g - 0x2A / 255f) < 0.01f);

    [Fact]
    public void AHeldStructureHeadingForThePlayerIsOutlinedInTheWarningColour()
    {
        using var session = new Session();
        session.Start();
        session.Host.Run(3.5f);
        session.Host.FetchDisc();
        var disc = session.Host.Disc;
        // Gravity is turned off so the disc stays where it is placed relative to the player for
        // the held frames.
        disc.Rigidbody.useGravity = false;

        // Held while moving away: no warning.
        disc.transform.position = session.Host.PlayerBody.position + new UnityEngine.Vector3(0f, 0.3f, 1.5f);
        for (int step = 0; step < 3; step++)
        {
            session.Host.HoldDisc(new UnityEngine.Vector3(0f, 0f, 3f));
            session.Host.Frame();
        }
        Assert.False(WarningDrawn());

        // Sent at the player: the warning outline appears before it arrives.
        disc.transform.position = session.Host.PlayerBody.position + new UnityEngine.Vector3(0f, 0.3f, 1.5f);
        for (int step = 0; step < 3; step++)
        {
            session.Host.HoldDisc(new UnityEngine.Vector3(0f, 0f, -6f));
            session.Host.Frame();
        }
        Assert.True(WarningDrawn());
    }
}
