/*
 * Builds the pieces of the flight HUD and holds references to them. Most helpers take an argument
 * value by ref that carries the parent panel, a color or a scale. They pass styled sizes to the
 * shared Line and CreateHudLabel builders, and the label helpers then set the text color and turn
 * off word wrapping. Small records keep the built parts of the altitude tape, its readout, contact
 * outlines, arrows and markers so that later updates can reach them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

using Il2CppRUMBLE.Combat.ShiftStones;
using Il2CppRUMBLE.Interactions.InteractionBase;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppTMPro;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    /// <summary>
    /// Counts labels over the full span of twice halfSpan, plus one for the starting mark; for
    /// example, halfSpan 45 and interval 10 give floor(9) + 1 = 10.
    /// </summary>
    private int RollLabelCount(int interval, ref HorizonArgs args)
        => Mathf.FloorToInt(2f * args.halfSpan / interval) + 1;

    /// <summary>What CreateHeadingPanel hands to HeadingLabel and RollLabelCount: its panel and half span.</summary>
    private struct HorizonArgs
    {
        public Transform panel;
        public float halfSpan;
    }

    private TextMeshPro HeadingLabel(string name, HeadingTextStyle style, float fontSize, float outlineFontSize, ref HorizonArgs args)
    {
        var label = CreateHudLabel(args.panel, name, new Vector2(14f, 5f), TextAlignmentOptions.Center,
            fontSize, style.OutlineWidth, outlineFontSize);
        label.color = ToColor(style.Color);
        label.enableWordWrapping = false;
        return label;
    }

    /// <summary>What CreateHorizonPanel hands to Confine: the panel, the line colour and the stroke scale.</summary>
    private struct ConfinedLinesArgs
    {
        public Transform panel;
        public Material color;
        public float scale;
    }

    private HudLine Confine(string name, bool left, ref ConfinedLinesArgs args)
    {
        var points = FighterHorizon.HalfArc(
            horizonStyle.DistanceMeters,
            horizonStyle.ArcDegrees,
            horizonStyle.CenterGapDegrees,
            left);
        // HalfArc can return null, and in that case no line is built and the caller receives null.
        if (points == null)
            return null;
        var unityPoints = new Vector3[points.Length];
        // Each arc point is converted one by one with ToUnity before it is handed to Line.
        for (var pointIndex = 0; pointIndex < points.Length; pointIndex++)
            unityPoints[pointIndex] = ToUnity(points[pointIndex]);
        // The stroke width and outline width both scale with args.scale, while the draw order is
        // always Wireframe.
        return Line(args.panel, name, args.color, horizonStyle.LineWidth * args.scale,
            horizonStyle.LineOutlineWidth * args.scale, DrawOrder.Wireframe, unityPoints);
    }

#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    private HudLine Ring(string name, Material material, float width, DrawOrder order, Vector3[] points,
        ref IronBootsArgs args)
    {
        // Only the main width is multiplied by LineWidthScale; the outline thickness is passed
        // through as the style gives it.
        return Line(
            args.transform,
            name,
            material,
            width * ironBootsStyle.LineWidthScale,
            ironBootsStyle.LineOutlineThicknessMeters,
            order,
            points);
    }
#endif
    internal static void Store<T>(T[] source, ref T[] target)
    {
        // A new array is allocated only when the lengths differ, so an equal-length target is
        // overwritten in place; target must be non-null because its Length is read.
        if (target.Length != source.Length)
            target = new T[source.Length];
        Array.Copy(source, target, source.Length);
    }

#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    private HudLine Tape(string name, Vector3[] points, ref SpeedTapePanelArgs args)
    {
        // The ??= operator builds the line material on the first call and stores it in the args,
        // so later tape lines reuse that same material.
        return Line(args.panel, name, args.lineColor ??= ColorMaterial(
            hitbox.shader, ToColor(speedTapeStyle.LineColor)), speedTapeStyle.LineThicknessMeters,
            speedTapeStyle.LineOutlineThicknessMeters, DrawOrder.InstrumentLines, points);
    }
#endif

#if UNCALLED_HELPER // no caller; its argument struct is defined nowhere
    private TextMeshPro TapeLabel(string name, float width, float fontSize, TextAlignmentOptions alignment,
        ref SpeedTapePanelArgs args)
    {
        var label = CreateHudLabel(args.panel, name, new Vector2(width, 2f), alignment, fontSize,
            speedTapeStyle.TextOutlineWidth, speedTapeStyle.SmallestFontSize);
        label.color = ToColor(speedTapeStyle.TextColor);
        label.enableWordWrapping = false;
        return label;
    }
#endif

    private sealed record AltitudeTapePanel(
        Transform Root,
        HudLine[] Ticks,
        TextMeshPro[] Labels,
        AltitudeReadout Readout)
    {
        public float? ShownAltitude { get; set; }
    }

    private sealed record AltitudeReadout(
        HudLine Border,
        TextMeshPro Value,
        TextMeshPro Unit,
        Vector2 CompactValueSize,
        Vector2 UnitSize)
    {
        public Vector2 ValueSize { get; set; }
    }

#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private sealed record BreakOutline(Transform Root)
    {
        public List<HudLine> Edges { get; } = new();
        public HudPlayerBreakContact Contact { get; set; }
        public Material Color { get; set; }
    }
#endif

    private sealed record Arrow(
        Transform Root,
        HudLine Shaft,
        HudLine Head,
        HudLine Badge);

    private sealed record Marker(
        GameObject Root,
        HudLine Rim,
        HudLine Dot,
        HudLine Face,
        HudLine Span);
}
