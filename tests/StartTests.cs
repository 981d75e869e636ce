using HarmonyLib;
using RumbleFlightTrainer;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void HudOpensAfterThreeStableSecondsInTheGymAndF8TurnsItOff()
    {
        using var session = new Session();
        session.Start();
        session.Host.Run(2.8f);
        Assert.Null(Session.HudRoot());

        session.Host.Run(0.4f);
        Assert.True(Session.HudRoot() is { activeSelf: true });
        Assert.NotEmpty(RumbleFlightTrainer.Example.GameHost.VisibleLines());

        session.Host.Press(keyboard => keyboard.f8Key);
        session.Host.Frame();
        Assert.Null(Session.HudRoot());
        session.Host.Run(4f);
        Assert.Null(Session.HudRoot());

        // Another scene stops nothing further and the next trainer map waits its own 3 s.
        session.Host.Press(keyboard => keyboard.f8Key);
        session.Host.LoadMap("Park");
        session.Host.Run(1f);
        Assert.Null(Session.HudRoot());
        session.Host.Run(2.5f);
        Assert.NotNull(Session.HudRoot());
        session.Host.LoadMap("Lobby");
        session.Host.Run(4f);
        Assert.Null(Session.HudRoot());
    }

    private static bool failDraw;
    private static bool FailingDraw() => failDraw ? throw new InvalidOperationException("draw failed") : true;

    [Fact]
    public void FewerThanThreeErrorsInAMinuteRestartTheHudAndThreeSwitchItOffUntilF8()
    {
        using var session = new Session();
        var harmony = new Harmony("tests.failing-draw");
        harmony.Patch(AccessTools.Method(typeof(FlightHudView), nameof(FlightHudView.Draw)),
            prefix: new HarmonyMethod(typeof(StartTests), nameof(FailingDraw)));
        try
        {
            session.Start();
            session.Host.Run(3.5f);
            int Warnings(string text) => session.Log.Count(line => line.Contains(text));

            // Two errors: each restarts the HUD, which is drawn again once the fault is gone.
            failDraw = true;
            while (Warnings("restarting the HUD") < 2)
                session.Host.Frame();
            failDraw = false;
            session.Host.Run(0.5f);
            Assert.True(Session.HudRoot() is { activeSelf: true });

            // A minute later the old errors no longer count: one more only restarts it.
            session.Host.Run(61f);
            failDraw = true;
            while (Warnings("restarting the HUD") < 3)
                session.Host.Frame();
            Assert.Equal(0, Warnings("disabled after"));

            // Two more within the minute make three: the HUD stays off, even with the fault gone.
            while (Warnings("disabled after") == 0)
                session.Host.Frame();
            failDraw = false;
            session.Host.Run(5f);
            Assert.Null(Session.HudRoot());

            session.Host.Press(keyboard => keyboard.f8Key);
            session.Host.Run(1f);
            Assert.True(Session.HudRoot() is { activeSelf: true });
        }
        finally
        {
            failDraw = false;
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
