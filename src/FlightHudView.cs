/*
 * Draws three parts of the flight HUD: an altitude tape with a boxed readout, a climb and sink
 * readout, and dashed outlines of broken structures. Each widget is built the first time it is
 * drawn, kept in a field or a pooled list, and then updated in place. A redraw is skipped when the
 * value or text already shown has not changed. Altitude flows from AltitudeOf into
 * DrawAltitudeTape, which places the ticks and labels and then resizes the readout box through
 * DrawAltitudeReadout and SizeAltitudeReadout. Break outlines reuse one widget per index and
 * rebuild their dashed edges only when the contact or the colour changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using Vector3 = System.Numerics.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    private readonly Vector3? altitudeOffset;
    private readonly AltitudeTapeStyle altitudeStyle;
    private readonly AltitudeDatum altitudeDatum = AltitudeDatum.WorldOrigin;
    private AltitudeTapePanel altitudeTape;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Vector3? climbRateOffset;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly ClimbRateStyle climbRateStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private TextMeshPro climbRateValue;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private TextMeshPro climbRateUnit;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private Vector2 climbRateUnitSize;
#endif
    /// <summary>
    /// Last climb rate passed to DrawClimbRate, with null meaning no value; comparing against it
    /// skips formatting when the rate has not changed between frames.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private float? shownClimbRate;
#endif
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private const float FullArrowImpulse = 40f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float MinimumArrowImpulse = 0.4f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float MinimumArrowSpeed = 0.1f;
#endif
    /// <summary>
    /// Tuning constants for arrows, markers and wireframes drawn by other parts of this view; they
    /// do not affect the altitude, climb or break drawing below.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float VelocityArrowSeconds = 0.15f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int LiveBranchLimit = 2;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int LossDashes = 6;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float InactiveWireframeBrightness = 0.9f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly GameObject root;
#endif
    private readonly List<Material> materials = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Transform anchor;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Transform physicsRoot;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showPhysicsHud;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Transform instrumentAnchor;
#endif

    private readonly UnityEngine.Material lineOutline;

    private readonly UnityEngine.Material hitWarningOutline;
    private readonly UnityEngine.Material hitbox;
    private readonly UnityEngine.Material[] structureMaterials;
    private readonly UnityEngine.Material[] dimStructureMaterials;
    private readonly Dictionary<StructureKey, int> structureColors = new();
    private readonly HashSet<StructureKey> displayedStructures = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Arrow totalArrow, gravityArrow;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Arrow[] branches;
#endif
    private readonly List<Arrow> velocityArrows = new();
    private readonly List<Arrow> breakVelocityArrows = new();
    /// <summary>
    /// Pooled outline widgets, one per drawn break, reused by index across frames; extra entries
    /// are hidden rather than destroyed.
    /// </summary>
    private readonly List<BreakOutline> breakOutlines = new();
    /// <summary>
    /// Width curves for dashed edges, keyed by the edge's segment count; the count is always a
    /// multiple of 4 from 4 to 96, so at most 24 curves are ever created and shared by every edge
    /// with the same count.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private readonly Dictionary<int, AnimationCurve> breakDashCurves = new();
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool perStructureImpulseAtContact;
#endif

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showStructureVelocity;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Arrow playerVelocityArrow;
#endif
    private readonly List<Arrow> normalSpeedArrows = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showNormalSpeed, showVelocityOnBreak, showNormalSpeedOnBreak;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly List<Marker> liveMarkers = new(), lossMarkers = new();
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly TextMeshPro status;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly HudPanelStyle physicsStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly HudPanelStyle ironBootsStyle;
#endif
    private readonly FlickDisplayStyle flickDisplayStyle;
    private readonly HudPanelStyle slipBallStyle;
    private readonly SlipBallOptions slipBallOptions;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private Quaternion viewYaw;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private bool hasViewYaw;
#endif
    private readonly PitchLadderStyle pitchLadderStyle;
    private readonly BankAngleStyle bankAngleStyle;
    private readonly bool showPitchLadder, showBankAngle;
    private readonly FaceAttitudeTracker faceAttitude = new();
    private PitchLadderPanel pitchLadderPanel;
    private BankScalePanel bankScalePanel;
    private Material attitudeGrey;
    private readonly ElevationMarkerStyle elevationStyle;
    private ElevationPanel elevationPanel;
    private FlickDisplayView flickDisplay;
    private const float ElevationCapHalfWidth = 0.012f;
    private const float ElevationGroundHalfWidth = 0.018f;
    private const float ElevationPointerGap = 0.005f;
    private const float ElevationPointerLength = 0.016f;
    private const float ElevationPointerHalfHeight = 0.008f;
    private const float RollTickLength = 0.27f;
    private readonly Dictionary<Material, Material> flickTargetOutlines = new();
    // The readouts and scope are authored for an head-fixed plane at this distance.
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float HudPlaneMeters = 0.84f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showFlightPath;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly FlightPathStyle flightPathStyle;
#endif
    private readonly VelocityReticleStyle velocityStyle;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private Transform flightPathMarker;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private HudLine flightPathLine;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private bool flightPathShown;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showHeld;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly HeldStructureStyle heldStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly List<HudLine> heldMarkers = new(), heldPaths = new();
#endif
    private readonly Dictionary<StructureKey, bool> heldShown = new();
    private readonly List<StructureKey> heldStale = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Vector3[] pathOffsets = new Vector3[FlightPathPrediction.Steps + 2];
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Vector3[] scenePlayerOffsets = new Vector3[FlightPathPrediction.Steps + 2];
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Dictionary<StructureKey, Vector3[]> sceneStructureOffsets = new();
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private bool scenePlayerValid;
#endif
    private readonly Vector3[] smoothOffsets = new Vector3[FlightPathPrediction.Steps + 2];
    private UnityEngine.Vector3[] pathPoints = new UnityEngine.Vector3[FlightPathPrediction.Steps + 2];
    private Vector3 smoothStart;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private PathOutputs sceneOutputs = new(Array.Empty<FlightPathPoint>(), FlightPathPoint.Inactive, default, false, Vector3.Zero, false, 0f, false);
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private PathOutputs sceneWarningOutputs;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float WarningSeconds = 0.4f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int WarningSamples = 21;
#endif
    private readonly List<ProjectionBody> sceneBodies = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private float sceneSeconds;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private Vector3 sceneCenter;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float ImpactLookAheadSeconds = 0.5f;
#endif
    private readonly List<float> sceneHorizons = new();
    private readonly List<SceneImpact?> sceneImpacts = new();
    private readonly List<HudHeldStructure?> sceneItems = new();
    private readonly Dictionary<StructureKey, float> sceneStructureHorizon = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly List<PathStructure2> sceneRunBodies = new(), warningRunBodies = new();
#endif
    private int sceneTick;
    private readonly List<(StructureKey Key, bool Mass)> sceneHeldKeys = new();

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int CapsuleCapSteps = 16, CapsuleWireSteps = 10;
#endif
    private readonly List<BoxWidget> boxes = new();
    private readonly List<MeshWidget> meshes = new();
    private readonly List<PlayerWidget> playerColliders = new();
    private readonly HashSet<int> drawnPlayerColliders = new();
    private readonly Dictionary<int, HudPairGeometry> retainedPlayerColliders = new();
    private readonly HashSet<int> drawnStructureColliders = new();

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float HeadingRadius = 0.84f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float HeadingHeight = 0.15f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float MajorHeadingTickHeight = 0.026f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float HeadingLabelGap = 0.006f;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int HeadingTickInterval = 5;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int HeadingNumberInterval = 15;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly bool showHeadingTape;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly HeadingTapeStyle headingStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private float? headingBearing;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private HeadingPanel headingPanel;
#endif
    private readonly bool showHorizon;
    private readonly HorizonStyle horizonStyle;
    private HorizonPanel horizonPanel;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private IronBootsPanel ironBootsPanel;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private IronBootsApproach shownIronBoots;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private IronBootsDiagram shownDiagram;
#endif
    private UnityEngine.Material ironBootsArcMaterial;

    private readonly List<WireGhost> ghosts = new();
    private readonly Dictionary<UnityEngine.Material, UnityEngine.Material> projectionMaterials = new();
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private UnityEngine.Material projectionOutline, projectionWarningOutline;
#endif
    private Transform projectionRoot;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float ContactCrossMeters = 0.07f;
#endif
    private int projectionTick;
    private bool projectionStale;
    private Vector3 projectionReference;
    private UnityEngine.Vector3[] placeScratch = Array.Empty<UnityEngine.Vector3>();

    private SceneRun? currentRun, previousRun, spareRun;

    private const float SlipTubeHalfLength = 0.045f, SlipTubeRadius = 0.0065f, SlipTubeGap = 0.025f;
    private const float SlipBallDiameter = 0.0095f;
    private SlipBallPanel slipBallPanel;
    private SlipBallSample shownSlipBall;
    private readonly SlipBallTravelFrame slipBallFrame = new();
    private readonly SlipBallTravelFrame slipBallViewFrame = new();
    private UnityEngine.Material slipBallGrey;

    /// <summary>
    /// Tick lengths along +X for the altitude tape; major ticks are drawn a little over twice as
    /// long as minor ones.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float MinorTickWidth = 0.011f, MajorTickWidth = 0.024f;
#endif

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Vector3? speedTapeOffset;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly SpeedTapeStyle speedTapeStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private SpeedTapePanel speedTape;
#endif

    // The font the game uses for its own world-space text, found by material name
    // among the loaded TMP_FontAssets.
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const string LeaderboardFontName = "RUMBLE Text Material";
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private TMP_FontAsset hudFont;
#endif
    private readonly Dictionary<float, UnityEngine.Material> hudTextMaterials = new();
    private UnityEngine.Material hudTextBackingMaterial;

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Vector3? xzLocationOffset;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly XzLocationStyle xzLocationStyle;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private TextMeshPro xzLocationLabel;
#endif
    private (float? SmoothedX, float? SmoothedZ) shownXzLocation;

    /// <summary>
    /// A missing sample yields null, which the tape and readout treat as no altitude; otherwise the
    /// body's world Y is converted through the datum.
    /// </summary>
    private float? AltitudeOf(HudMotionSample? motion)
        => motion is { } sample
            ? altitudeDatum.Height(sample.BodyWorldPose.Position.Y)
            : null;

    /// <summary>
    /// The offset is applied on every call, so the tape can move even when the altitude is
    /// unchanged.
    /// </summary>
    private void DrawAltitudeTape(Vector3 offset, float? altitudeMeters)
    {
        var tape = altitudeTape ?? (altitudeTape = CreateAltitudeTape());
        tape.Root.localPosition = ToUnity(offset);
        // Equal nullable floats, including null against null, skip the redraw; the ticks and
        // labels stay as last placed.
        if (tape.ShownAltitude == altitudeMeters) return;
        tape.ShownAltitude = altitudeMeters;
        DrawAltitudeReadout(tape.Readout, FighterAltitudeTape.FormatIndex(altitudeMeters));

        // Labels are given out in order to major ticks only, until the three preallocated labels
        // run out.
        int nextLabel = 0;
        for (var i = 0; i < tape.Ticks.Length; i++)
        {
            var line = tape.Ticks[i];
            // A null tick from GetTick for index i, or a null altitude, hides that tick line for
            // this frame.
            FighterAltitudeTape.Tick? tick = altitudeMeters is { } altitude
                ? FighterAltitudeTape.GetTick(altitude, i, altitudeStyle.MetresPerTick)
                : null;
            line.Enabled = tick is not null;
            if (tick is not { } tickValue) continue;
            line.Transform.localPosition = new UnityEngine.Vector3(0f, tickValue.Y, 0f);
            // Only point 0 moves to set the tick length; point 1 stays at the panel-local origin
            // on the scale line.
            line.SetPosition(0, UnityEngine.Vector3.right * (tickValue.Major ? MajorTickWidth : MinorTickWidth));
            if (!tickValue.Major || nextLabel >= tape.Labels.Length) continue;
            var label = tape.Labels[nextLabel++];
            // Labels sit just past the end of a major tick plus half the outline stroke, so the
            // stroke does not overlap the text.
            label.transform.localPosition = new UnityEngine.Vector3(
                0.067f + altitudeStyle.OutlinedStrokeWidth / 2f,
                tickValue.Y, -0.002f);
            SetTapeText(label, FighterAltitudeTape.FormatTick(tickValue.AltitudeMeters));
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }
        // Labels left over when fewer than three major ticks are visible are hidden.
        for (var i = nextLabel; i < tape.Labels.Length; i++) tape.Labels[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds the panel once; ticks and labels exist only when the scale is shown, so with
    /// ShowScale off both arrays are empty and the draw loops do nothing.
    /// </summary>
    private AltitudeTapePanel CreateAltitudeTape()
    {
        var panel = Child(instrumentAnchor, "Altitude tape").transform;
        UnityEngine.Color? lineColor = null;
        HudLine[] ticks = Array.Empty<HudLine>();
        var labels = Array.Empty<TextMeshPro>();
        var halfLength = altitudeStyle.HalfLength;
        if (altitudeStyle.ShowScale)
        {
            // The caps run from 0.016 back to the scale line at ±halfLength,
            // marking the ends of the tape.
            Line("Upper scale cap",
                new[] { new UnityEngine.Vector3(0.016f, halfLength, 0f), new UnityEngine.Vector3(0f, halfLength, 0f) });
            Line("Lower scale cap",
                new[] { new UnityEngine.Vector3(0.016f, -halfLength, 0f), new UnityEngine.Vector3(0f, -halfLength, 0f) });
            if (altitudeStyle.DrawScaleLine)
            {
                Line("Vertical scale line",
                    new[] { new UnityEngine.Vector3(0f, halfLength, 0f), new UnityEngine.Vector3(0f, -halfLength, 0f) });
            }
            // Ticks and labels are preallocated and placed on each redraw.
            ticks = new HudLine[13];
            for (var i = 0; i < ticks.Length; i++)
            {
                ticks[i] = Line("Altitude tick",
                    new[] { UnityEngine.Vector3.right * MinorTickWidth,
                            UnityEngine.Vector3.zero });
                ticks[i].Enabled = false;
            }

            labels = new TextMeshPro[3];
            for (var i = 0; i < labels.Length; i++)
            {
                labels[i] = Label(
                    "Altitude tick value", 3.4f, altitudeStyle.TickFontSize,
                    TextAlignmentOptions.Left);
                labels[i].gameObject.SetActive(false);
            }
        }

        // The box starts with four empty points and a closed loop; SizeAltitudeReadout fills in
        // its corners.
        HudLine border = null;
        if (altitudeStyle.ShowBox)
        {
            border = Line(
                "Altitude readout box", Array.Empty<UnityEngine.Vector3>());
            border.PositionCount = 4;
            border.Loop = true;
        }
        var value = Label(
            "Current altitude", 4.9f, altitudeStyle.ValueFontSize,
            TextAlignmentOptions.Right);
        var unit = Label(
            "Altitude unit", 4.9f, altitudeStyle.UnitFontSize,
            TextAlignmentOptions.Left);
        // The readout starts at its compact size, so the box and connector are already laid out
        // before any altitude arrives.
        var readout = new AltitudeReadout(
            border, value, unit, MeasureCompactAltitudeValue(value),
            MeasureTapeText(unit, "m"));
        var outerRight = SizeAltitudeReadout(readout, readout.CompactValueSize);
        // The connector runs from the scale line to the right edge of the box that
        // SizeAltitudeReadout just returned.
        if (altitudeStyle.DrawConnector)
        {
            Line("Altitude index connector",
                new[] { UnityEngine.Vector3.zero, new UnityEngine.Vector3(outerRight, 0f, 0f) });
        }

        // Shows the no-altitude text, which matches the null state the tape draws first.
        value.text = FighterAltitudeTape.FormatIndex(null);
        unit.text = "m";
        return new(panel, ticks, labels, readout);

        // The tape's lines share one material in the style's line colour; labels take its text
        // colour and outline, like the speed tape's.
        HudLine Line(string name, UnityEngine.Vector3[] points) =>
            this.Line(panel, name,
                ColorMaterial(hitbox.shader, lineColor ??= ToColor(altitudeStyle.LineColor)),
                altitudeStyle.LineThicknessMeters,
                altitudeStyle.LineOutlineThicknessMeters,
                DrawOrder.InstrumentLines, points);

        TextMeshPro Label(string name, float width, float fontSize, TextAlignmentOptions alignment)
        {
            var label = CreateHudLabel(panel, name, new Vector2(width, 2),
                alignment, fontSize, altitudeStyle.TextOutlineWidth,
                altitudeStyle.SmallestFontSize);
            label.color = ToColor(altitudeStyle.TextColor);
            label.enableWordWrapping = false;
            return label;
        }
    }

    /// <summary>
    /// Width covers three of the widest digit plus one dot and one minus sign; for example, digits
    /// at most 0.02 wide, a 0.008 dot and a 0.012 minus give 0.08. Height is the tallest of these.
    /// </summary>
    private static Vector2 MeasureCompactAltitudeValue(TextMeshPro label)
    {
        // The widest digit is measured, then the separators.
        var digit = Vector2.zero;
        const string digits = "0123456789";
        for (var i = 0; i < digits.Length; i++)
        {
            var ch = digits[i];
            digit = Vector2.Max(digit, MeasureTapeText(label, ch.ToString()));
        }
        var dot = MeasureTapeText(label, ".");
        var minus = MeasureTapeText(label, "-");
        var exact = new Vector2(
            3f * digit.x + dot.x + minus.x,
            Mathf.Max(digit.y, Mathf.Max(dot.y, minus.y)));
        // Component-wise max with the no-altitude text makes sure the placeholder also fits in the
        // compact box.
        return Vector2.Max(exact,
            MeasureTapeText(label, FighterAltitudeTape.FormatIndex(null)));
    }

    /// <summary>
    /// Unchanged text returns at once, so text measurement and box layout only happen when the
    /// readout string changes.
    /// </summary>
    private void DrawAltitudeReadout(AltitudeReadout readout, string text)
    {
        if (readout.Value.text == text) return;
        // Only longer text can exceed the compact size.
        var valueSize = readout.CompactValueSize;
        // Text of five characters or fewer is assumed to fit the compact size; longer text is
        // measured and widened, never made smaller than compact.
        if (text.Length > 5)
        {
            valueSize = Vector2.Max(valueSize, MeasureTapeText(readout.Value, text));
        }
        // The box is relaid only when the needed size differs from the current one, so it grows
        // for long text and goes back to compact once the text is short again.
        if (valueSize != readout.ValueSize) SizeAltitudeReadout(readout, valueSize);
        readout.Value.text = text;
    }

    /// <summary>
    /// Stores the new value size, asks FitReadout for a layout around the value, unit and stroke
    /// width, and returns the box's right edge for the connector.
    /// </summary>
    private float SizeAltitudeReadout(AltitudeReadout readout, Vector2 valueSize)
    {
        readout.ValueSize = valueSize;
        var layout = FighterAltitudeTape.FitReadout(
            new System.Numerics.Vector2(valueSize.x, valueSize.y),
            new System.Numerics.Vector2(readout.UnitSize.x, readout.UnitSize.y),
            altitudeStyle.OutlinedStrokeWidth);
        var border = readout.Border;
        if (border is not null)
        {
            // Corners go top-left, top-right, bottom-right, bottom-left; the loop flag closes the
            // last side.
            border.SetPosition(0, new UnityEngine.Vector3(layout.Left, layout.HalfHeight, 0f));
            border.SetPosition(1, new UnityEngine.Vector3(layout.Right, layout.HalfHeight, 0f));
            border.SetPosition(2, new UnityEngine.Vector3(layout.Right, -layout.HalfHeight, 0f));
            border.SetPosition(3, new UnityEngine.Vector3(layout.Left, -layout.HalfHeight, 0f));
        }
        PlaceReadoutLabel(readout.Value, valueSize, layout.ValueX);
        PlaceReadoutLabel(readout.Unit, readout.UnitSize, layout.UnitX);
        return layout.Right;
    }

    /// <summary>
    /// Only breaks with a player contact placement that holds a box or a mesh get an outline; the
    /// others are skipped without using a widget.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private void DrawBreakOutlines(
        HudBreak[] breaks, Quaternion bodyToView)
    {
        var widgetIndex = 0;
        foreach (var broken in breaks)
        {
            if (broken.PlayerContact is not { Placement: { } placement }) continue;
            if (placement.Box is null && placement.Mesh is null) continue;
            // A widget is created only when the pool is exhausted; because widgets are matched by
            // index, a change in break order hands a widget a different contact and forces it to
            // rebuild.
            if (widgetIndex == breakOutlines.Count) breakOutlines.Add(new(Child(
                physicsRoot, "Broken structure outline").transform));
            DrawBreakOutline(breakOutlines[widgetIndex++], broken.PlayerContact,
                placement, StructureMaterial(broken.Key), bodyToView);
        }
        // Widgets beyond this frame's breaks are hidden but kept for later frames.
        for (var i = widgetIndex; i < breakOutlines.Count; i++)
            breakOutlines[i].Root.gameObject.SetActive(false);
    }
#endif

    /// <summary>
    /// The rotation is refreshed every call, while the edges are rebuilt only when the contact
    /// instance (compared by reference) or the material changes.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private void DrawBreakOutline(
        BreakOutline widget, HudPlayerBreakContact contact,
        HudContactPlacement placement, UnityEngine.Material color,
        Quaternion bodyToView)
    {
        var outline = widget.Root;
        var breakEdges = widget.Edges;
        outline.localRotation = LossRotation(placement, bodyToView);
        if (!ReferenceEquals(widget.Contact, contact) ||
            widget.Color != color)
        {
            widget.Contact = contact;
            widget.Color = color;
            var used = 0;
            void DrawEdge(Vector3 from, Vector3 to)
            {
                var start = ToUnity(placement.Offset(from));
                var end = ToUnity(placement.Offset(to));
                var length = (end - start).magnitude;
                // Edges that are non-finite or no longer than 0.0001 are skipped and use no line.
                if (!float.IsFinite(length) || length <= 0.0001f) return;
                if (used == breakEdges.Count)
                {
                    var created = Line(outline, "Dashed structure edge", color, 0.0017f,
                        DrawOrder.Wireframe, Array.Empty<UnityEngine.Vector3>());
                    created.CapVertices = 0;
                    breakEdges.Add(created);
                }
                var line = breakEdges[used++];
                line.Material = color;
                // One dash group per 0.018 of length, clamped to 1 to 24 groups, with four
                // segments each; for example, a 0.05 edge gives ceil(2.78)=3 groups, so 12
                // segments and 13 points, while a 1 m edge is capped at 96 segments.
                var dash = 4 * Mathf.Clamp(Mathf.CeilToInt(length / 0.018f), 1, 24);
                line.PositionCount = dash + 1;
                for (var point = 0; point <= dash; point++)
                    line.SetPosition(
                        point, UnityEngine.Vector3.Lerp(start, end, point / (float)dash));
                if (!breakDashCurves.TryGetValue(dash, out var curve))
                {
                    // Width is 1 at points whose index mod 4 is 1 or 2 and 0 elsewhere, so each
                    // group of four segments rises, holds, falls, then leaves a zero-width gap,
                    // which draws one dash.
                    var keyframes = new Keyframe[dash + 1];
                    for (var keyIndex = 0; keyIndex <= dash; keyIndex++)
                        keyframes[keyIndex] = new(
                            keyIndex / (float)dash,
                            keyIndex % 4 is 1 or 2 ? 1f : 0f);
                    breakDashCurves[dash] = curve = new(keyframes);
                }
                line.SetWidthCurve(curve);
                line.Enabled = true;
            }
            // Box outlines walk the corner index pairs in FlightBoxPreview.Edges.
            if (placement.Box is { } obb)
                foreach (var (from, to) in FlightBoxPreview.Edges)
                    DrawEdge(obb.Corners[from], obb.Corners[to]);
            var mesh = placement.Mesh;
            // Mesh points are the mesh centre plus the offset mapped from the contact's local
            // vector.
            Vector3 MeshPoint(Vec3 local) =>
                mesh!.Center + mesh.Offsets.Point(FlightContactPatches.Vector(local));
            if (mesh is not null)
            {
                // Explicit mesh edges take priority; a mesh with neither edges nor sections draws
                // nothing beyond any box edges.
                if (mesh.Edges is { } edges)
                {
                    foreach (var edge in edges) DrawEdge(MeshPoint(edge.Start), MeshPoint(edge.End));
                }
                // Without explicit edges, the section polylines are drawn instead.
                else if (mesh.Sections is { } sections)
                {
                    foreach (var section in sections)
                        for (var point = 1; point < section.Length; point++)
                            DrawEdge(MeshPoint(section[point - 1]), MeshPoint(section[point]));
                }
            }
            // Edges left over from an earlier, larger outline are disabled instead of removed.
            for (var i = used; i < breakEdges.Count; i++) breakEdges[i].Enabled = false;
        }
        // DrawBreakOutlines may have hidden this widget on an earlier frame, so it is reactivated
        // here even when its edges were kept.
        if (!outline.gameObject.activeSelf) outline.gameObject.SetActive(true);
    }
#endif

    /// <summary>
    /// The offset is used only when the readout is first created; later calls do not move it.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private void DrawClimbRate(Vector3 offset, float? metresPerSecond)
    {
        if (climbRateValue is null)
        {
            climbRateValue = CreateClimbRate(offset);
            // The first text is the no-value string, which matches the initial null in
            // shownClimbRate, so a null rate later on needs no update.
            SetClimbRateText(FighterClimbRate.Format(null));
        }
        if (shownClimbRate != metresPerSecond)
        {
            shownClimbRate = metresPerSecond;
            var text = FighterClimbRate.Format(metresPerSecond);
            // A changed rate that formats to the same string leaves the text and layout alone.
            if (climbRateValue.text != text) SetClimbRateText(text);
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private TextMeshPro CreateClimbRate(Vector3 offset)
    {
        var panel = Child(instrumentAnchor, "Climb/sink rate").transform;
        panel.localPosition = ToUnity(offset);
        // Every label gets the smallest font size among the labels that will be shown: the value
        // size alone, or the smaller of the value and unit sizes when a caption or unit is shown.
        var smallestSize = climbRateStyle.ShowCaption || climbRateStyle.ShowUnits
            ? MathF.Min(climbRateStyle.ValueFontSize, climbRateStyle.UnitFontSize)
            : climbRateStyle.ValueFontSize;
        TextMeshPro Label(string name, float fontSize)
        {
            var label = CreateHudLabel(
                panel, name, new Vector2(8f, 2f),
                TextAlignmentOptions.Center, fontSize,
                climbRateStyle.TextOutlineWidth, smallestSize);
            label.color = ToColor(climbRateStyle.TextColor);
            label.enableWordWrapping = false;
            return label;
        }
        var value = Label("Vertical speed", climbRateStyle.ValueFontSize);
        if (climbRateStyle.ShowCaption)
        {
            var caption = Label("Climb/sink caption", climbRateStyle.UnitFontSize);
            caption.text = "Climb/Sink";
            // The caption is raised by the two half heights plus 0.003, using "+8.8" as a sample
            // value height, so it sits just above the value.
            var valueHalfHeight = MeasureTapeText(value, "+8.8").y / 2f;
            var captionHalfHeight = MeasureTapeText(caption, caption.text).y / 2f;
            caption.transform.localPosition = UnityEngine.Vector3.up *
                (valueHalfHeight + captionHalfHeight + 0.003f);
        }
        if (climbRateStyle.ShowUnits)
        {
            climbRateUnit = Label("Climb/sink unit", climbRateStyle.UnitFontSize);
            climbRateUnit.text = "m/s";
            // The unit text never changes, so its size is measured only once.
            climbRateUnitSize = MeasureTapeText(climbRateUnit, climbRateUnit.text);
        }
        return value;
    }
#endif

    private void SetClimbRateText(string text)
    {
        var value = climbRateValue!;
        value.text = text;
        // Without a unit the value stays centred where it was created; with one, the pair is laid
        // out again for each new text.
        if (climbRateUnit is not { } unit) return;
        var valueSize = MeasureTapeText(value, text);
        // With both labels centred on these x values, the pair is balanced around the origin; for
        // example, a 0.04 value, a 0.02 unit and the 0.006 gap put the value at -0.013 and the
        // unit at 0.023, so together they span -0.033 to 0.033.
        PlaceReadoutLabel(value, valueSize,
            -(0.006f + climbRateUnitSize.x) / 2f);
        PlaceReadoutLabel(unit, climbRateUnitSize, (valueSize.x + 0.006f) / 2f);
    }

    /// <summary>
    /// Base scale of 0.085 for physics widgets, multiplied by the panel style's scale.
    /// </summary>
    private float PhysicsPlacementScale => 0.085f * physicsStyle.Scale;
}
