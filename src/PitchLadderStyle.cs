/*
 * Plain value records holding the resolved look of the pitch ladder and bank angle ring; they
 * compute nothing.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// Orientation and VisibleRungs may be omitted, giving Travel and three rungs.
/// </summary>
internal readonly record struct PitchLadderStyle(
    bool Enabled,
    float DistanceMeters,
    float WidthDegrees,
    float MarkerSizeDegrees,
    bool ShowLabels,
    HudRgb LineColor,
    float LineWidth,
    float LineOutlineWidth,
    float LabelFontSize,
    float TextOutlineWidth,
    SlipBallFaceOrientation Orientation = SlipBallFaceOrientation.Travel,
    int VisibleRungs = 3);

internal readonly record struct BankAngleStyle(
    bool Enabled,
    Vector3 OffsetMeters,
    float RadiusMeters,
    HudRgb LineColor,
    float LineWidth,
    float LineOutlineWidth);
