/*
 * Computes the geometry and labels of a speed tape. GetTick places thirteen integer-speed ticks
 * around the current speed, FitReadout sizes the boxed numeric readout from measured text sizes,
 * and the two Format methods produce the readout and tick text. ConvertLegacyOffset turns an old
 * x/y offset into one relative to the speed panel anchor. All members are static and share only
 * constants and one length setting.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

internal static partial class FighterSpeedTape
{
    public static readonly HudFloatSetting Length = new(0.416f, 0.100f, 0.600f);
    public const float MetresPerTick = 0.018f;
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const int HalfWindowMps = 6;
#endif
    /// <summary>
    /// Thirteen slots: six below the current integer speed, that speed itself, and six above.
    /// </summary>
    public const int TickCount = (HalfWindowMps * 2) + 1;
    public const float HalfHeight = HalfWindowMps * MetresPerTick;
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const int MajorIntervalMps = 5;
#endif
    /// <summary>
    /// 13 / 5 + 1 = 3, the most multiples of five that thirteen consecutive integers can contain.
    /// </summary>
    public const int MajorLabelCount = TickCount / MajorIntervalMps + 1;
    public const int CompactReadoutDigits = 3;
    public const int CompactReadoutLength = CompactReadoutDigits + 1;
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const float IndexBoxLeft = 0.015f;
#endif
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const float ReadoutGap = 0.006f;
#endif
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const float ReadoutPaddingX = 0.008f;
#endif
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    const float ReadoutPaddingY = 0.006f;
#endif

#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    public static Vector3 ConvertLegacyOffset(float x, float y, Vector3 mainHudOffset)
    {
        // Non-finite legacy values count as zero, so a corrupt axis cannot poison the resulting
        // offset.
        float LegacyAxis(float value) => float.IsFinite(value) ? value : 0f;
        var defaultCenter = new Vector3(-0.32f + LegacyAxis(x), LegacyAxis(y), 0f);
        return mainHudOffset + defaultCenter - HudInstrumentCatalog.Speed.PanelAnchor.Value;
    }
#endif
    /// <summary>
    /// Spreads the tape length over twelve gaps between thirteen ticks; the default 0.416 gives
    /// about 0.0347 per tick.
    /// </summary>
    public static float MetresPerTickFor(float lengthMeters) => lengthMeters / (TickCount - 1);
    internal readonly record struct Tick(double SpeedMps, float Y, bool Major);

#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    internal readonly record struct Readout(float Left, float Right, float HalfHeight, float ValueX, float UnitX);
#endif
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    public static Readout FitReadout(Vector2 valueSize, Vector2 unitSize, float outlinedStrokeWidth)
    {
        // Half the outline stroke is added to the padding so the stroke stays outside the text.
        // Example: stroke 0.004 with value width 0.03 and unit width 0.02 gives inkLeft 0.025,
        // unit start 0.061, Right 0.091, ValueX 0.040 and UnitX 0.071.
        var paddingX = ReadoutPaddingX + (outlinedStrokeWidth / 2f);
        float verticalHalfStroke = (outlinedStrokeWidth / 2f) + ReadoutPaddingY;
        var inkLeft = IndexBoxLeft + paddingX;
        float unitInkStart = inkLeft + valueSize.X + ReadoutGap;
        float left = IndexBoxLeft;
        return new Readout(left, unitInkStart + unitSize.X + paddingX, MathF.Max(valueSize.Y, unitSize.Y) / 2f + verticalHalfStroke, inkLeft + (valueSize.X / 2f), unitInkStart + (unitSize.X / 2f));
    }
#endif

#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    public static Tick? GetTick(
        double speedMps,
        int slot,
        float metresPerTick = MetresPerTick)
    {
        // Reject speeds whose tick values would exceed the exactly representable integer range.
        if (!double.IsFinite(speedMps)
            || speedMps < 0d
            || speedMps >= (double)((1L << 53) - HalfWindowMps)
            || slot < 0
            || slot >= TickCount)
            return null;

        // Example: speed 12.4 at slot 12 gives tick 18 with delta 5.6. At slot 0 it gives tick 6
        // with delta -6.4, which the window check below drops.
        double tickSpeed = Math.Floor(speedMps) + (slot - HalfWindowMps);
        double displayedDelta = tickSpeed - speedMps;
        if (tickSpeed < 0d || Math.Abs(displayedDelta) > HalfWindowMps)
            return null;

        return new Tick(
            SpeedMps: tickSpeed,
            Y: (float)displayedDelta * metresPerTick,
            Major: tickSpeed % MajorIntervalMps == 0d);
    }
#endif

    /// <summary>
    /// The 999.95 cut-off switches format before F1 would round up to the longer "1000.0".
    /// </summary>
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    public static string FormatIndex(double? speedMps)
        => speedMps is double value
            ? value.ToString(value < 999.95d ? "F1" : "0.0E+0", System.Globalization.CultureInfo.InvariantCulture)
            : "—";
#endif

    /// <summary>
    /// Tick labels switch to scientific notation at 1000.
    /// </summary>
#if REPEATED_COPY // built from FighterSpeedTape.Layout.cs
    public static string FormatTick(double speedMps)
        => speedMps.ToString(speedMps < 1000d ? "F0" : "0.0E+0", System.Globalization.CultureInfo.InvariantCulture);
#endif
}
