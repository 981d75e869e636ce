/*
 * Holds immutable display settings for a heading tape: text and compass-label styles, tick and
 * line sizing, line color, offsets, width and angular span.
 */
namespace RumbleFlightTrainer
{
    /// <summary>
    /// As a readonly record struct, instances compare by value across all eleven fields, and the
    /// `with` expression changes individual settings.
    /// </summary>
    readonly record struct HeadingTapeStyle(
        HeadingTextStyle Text,
        float TickSize,
        HudRgb LineColor,
        float LineWidth,
        float LineOutlineWidth,
        bool ShowCompassLabels,
        HeadingTextStyle Compass,
        float OffsetY,
        float OffsetZ,
        float WidthMeters,
        float AngularSpanDegrees
    );
}
