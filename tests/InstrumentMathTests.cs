/*
 * Checks the pure HUD math against hand-worked values: colour parsing, the elevation bar and its
 * probe, the bank scale, hit scoring, flick angles, the altitude tape and heading. Each call takes
 * plain numbers or vectors and needs no game session, so the tests can run in any order.
 */
using System.Numerics;
using RumbleFlightTrainer;
using Xunit;

public class InstrumentMathTests
{
    [Fact]
    public void HudRgbParsesHexAndLegacyNames()
    {
        // Surrounding spaces are trimmed and hex digits are read in either case, but ToString
        // writes them back in upper case.
        Assert.True(HudRgb.TryParse(" #ffBF00 ", out var amber));
        Assert.Equal(new HudRgb(255, 191, 0), amber);
        Assert.Equal("#FFBF00", amber.ToString());
        // Only the six-digit form is accepted: the three-digit shorthand and an eight-digit value
        // with alpha are both rejected.
        Assert.False(HudRgb.TryParse("#FFF", out _));
        Assert.False(HudRgb.TryParse("FFBF00AA", out _));
        Assert.False(HudRgb.TryParse(null, out _));

        Assert.Equal(new HudRgb(0, 128, 255), HudRgb.FromLegacyPreset("blue"));
        // Legacy presets are looked up by name, so a numeric string or a name that is not a preset
        // gives null rather than a colour.
        Assert.Null(HudRgb.FromLegacyPreset("42"));
        Assert.Null(HudRgb.FromLegacyPreset("Purple"));
    }

    [Fact]
    public void ElevationBarPlacesAndClampsValues()
    {
        // Reading 2.5 lies a quarter of the way through 0 to 10, and a quarter of the way along
        // -0.15 to 0.15 is -0.075.
        Assert.Equal(-0.075f, ElevationMarkers.BarPosition(2.5f, 0f, 10f, 0.15f)!.Value, 5);
        Assert.Equal(0.15f, ElevationMarkers.BarPosition(99f, 0f, 10f, 0.15f)!.Value, 5);
        Assert.Null(ElevationMarkers.BarPosition(null, 0f, 10f, 0.15f));
        // An empty range, where the minimum equals the maximum, gives null instead of dividing by
        // zero.
        Assert.Null(ElevationMarkers.BarPosition(5f, 10f, 10f, 0.15f));
        Assert.Null(ElevationMarkers.BarPosition(float.NaN, 0f, 10f, 0.15f));
    }

    [Fact]
    public void ElevationProbeFindsTheRegionEdge()
    {
        // The probe steps up from 1 m while the predicate holds, and stops within one probe
        // precision below the edge at 4.3 m.
        var up = ElevationMarkers.FindLimit(1f, 1, y => y < 4.3f);
        Assert.InRange(up!.Value, 4.3f - ElevationMarkers.ProbePrecisionMeters, 4.3f);
        var down = ElevationMarkers.FindLimit(1f, -1, y => y > -2f);
        Assert.InRange(down!.Value, -2f, -2f + ElevationMarkers.ProbePrecisionMeters);
        // A start outside the region and a region with no edge both give null.
        Assert.Null(ElevationMarkers.FindLimit(5f, 1, y => y < 4f));
        Assert.Null(ElevationMarkers.FindLimit(0f, 1, _ => true));
        // Cells are found by flooring, so -0.5 lands in cell -1 and 2.9 in cell 2.
        Assert.Equal((-1, 2), ElevationMarkers.ProbeCell(-0.5f, 2.9f));
    }

    [Fact]
    public void BankScaleHoldsThePointerAtItsLimit()
    {
        var level = BankScaleGeometry.Point(0f, 0.2f);
        Assert.Equal(Vector2.Zero, level);
        // At 90 degrees both coordinates equal the 0.2 radius.
        var side = BankScaleGeometry.Point(90f, 0.2f);
        Assert.Equal(0.2f, side.X, 5);
        Assert.Equal(0.2f, side.Y, 5);

        // A bank of 80 degrees is off the scale and is drawn as the 60-degree pointer, which is
        // the last bank still on the scale.
        var (held, offScale) = BankScaleGeometry.Pointer(80f, 0.2f);
        var (limit, atLimit) = BankScaleGeometry.Pointer(60f, 0.2f);
        Assert.True(offScale);
        Assert.False(atLimit);
        Assert.Equal(limit, held);
        // The pointer's first and last points are the same, which closes its outline.
        Assert.Equal(held[0], held[^1]);

        // A tick at 30 degrees is long and one at 20 degrees is short.
        var (outer, inner) = BankScaleGeometry.Tick(30f, 0.2f);
        Assert.Equal(BankScaleGeometry.LongTick, Vector2.Distance(outer, inner), 5);
        (outer, inner) = BankScaleGeometry.Tick(20f, 0.2f);
        Assert.Equal(BankScaleGeometry.ShortTick, Vector2.Distance(outer, inner), 5);
    }

