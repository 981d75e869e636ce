/*
 * Shared instrument defaults: line and outline widths, value, unit and tick font sizes, and one
 * color.
 */
namespace RumbleFlightTrainer;

internal static class FlightInstrumentStyle
{
    public static readonly HudFloatSetting LineThickness =
        new(.004f, .0005f, .008f);
    public static readonly HudFloatSetting LineOutline =
        new(.001f, 0, .004f);
    public static readonly HudFloatSetting TextOutline =
        new(1.00f, 0.00f, 2.00f);
    public static readonly HudFloatSetting ValueFont =
        new(12, 2, 20);
    public static readonly HudFloatSetting UnitFont =
        new(6, 2, 20);
    public static readonly HudFloatSetting TickFont =
        new(8, 2, 20);

    /// <summary>
    /// Pure green, the same value as the Green legacy preset.
    /// </summary>
    public static readonly HudRgb Color = new(0, 255, 0);
}
