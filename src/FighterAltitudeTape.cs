/*
 * Builds the numbers an altitude tape needs: tick marks in a 12 m window around the current
 * altitude, the layout of the index readout's text inside its box, and the readout and tick label
 * strings. Callers ask for each tick with GetTick, one slot at a time, and pass the tape scale
 * from MetresPerTickFor. FitReadout turns the measured sizes of the value and unit text into box
 * edges and text centres. SpeedTapeStyle gathers the settings for drawing the speed tape into one
 * immutable value.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace RumbleFlightTrainer
{
    internal static class FighterAltitudeTape
    {
        /// <summary>Full tape length in metres.</summary>
        public static readonly HudFloatSetting Length = new(0.416f, 0.1f, 0.6f);

        /// <summary>Tick half-window in metres (6m each side, 12m total).</summary>
        private const int HalfWindowMeters = 6;

        /// <summary>Number of ticks across the fixed 12m window.</summary>
        public const int TickCount = HalfWindowMeters * 2 + 1;

        /// <summary>A tick is tall when its altitude is a whole multiple of this.</summary>
        private const int MajorIntervalMeters = 5;

        /// <summary>How many ticks can be tall and named at once.</summary>
        public const int MajorLabelCount = 3;

        /// <summary>Digits in the compact altitude readout.</summary>
        public const int CompactReadoutDigits = 3;

        /// <summary>Characters the compact readout is laid out for: the digits, then the tenths and their
        /// point.</summary>
        public const int CompactReadoutLength = CompactReadoutDigits + 2;

        /// <summary>Where the index's box ends.</summary>
        private const float IndexBoxRight = -0.015f;

        /// <summary>The gap between the value text and the unit text.</summary>
        private const float ReadoutGap = 0.006f;

        /// <summary>The padding the index text keeps from its box on each axis, before half the outlined
        /// stroke's width is added.</summary>
        private const float ReadoutPaddingX = 0.008f;
        private const float ReadoutPaddingY = 0.006f;

        /// <summary>
        /// How many metres each tick slot spans on a tape of <paramref name="lengthMeters"/>. Zero for a
        /// tape with no length, so that every tick stacks on the reference line instead of dividing by it.
        /// </summary>
        public static float MetresPerTickFor(float lengthMeters) => lengthMeters / (TickCount - 1);

        /// <summary>
        /// Y is the tick's offset along the tape from the index, in tape metres: its altitude
        /// difference times the tape scale.
        /// </summary>
        internal readonly record struct Tick(double AltitudeMeters, float Y, bool Major)
            : IEquatable<Tick>
        {
            public double AltitudeMeters { get; init; } = AltitudeMeters;
            public float Y { get; init; } = Y;
            public bool Major { get; init; } = Major;
        }

        /// <summary>
        /// How the index's text fits into its box: the box's two ends, the text's half-height and the
        /// horizontal centres of the value and unit blocks.
        /// </summary>
        internal readonly record struct Readout(float Left, float Right, float HalfHeight, float ValueX, float UnitX)
            : IEquatable<Readout>
        {
            /// <summary>
            /// Left already includes the horizontal padding past the value block. Right is always
            /// IndexBoxRight, whatever the text sizes.
            /// </summary>
            public float Left { get; init; } = Left;
            public float Right { get; init; } = Right;

            /// <summary>Half the taller block's height plus the vertical padding.</summary>
            public float HalfHeight { get; init; } = HalfHeight;

            /// <summary>The value block's horizontal centre.</summary>
            public float ValueX { get; init; } = ValueX;

            /// <summary>The unit block's horizontal centre.</summary>
            public float UnitX { get; init; } = UnitX;
        }

        /// <summary>
        /// Lays the text out from the box's fixed right end leftwards: padding, then the unit
        /// block, then the gap, then the value block, then padding again.
        /// </summary>
        public static Readout FitReadout(Vector2 valueSize, Vector2 unitSize, float outlinedStrokeWidth)
        {
            // Each padding grows by half the outlined stroke, so the text clears the box's drawn
            // edge as well as the plain padding.
            var padX = ReadoutPaddingX + outlinedStrokeWidth / 2f;
            var padY = ReadoutPaddingY + outlinedStrokeWidth / 2f;
            // The unit block's right edge.
            var span = IndexBoxRight - padX;
            var unitX = span - unitSize.X / 2f;
            // The value block's right edge, one gap left of the unit block.
            var right = span - unitSize.X - ReadoutGap;

            // Example with stroke 0.004, unit 0.02 wide and value 0.04 wide: padX is 0.010 and
            // span is -0.025. That gives unitX -0.035, right -0.051, ValueX -0.071 and Left
            // -0.101.
            return new Readout(
                Left: right - valueSize.X - padX,
                Right: IndexBoxRight,
                HalfHeight: MathF.Max(valueSize.Y, unitSize.Y) / 2f + padY,
                ValueX: right - valueSize.X / 2f,
                UnitX: unitX);
        }

        /// <summary>
        /// The tick nearest <paramref name="altitudeMeters"/>, taken from <paramref name="slot"/> counting
        /// up from the bottom of the tape. Null for a slot past the end of the tape, or for an altitude that
        /// is not finite or too large to snap to a whole metre.
        /// </summary>
        public static Tick? GetTick(double altitudeMeters, int slot, float metresPerTick)
        {
            // Casting slot to uint turns a negative slot into a large value, so a single
            // comparison rejects slots below 0 as well as those past the end.
            if (!double.IsFinite(altitudeMeters)
                || Math.Abs(altitudeMeters) >= 9.007199254740986e15
                || (uint)slot >= TickCount)
            {
                return null;
            }

            // Snapped down to a whole metre, then offset by the slot's distance from the centre.
            var tickAltitude = Math.Floor(altitudeMeters) + (slot - HalfWindowMeters);
            // Example at 102.4 m: slot 12 gives 102 + 6 = 108, with delta 5.6. On the default
            // 0.416 m tape the scale is 0.416 / 12 ≈ 0.0347, so Y ≈ 0.194.
            var deltaAltitude = tickAltitude - altitudeMeters;

            // Null once the tick lies more than HalfWindowMeters from the index.
            if (Math.Abs(deltaAltitude) > HalfWindowMeters)
            {
                // Only slot 0 ends up here, and only when the altitude has a fraction: at 102.4 m
                // its tick is 96 with delta -6.4. At a whole altitude all 13 slots return a tick.
                // A 12 m span holds at most three multiples of 5, which matches MajorLabelCount.
                // Negative multiples such as -10 give a remainder of -0, which equals 0, so they
                // are tall too.
                return null;
            }

            // Tall when the altitude is a whole multiple of MajorIntervalMeters
            return new Tick(
                AltitudeMeters: tickAltitude,
                Y: (float)deltaAltitude * metresPerTick,
                Major: tickAltitude % MajorIntervalMeters == 0);
        }

        /// <summary>
        /// The altitude inside the index, as a short numeral. Rounded to a tenth of a metre, so a level
        /// fighter reads "0.0" and not "-0.0"; a dash when there is no finite altitude.
        /// </summary>
        public static string FormatIndex(float? altitudeMeters)
        {
            if (altitudeMeters is not float altitude || !float.IsFinite(altitude))
            {
                // An em dash, for a null, NaN or infinite altitude.
                return "—";
            }

            // Math.Round without a MidpointRounding argument rounds halves to even.
            var rounded = Math.Round(altitude, 1);

            // Rounds to plain zero, or negative zero below the floor: both "0.0"
            if (rounded == 0d)
            {
                // On .NET Core 3.0 and later, "F1" prints negative zero as "-0.0". A value such as
                // -0.04 rounds to negative zero, and this returns it as "0.0" first.
                return "0.0";
            }

            // No rounded value lies between 999.9 and 1000.0, so the largest positive result in
            // fixed form is "999.9". That is five characters, the same as CompactReadoutLength.
            // From 1000.0 up the readout switches to exponent form, e.g. 1234.5 gives "1.2E+3".
            return rounded.ToString(Math.Abs(rounded) < 999.95 ? "F1" : "0.0E+0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A tick's own label: its whole number of metres below 1000 m, in exponent form above.
        /// </summary>
        public static string FormatTick(double altitudeMeters)
        {
            // Zero of either sign compares equal here, so a negative-zero tick prints "0" and not
            // "-0".
            if (altitudeMeters == 0d)
            {
                return "0";
            }

            // Example: 999 prints "999" and 1500 prints "1.5E+3".
            return altitudeMeters.ToString(Math.Abs(altitudeMeters) < 1000d ? "F0" : "0.0E+0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// How one fighter speed tape is drawn, as one immutable value, so that a preview is drawn with exactly
    /// the same code and the same style as the tape on the cockpit. Defaults are FlightInstrumentStyle's,
    /// and DefaultShowBox, DefaultShowScale and DefaultShowScaleLine are all on.
    /// </summary>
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

        /// <summary>
        /// The tape scale comes from FighterSpeedTape, not from FighterAltitudeTape.
        /// </summary>
        public float MetresPerTick => FighterSpeedTape.MetresPerTickFor(LengthMeters);
        public float HalfLength => LengthMeters / 2f;

        /// <summary>The outlined stroke's full width: the line plus its outline on each side.</summary>
        public float OutlinedStrokeWidth => LineThicknessMeters + 2f * LineOutlineThicknessMeters;

        /// <summary>The smallest of the value, unit and tick font sizes.</summary>
        public float SmallestFontSize => MathF.Min(ValueFontSize, MathF.Min(UnitFontSize, TickFontSize));
        /// <summary>
        /// ShowScale gates both the scale line and the connector, so turning it off hides both
        /// whatever ShowScaleLine and ShowBox say.
        /// </summary>
        public bool DrawScaleLine => ShowScale && ShowScaleLine;
        public bool DrawConnector => ShowScale && ShowBox;

        /// <summary>
        /// The cockpit's own style, and a preview's default: every setting at FlightInstrumentStyle's
        /// defaults, and all three booleans enabled.
        /// </summary>
        public static SpeedTapeStyle Default => new(
            LineThicknessMeters: FlightInstrumentStyle.LineThickness.Default,
            ValueFontSize: FlightInstrumentStyle.ValueFont.Default,
            UnitFontSize: FlightInstrumentStyle.UnitFont.Default,
            TickFontSize: FlightInstrumentStyle.TickFont.Default,
            ShowScaleLine: DefaultShowScaleLine,
            LineOutlineThicknessMeters: FlightInstrumentStyle.LineOutline.Default,
            TextOutlineWidth: FlightInstrumentStyle.TextOutline.Default,
            LineColor: FlightInstrumentStyle.Color,
            TextColor: FlightInstrumentStyle.Color,
            ShowBox: DefaultShowBox,
            ShowScale: DefaultShowScale,
            LengthMeters: FighterSpeedTape.Length.Default);
    }
}