    [Fact]
    public void HitScoreWeighsStructureSpeedByTier()
    {
        // The two vectors are perpendicular, so the angle between them is 90 degrees.
        var score = PlayerHitScore.Measure(new Vector3(4, 0, 0), new Vector3(0, 3, 0), 2, 5f, 1f)!;
        Assert.Equal(0.5f, score.Multiplier!.Value, 5);
        Assert.Equal(90f, score.AngleDegrees!.Value, 3);
        var still = PlayerHitScore.Measure(Vector3.Zero, Vector3.Zero, 1, 2f, null)!;
        Assert.Equal(0.5f, still.Multiplier);
        // A zero vector has no direction, so no angle is reported, although a multiplier still is.
        Assert.Null(still.AngleDegrees);
        Assert.Null(PlayerHitScore.Measure(Vector3.Zero, Vector3.Zero, 0, 2f, null)!.Multiplier);
        // A non-finite input gives no score at all.
        Assert.Null(PlayerHitScore.Measure(Vector3.Zero, Vector3.Zero, 1, float.NaN, null));
    }

    [Fact]
    public void FlickDeltaAngleTakesTheShortWay()
    {
        // Going from 350 to 10 degrees is +20 the short way round, not -340. An exact half turn
        // comes out as +180.
        Assert.Equal(20f, FlickControl.DeltaAngle(350f, 10f), 4);
        Assert.Equal(-20f, FlickControl.DeltaAngle(10f, 350f), 4);
        Assert.Equal(180f, FlickControl.DeltaAngle(0f, 180f), 4);
    }
}

public class TapeAndHeadingTests
{
    [Fact]
    public void AltitudeTapeTicksFollowTheWindow()
    {
        var scale = FighterAltitudeTape.MetresPerTickFor(0.416f);
        var top = FighterAltitudeTape.GetTick(102.4, 12, scale)!.Value;
        Assert.Equal(108, top.AltitudeMeters);
        // The tick's height is its distance from the current altitude, 108 - 102.4 = 5.6 m,
        // multiplied by the scale.
        Assert.Equal(5.6f * scale, top.Y, 4);
        Assert.False(top.Major);
        Assert.True(FighterAltitudeTape.GetTick(102.4, 9, scale)!.Value.Major);
        Assert.Null(FighterAltitudeTape.GetTick(102.4, 0, scale));
        Assert.NotNull(FighterAltitudeTape.GetTick(102.0, 0, scale));
        Assert.Null(FighterAltitudeTape.GetTick(double.NaN, 3, scale));
        Assert.Null(FighterAltitudeTape.GetTick(1, -1, scale));
        // The ticks carry on below zero altitude.
        Assert.True(FighterAltitudeTape.GetTick(-10.0, 6, scale)!.Value.Major);
    }

    [Fact]
    public void AltitudeReadoutsFormatCompactly()
    {
        // A tiny negative value is shown as "0.0", not "-0.0", and values above 999.9 switch to
        // scientific form.
        Assert.Equal("0.0", FighterAltitudeTape.FormatIndex(-0.04f));
        Assert.Equal("999.9", FighterAltitudeTape.FormatIndex(999.9f));
        Assert.Equal("1.2E+3", FighterAltitudeTape.FormatIndex(1234.5f));
        Assert.Equal("—", FighterAltitudeTape.FormatIndex(null));
        Assert.Equal("—", FighterAltitudeTape.FormatIndex(float.PositiveInfinity));
        Assert.Equal("0", FighterAltitudeTape.FormatTick(-0.0));
        Assert.Equal("999", FighterAltitudeTape.FormatTick(999));
        Assert.Equal("1.5E+3", FighterAltitudeTape.FormatTick(1500));
    }

    [Fact]
    public void HeadingReadsBearingAndCompassSector()
    {
        // Bearings are measured clockwise, so a vector along +X reads 90 degrees and one along -X
        // reads 270.
        Assert.Equal(90f, FighterHeading.Bearing(1f, 0f, null)!.Value, 3);
        Assert.Equal(270f, FighterHeading.Bearing(-1f, 0f, null)!.Value, 3);
        // A zero-length or non-finite vector keeps the fallback bearing that is passed in.
        Assert.Equal(12f, FighterHeading.Bearing(0f, 0f, 12f));
        Assert.Equal(12f, FighterHeading.Bearing(float.NaN, 1f, 12f));
        // 359.6 rounds up to 360, which is shown as 0°.
        Assert.Equal("0°", FighterHeading.Format(359.6f));
        Assert.Equal("N", FighterHeading.Direction(350f));
        Assert.Equal("SW", FighterHeading.Direction(225f));
        // The half span is atan(0.5 / 0.5) = 45 degrees. A nonzero third argument, 60, gives half
        // of itself, 30.
        Assert.Equal(45f, FighterHeading.HalfSpan(0.5f, 0.5f, 0f), 3);
        Assert.Equal(30f, FighterHeading.HalfSpan(0.5f, 0.5f, 60f));
        Assert.Equal(0.5f, FighterHeading.MarkX(45f, 45f, 0.5f), 4);
    }
}
