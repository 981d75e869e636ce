namespace RumbleFlightTrainer;

/// <summary>
/// Line, text and colour settings shared by the HUD instruments.
/// </summary>
internal static class FlightInstrumentStyle
{
    /// <summary>
    /// Vector-line thickness in metres; 4 mm by default.
    /// </summary>
    public static readonly HudFloatSetting LineThickness = new(0.004f, 0.0005f, 0.008f);

    /// <summary>
    /// Vector-line outline width in metres.
    /// </summary>
    public static readonly HudFloatSetting LineOutline = new(0.001f, 0f, 0.004f);

    /// <summary>
    /// Text outline radius; 1 by default.
    /// </summary>
    public static readonly HudFloatSetting TextOutline = new(1f, 0f, 2f);

    /// <summary>
    /// Readout value font size.
    /// </summary>
    public static readonly HudFloatSetting ValueFont = new(12f, 2f, 20f);

    /// <summary>
    /// Unit label font size.
    /// </summary>
    public static readonly HudFloatSetting UnitFont = new(6f, 2f, 20f);

    /// <summary>
    /// Tick label font size.
    /// </summary>
    public static readonly HudFloatSetting TickFont = new(8f, 2f, 20f);

    /// <summary>Instrument green.</summary>
    public static readonly HudRgb Color = new(0, 255, 0);
}
