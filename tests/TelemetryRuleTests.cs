using System.Numerics;
using RumbleFlightTrainer;
using Xunit;

public class TelemetryRuleTests
{
    [Fact]
    public void IronBootsAlignmentMeasuresTheFallTowardTheOrigin()
    {
        // Falling straight down onto an origin 1 m below the feet: angle 0, full speed toward it.
        var straight = IronBootsAlignment.Evaluate(new Vector3(0, -4, 0), new Vector3(0, 1, 0), Vector3.Zero, 0.5f, 0.5f)!.Value;
        Assert.Equal(0f, straight.AngleDegrees, 3);
        Assert.Equal(4f, straight.SpeedTowardOrigin, 3);
        Assert.True(straight.MeetsDownCutoff && straight.MeetsOriginCutoff);

        // Moving sideways past it: 90 degrees, not down.
        var sideways = IronBootsAlignment.Evaluate(new Vector3(2, 0, 0), new Vector3(0, 1, 0), Vector3.Zero, 0.5f, 0.5f)!.Value;
        Assert.Equal(90f, sideways.AngleDegrees, 3);
        Assert.False(sideways.MeetsDownCutoff);

        // No speed, no distance or a non-finite threshold give nothing.
        Assert.Null(IronBootsAlignment.Evaluate(Vector3.Zero, new Vector3(0, 1, 0), Vector3.Zero, 0.5f, 0.5f));
        Assert.Null(IronBootsAlignment.Evaluate(new Vector3(0, -4, 0), Vector3.Zero, Vector3.Zero, 0.5f, 0.5f));
        Assert.Null(IronBootsAlignment.Evaluate(new Vector3(0, -4, 0), new Vector3(0, 1, 0), Vector3.Zero, float.NaN, 0.5f));
    }

    [Fact]
    public void HitWarningSweepOpensTheWindowWhenBoxesMeet()
    {
        // Offset 2, extent 1, closing at 4 m/s: inside from 0.25 s to 0.75 s, cut by the 0.35 s horizon.
        Assert.True(FlightHitWarningSweep.TryOverlapWindow(new Vector3(2, 0, 0), Vector3.One, new Vector3(-4, 0, 0),
            out float enter, out float exit));
        Assert.Equal(0.25f, enter, 5);
        Assert.Equal(FlightHitWarningSweep.LookAheadSeconds, exit, 5);

        // Moving away, touching only, or a non-finite offset never opens it.
        Assert.False(FlightHitWarningSweep.TryOverlapWindow(new Vector3(2, 0, 0), Vector3.One, new Vector3(4, 0, 0), out _, out _));
        Assert.False(FlightHitWarningSweep.TryOverlapWindow(new Vector3(0, 1, 0), Vector3.One, new Vector3(-4, 0, 0), out _, out _));
        Assert.False(FlightHitWarningSweep.TryOverlapWindow(new Vector3(float.NaN, 0, 0), Vector3.One, new Vector3(-4, 0, 0), out _, out _));

        // A slow push up from below is resting support; a fast or sideways one is not.
        Assert.True(FlightHitWarningSweep.IsGentleSupport(Vector3.UnitY, new Vector3(0, 1, 0)));
        Assert.False(FlightHitWarningSweep.IsGentleSupport(Vector3.UnitY, new Vector3(0, 3, 0)));
        Assert.False(FlightHitWarningSweep.IsGentleSupport(Vector3.UnitX, new Vector3(0.5f, 0, 0)));
    }

    [Fact]
    public void HitWarningMotionIsTakenRelativeToThePlayer()
    {
        var motion = new HitWarningMotion(new Vector3(3, 0, 0), new Vector3(0, -10, 0), Vector3.Zero, 0f);
        Assert.Equal(new Vector3(0.3f, -0.05f, 0), motion.Displacement(0.1f));
        var relative = motion.RelativeTo(new Vector3(1, 0, 0), new Vector3(0, -10, 0));
        Assert.Equal(new Vector3(2, 0, 0), relative.VelocityAt(0.2f));
    }
}
