using System;
using System.Globalization;
using MelonLoader;
using System.Numerics;
using System.Text.Json;
using Il2CppTMPro;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace RumbleFlightTrainer
{
    // Rendering style of the speed tape.
#if REPEATED_COPY // built from FighterAltitudeTape.cs
    internal readonly record struct SpeedTapeStyle(
        float LineThicknessMeters,
        float ValueFontSize,
        float UnitFontSize,
        float TickFontSize,
        bool ShowScaleLine,
        float LineOutlineThicknessMeters,
        float TextOutlineWidth,
        HudRgb LineColor,
        HudRgb TextColor,
        bool ShowBox,
        bool ShowScale,
        float LengthMeters)
    {
        public const bool DefaultShowBox = true;
        public const bool DefaultShowScale = true;
        public const bool DefaultShowScaleLine = true;

        // Metres of tape corresponding to one tick slot, from the tape length.
        public float MetresPerTick => FighterSpeedTape.MetresPerTickFor(LengthMeters);

        // Half of the tape length.
        public float HalfLength => LengthMeters / 2f;

        // LineThicknessMeters + twice the outline.
        public float OutlinedStrokeWidth => LineThicknessMeters + 2f * LineOutlineThicknessMeters;

        // Smallest of value/unit/tick font sizes.
        public float SmallestFontSize => MathF.Min(
            ValueFontSize,
            MathF.Min(UnitFontSize, TickFontSize));

        // ShowScaleLine && ShowScale.
        public bool DrawScaleLine => ShowScale && ShowScaleLine;

        // ShowScale && ShowBox -- the connector's enable flag.
        public bool DrawConnector => ShowScale && ShowBox;

        /// <summary>
        /// Value and text share one default colour, and the scale line is on by default.
        /// </summary>
        public static SpeedTapeStyle Default => new(
            FlightInstrumentStyle.LineThickness.Default,
            FlightInstrumentStyle.ValueFont.Default,
            FlightInstrumentStyle.UnitFont.Default,
            FlightInstrumentStyle.TickFont.Default,
            true,
            FlightInstrumentStyle.LineOutline.Default,
            FlightInstrumentStyle.TextOutline.Default,
            FlightInstrumentStyle.Color,
            FlightInstrumentStyle.Color,
            DefaultShowBox,
            DefaultShowScale,
            FighterSpeedTape.Length.Default);
    }
#endif

    // Speed tape layout. All values here are constants or pure arithmetic.
    internal static partial class FighterSpeedTape
    {
        // Default metres of tape corresponding to one tick slot.
#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const float MetresPerTick = 0.018f;
#endif

        // Speed window below and above the current value, includes the edge
        // ticks.
        private const int HalfWindowMps = 6;

        // Visible tick count; the centre slot is the current value.
#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const int TickCount = 13;
#endif

#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const float HalfHeight = 0.108f;
#endif

        private const int MajorIntervalMps = 5;

#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const int MajorLabelCount = 3;
#endif

#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const int CompactReadoutDigits = 3;
#endif
#if REPEATED_COPY // built from FighterSpeedTape.cs
        public const int CompactReadoutLength = CompactReadoutDigits + 1;
#endif

        // Speed readout box placement and padding.
        private const float IndexBoxLeft = 0.015f;
        /// <summary>
        /// This gap is added only between the value and unit labels, never at the box edges.
        /// </summary>
        private const float ReadoutGap = 0.006f;
        private const float ReadoutPaddingX = 0.008f;
        private const float ReadoutPaddingY = 0.006f;

        // Converts a legacy "x,y" offset to one relative to the panel anchor;
        // axis values outside +/-0.5 count as zero.
        public static Vector3 ConvertLegacyOffset(float x, float y, Vector3 mainHudOffset)
        {
            // Out-of-range values become zero rather than being clamped. NaN fails both
            // comparisons, so it also becomes zero.
            static float LegacyAxis(float value) =>
                value is >= -0.5f and <= 0.5f ? value : 0f;
            return mainHudOffset
                + new Vector3(-0.32f + LegacyAxis(x), LegacyAxis(y), 0f)
                - HudInstrumentCatalog.Speed.PanelAnchor.Value;
        }

        // Configurable tape length.
#if REPEATED_COPY // built from FighterSpeedTape.cs
        public static readonly HudFloatSetting Length = new(0.416f, 0.1f, 0.6f);
#endif

        // Metres per tick slot for a tape length.
#if REPEATED_COPY // built from FighterSpeedTape.cs
        public static float MetresPerTickFor(float lengthMeters) =>
            lengthMeters / 12f;
#endif

        // One displayed tick: a tape value (integer metres per second) and
        // its height on the localized tape.
#if REPEATED_COPY // built from FighterSpeedTape.cs
        internal readonly record struct Tick(double SpeedMps, float Y, bool Major);
#endif

        // Index placement. The sprite X range is [Left, Right], HalfHeight the
        // box's half height, and the two Xs the centres of the value and unit
        // labels.
        internal readonly record struct Readout(
            float Left,
            float Right,
            float HalfHeight,
            float ValueX,
            float UnitX);

        // Fits the exact value/unit text ink plus library outline headroom.
        // Padding plus half the measured stroke reserves its full extent
        // outside the sprite rectangle, never its centerline inset.
        public static Readout FitReadout(
            Vector2 valueSize,
            Vector2 unitSize,
            float outlinedStrokeWidth)
        {
            // With a stroke of 0.004 the padding is 0.010, so valueX is 0.025. A value width of
            // 0.05 puts unitX at 0.081, and a unit width of 0.03 gives Right = 0.121.
            float horizontalPadding = ReadoutPaddingX + outlinedStrokeWidth / 2f;
            float verticalPadding = ReadoutPaddingY + outlinedStrokeWidth / 2f;
            float valueX = IndexBoxLeft + horizontalPadding;
            float unitX = valueX + valueSize.X + ReadoutGap;
            // ValueX and UnitX are the label centres, while valueX and unitX above are their left
            // edges.
            return new Readout(
                Left: IndexBoxLeft,
                Right: unitX + unitSize.X + horizontalPadding,
                HalfHeight: MathF.Max(valueSize.Y, unitSize.Y) / 2f + verticalPadding,
                ValueX: valueX + valueSize.X / 2f,
                UnitX: unitX + unitSize.X / 2f);
        }

        // Which tape value sits at one of the 13 slots (0 at the bottom, 6
        // the centre), or null for a slot with no tape value (negative
        // speed, non-finite or too large input, slot out of range).
        public static Tick? GetTick(
            double speedMps,
            int slot,
            float metresPerTick = MetresPerTick)
        {
            // Casting slot to uint folds negative slots into the same upper-bound check, because
            // they wrap to large unsigned values.
            if (!double.IsFinite(speedMps) || speedMps < 0d ||
                speedMps >= 9007199254740986d ||
                (uint)slot >= TickCount)
            {
                return null;
            }
            // The centre slot (6) carries the floored speed, so for speed 12.4 slot 0 gives 6,
            // slot 6 gives 12 and slot 12 gives 18.
            double speedValue = Math.Floor(speedMps) + (slot - HalfWindowMps);
            double offset = speedValue - speedMps;
            // A fractional speed pushes the bottom slot out of the window: 12.4 at slot 0 has
            // offset -6.4 and is dropped. Near zero the low slots go negative, so 2.5 at slot 0
            // gives -4 and returns null.
            if (speedValue < 0d || Math.Abs(offset) > HalfWindowMps)
            {
                return null;
            }
            // Y is signed, below centre for slower values. Speed 12.4 at slot 12 has offset 5.6,
            // giving Y = 5.6 * 0.018 = 0.1008 with the default spacing.
            return new Tick(
                speedValue,
                (float)offset * metresPerTick,
                speedValue % MajorIntervalMps == 0d);
        }

        // Pilot-facing IAS readout text, shared by the tape's fixed label.
        public static string FormatTick(double speedMps) =>
            speedMps.ToString(
                speedMps < 1000d ? "F0" : "0.0E+0",
                CultureInfo.InvariantCulture);

        // Readout text with one decimal; a dash when there is no speed.
        public static string FormatIndex(double? speedMps) =>
            speedMps is { } speed
                ? speed.ToString(
                    speed < 999.95d ? "F1" : "0.0E+0",
                    CultureInfo.InvariantCulture)
                : "—";
    }
}
