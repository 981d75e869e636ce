/*
 * Holds a reference level for height readings and the altitude tape's drawing style. Derived
 * values such as half length, outlined stroke width, smallest font size and which optional parts
 * to draw come from the stored fields.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RumbleFlightTrainer;

// A reference altitude that heights are measured from.
internal readonly record struct AltitudeDatum(float WorldY, string Label)
{
    public static AltitudeDatum WorldOrigin { get; } = new(0f, "World Y");

    /// <summary>
    /// Returns the reading minus the datum, or null when the reading is missing or either value is
    /// NaN or infinite; e.g. worldY 12.5 over WorldY 2 gives 10.5.
    /// </summary>
    public float? Height(float? worldY) =>
        worldY is { } y && float.IsFinite(y) && float.IsFinite(WorldY) ? y - WorldY : null;
}

internal readonly record struct AltitudeTapeStyle(
    float LineThicknessMeters,
    float LineOutlineThicknessMeters,
    HudRgb LineColor,
    HudRgb TextColor,
    float ValueFontSize,
    float UnitFontSize,
    float TickFontSize,
    float TextOutlineWidth,
    bool ShowBox,
    bool ShowScale,
    bool ShowScaleLine,
    float LengthMeters
)
{
    // Distance between adjacent major ticks at the chosen length.
    public float MetresPerTick => FighterAltitudeTape.MetresPerTickFor(LengthMeters);
    public float HalfLength => LengthMeters / 2f;

    /// <summary>
    /// The coloured stroke plus its outline on both sides; e.g. a 0.004 line with a 0.001 outline
    /// gives 0.006.
    /// </summary>
    public float OutlinedStrokeWidth =>
        LineThicknessMeters + 2f * LineOutlineThicknessMeters;

    public float SmallestFontSize =>
        MathF.Min(ValueFontSize, MathF.Min(UnitFontSize, TickFontSize));

    /// <summary>
    /// The scale line and the connector are drawn only while the scale itself is shown.
    /// </summary>
    public bool DrawScaleLine => ShowScale && ShowScaleLine;

    public bool DrawConnector => ShowScale && ShowBox;
}
