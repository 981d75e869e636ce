/*
 * Builds and updates heads-up instruments that sit in front of the player: two slip-ball tubes
 * with trend arrows, the slip-ball panel around them, a speed tape with a boxed value readout, and
 * an X/Z position label. The draw methods create their objects on the first call, through the
 * `speedTape` and `xzLocationLabel` fields. After that they skip work when the value to show
 * equals the one cached in `ShownSpeed` or `shownXzLocation`. Every text label comes from
 * `CreateHudLabel`. It looks up the font once and keeps one text material per computed outline
 * width. Labels with a backing also share a single black backing material. Readout sizes are
 * measured once when the tape is built and changed only when longer text needs more room.
 */
using System;
using System.Linq;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityTextAlignment = Il2CppTMPro.TextAlignmentOptions;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static readonly Color StatusTextColor = Color.white;
#endif
    private static readonly Color OutcomeTextColor = new(1.00f, 0.84f, 0.62f);
    private static readonly Color IronBootsRising = new(0.30f, 0.60f, 1.00f);
    private static readonly Color IronBootsGreen = new(0.30f, 1.00f, 0.40f);
    private static readonly Color IronBootsYellow = new(1.00f, 0.90f, 0.20f);
    private static readonly Color IronBootsOrange = new(1.00f, 0.55f, 0.10f);
    private static readonly Color IronBootsRed = new(1.00f, 0.20f, 0.20f);
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static readonly System.Numerics.Vector3[][] CapsuleWire = BuildCapsuleWire();
#endif
    /// <summary>
    /// Three 0.14-long segments centred on the origin, one along each of X, Y and Z, forming a
    /// small 3D cross.
    /// </summary>
    private static readonly System.Numerics.Vector3[][] ContactCross =
    [
        [new System.Numerics.Vector3(-ContactCrossMeters, 0f, 0f), new System.Numerics.Vector3(ContactCrossMeters, 0f, 0f)],
        [new System.Numerics.Vector3(0f, -ContactCrossMeters, 0f), new System.Numerics.Vector3(0f, ContactCrossMeters, 0f)],
        [new System.Numerics.Vector3(0f, 0f, -ContactCrossMeters), new System.Numerics.Vector3(0f, 0f, ContactCrossMeters)]
    ];

    /// <summary>
    /// Hides the whole tube when `show` is false. Otherwise it places and tints the ball from the
    /// slip value and draws a trend arrow toward the predicted deflection.
    /// </summary>
    private void DrawSlipTube(SlipTube tube, bool show, float slip, float? acceleration)
    {
        // Calls `SetActive` only when the state actually changes, so it is not called every frame.
        if (tube.Root.activeSelf != show)
            tube.Root.SetActive(show);
        if (!show)
            return;

        // Equals `HalfLength` in `CreateSlipTube`, so a deflection of 1 puts the ball centre at
        // the end of the tube's straight section.
        const float MetresPerTubeUnit = 0.038500004f;
        float fullScale = slipBallOptions.FullScaleMps;
        float deflection = SlipBallMath.BallDeflection(slip, fullScale);
        Vector3 ballCenter = tube.Center + tube.Axis * (deflection * MetresPerTubeUnit);
        SetSlipBall(tube.Ball, ballCenter);
        // The colour input falls as the ball moves out. A deflection of -0.25 gives 0.75, and a
        // ball at the end gives 0.
        tube.BallMaterial.SetColor("_Color", SlipBallColor(1f - MathF.Abs(deflection)));

        const float HalfBall = SlipBallDiameter / 2f;
        const float PositionMarkRadius = HalfBall;

        float? trend = SlipBallMath.TrendDeflection(slip, acceleration, fullScale, slipBallOptions.TrendArrowSeconds);
        // The arrow is drawn only when its tip lies clear of the ball by more than 2 mm. For
        // example, a gap of 0.5 deflection units is 0.01925 m, which must exceed the ball radius
        // plus 0.002.
        bool drawTrend = trend is { } t && MathF.Abs(t - deflection) * MetresPerTubeUnit > PositionMarkRadius + 0.002f;
        tube.Trend.Enabled = tube.TrendHead.Enabled = drawTrend;
        if (!drawTrend)
            return;

        float trendValue = trend!.Value;
        // +1 or -1, the direction along the axis from the ball toward the trend marker.
        float sign = MathF.Sign(trendValue - deflection);
        var marker = tube.Center + tube.Axis * (trendValue * MetresPerTubeUnit);
        // The shaft starts at the ball's edge on the marker side, not at its centre.
        var start = ballCenter + tube.Axis * (sign * PositionMarkRadius);
        tube.Trend.SetPosition(0, start);
        tube.Trend.SetPosition(1, marker);
        // The tube axis turned 90 degrees in the XY plane, used to spread the arrowhead wings.
        var normal = new Vector3(-tube.Axis.y, tube.Axis.x, 0f);
        const float HeadCap = 0.004f;
        const float WingOffset = 0.7f;
        // The head length is the smaller of 4 mm and the shaft's visible length. Because
        // `drawTrend` requires that length to exceed 2 mm, `head` always falls between 2 mm and 4
        // mm.
        float head = Mathf.Min(HeadCap, (trendValue - deflection) * sign * MetresPerTubeUnit - PositionMarkRadius);
        // The wings sit `head` back from the tip toward the ball, each spread 0.7·head sideways,
        // forming a V whose point is the marker.
        var wingBase = marker - tube.Axis * (sign * head);
        tube.TrendHead.SetPosition(0, wingBase + normal * (head * WingOffset));
        tube.TrendHead.SetPosition(1, marker);
        tube.TrendHead.SetPosition(2, wingBase - normal * (head * WingOffset));
    }

    /// <summary>
    /// The ball is a line with two points only 0.4 mm apart. Its visible size comes from the line
    /// width, which `CreateSlipTube` sets to `SlipBallDiameter`.
    /// </summary>
    private static void SetSlipBall(HudLine ball, Vector3 center)
    {
        const float Tiny = 0.0002f;
        ball.SetPosition(0, center + Vector3.left * Tiny);
        ball.SetPosition(1, center + Vector3.right * Tiny);
    }

    /// <summary>
    /// Builds the slip-ball panel under `anchor` at the style scale. It holds the face outline,
    /// hold-target ghost, drift arrow, feet dome, travel-direction line, both tubes and a hidden
    /// "Last contact" label.
    /// </summary>
    /// <summary>
    /// Hides the panel and forgets the frames when there is no sample. Otherwise it places the
    /// panel like the Iron Boots panel and draws the contact face, hold-target ghost, feet, drift
    /// arrow, travel marker and both tubes from the diagram of the sample. The view frame gives the
    /// panel's up; with Travel orientation the shapes turn with the travel frame.
    /// </summary>
    private void DrawSlipBall(Transform headset, Vector3 defaultHudPosition, System.Numerics.Vector3 offset,
        SlipBallDisplay? frame)
    {
        if (frame is not { } current || SlipBallMath.FaceNormal(current.Sample) is not { } normal)
        {
            if (slipBallPanel is { Root.activeSelf: true })
                slipBallPanel.Root.SetActive(false);
            slipBallFrame.Reset();
            slipBallViewFrame.Reset();
            return;
        }

        var sample = current.Sample;
        var viewForward = ToNumerics(headset.forward);
        float deltaSeconds = Time.deltaTime;
        var previousUp = slipBallViewFrame.Up;
        var viewUp = slipBallViewFrame.Update(normal, System.Numerics.Vector3.Zero, viewForward, deltaSeconds);
        var travelUp = slipBallFrame.Update(normal, sample.PlayerVelocity, viewForward, deltaSeconds);
        var diagram = SlipBallMath.Build(sample, viewUp ?? viewForward, previousUp, slipBallOptions,
            slipBallOptions.FaceOrientation == SlipBallFaceOrientation.Travel ? travelUp : null);
        if (diagram is null)
        {
            slipBallPanel?.Root.SetActive(false);
            return;
        }

        var panel = slipBallPanel ??= CreateSlipBallPanel();
        PlaceOnHeadset(panel.Root.transform, headset, defaultHudPosition, offset);
        SetDiagramPath(panel.Face, diagram.Face);
        var faceMaterial = StructureMaterialOrFallback(sample.Structure);
        panel.Face.Material = faceMaterial;
        panel.Ghost.Material = dimStructureMaterials[Array.IndexOf(structureMaterials, faceMaterial)];
        panel.Ghost.Enabled = diagram.Ghost is not null;
        if (diagram.Ghost is { } ghost)
            SetDiagramPath(panel.Ghost, ghost);
        SetDiagramDot(panel.Feet, diagram.Feet);
        panel.Drift.Enabled = panel.Arrowhead.Enabled = diagram.ShowDrift;
        panel.Drift.SetPosition(0, DiagramPoint(diagram.Feet));
        panel.Drift.SetPosition(1, DiagramPoint(diagram.DriftTip));
        SetDiagramPath(panel.Arrowhead, diagram.Arrowhead);
        // The travel marker is a small chevron at the face's edge pointing along the marker.
        panel.TravelMarker.Enabled = diagram.TravelMarker is not null;
        if (diagram.TravelMarker is { } marker)
        {
            var tip = marker * (SlipBallMath.PanelSize * 0.6f);
            var back = marker * (SlipBallMath.PanelSize * 0.5f);
            var side = new System.Numerics.Vector2(-marker.Y, marker.X) * (SlipBallMath.PanelSize * 0.06f);
            SetDiagramPath(panel.TravelMarker, new[] { back + side, tip, back - side });
        }
        DrawSlipTube(panel.Sideways, slipBallOptions.ShowSidewaysBall, diagram.Sideways, diagram.SidewaysAcceleration);
        DrawSlipTube(panel.Overrun, slipBallOptions.ShowOverrunBall, diagram.Overrun, diagram.OverrunAcceleration);
        if (panel.LastContact.gameObject.activeSelf != current.Retained)
            panel.LastContact.gameObject.SetActive(current.Retained);
        if (!panel.Root.activeSelf)
            panel.Root.SetActive(true);
    }

    private SlipBallPanel CreateSlipBallPanel()
    {
        var panel = Child(anchor, "Slip Ball panel");
        panel.transform.localScale = Vector3.one * slipBallStyle.Scale;
        // The grey tube material is created once and reused. It must exist before `CreateSlipTube`
        // runs, because that method dereferences it with `!`.
        slipBallGrey ??= ColorMaterial(hitbox.shader, new Color(0.45f, 0.45f, 0.45f));

        var parent = panel.transform;
        var face = PanelLine(parent, "Face outline", structureMaterials[0], 0.0016f,
            DrawOrder.Wireframe);
        face.Loop = true;
        var holdTarget = PanelLine(parent, "Hold target ghost", dimStructureMaterials[0],
            0.001f, DrawOrder.Wireframe);
        holdTarget.Loop = true;
        var drift = PanelLine(parent, "Drift", hitbox, 0.0022f,
            DrawOrder.StructurePush, Vector3.zero, Vector3.one);
        var driftHead = PanelLine(parent, "Drift arrowhead", hitbox, 0.0022f,
            DrawOrder.StructurePush);
        var feet = PanelLine(parent, "Feet", hitbox, 0.0055f,
            DrawOrder.LiveRim, Vector3.zero, Vector3.one);
        // Starts with three zeroed points and disabled until something else gives it a shape.
        var travelMarker = PanelLine(parent, "Travel direction", hitbox, 0.0012f,
            DrawOrder.InstrumentLines, Vector3.zero, Vector3.zero, Vector3.zero);
        travelMarker.Enabled = false;

        const float TubeHalfSpan = 0.05f;
        // Both tubes sit beyond the 0.05 half span plus `SlipTubeGap`. The sideways tube goes
        // below the panel centre and runs along X. The overrun tube goes to the left and runs
        // along Y.
        float clearance = TubeHalfSpan + SlipTubeGap;
        SlipTube sideways = CreateSlipTube(parent, "Sideways slip ball",
            new Vector3(0f, -clearance, 0f), Vector3.right);
        SlipTube overrun = CreateSlipTube(parent, "Overrun slip ball",
            new Vector3(-clearance, 0f, 0f), Vector3.up);

        var lastContact = CreateHudLabel(parent, "Last contact", new Vector2(28f, 4f),
            UnityTextAlignment.Center, slipBallStyle.TextFontSize,
            slipBallStyle.TextOutlineWidth);
        lastContact.text = "Last contact";
        // Placed above the panel at the half span plus 0.016, and 4 mm along
        // negative Z. It starts hidden.
        lastContact.transform.localPosition = new Vector3(0f, TubeHalfSpan + 0.016f, -0.004f);
        lastContact.gameObject.SetActive(false);

        return new SlipBallPanel(panel, travelMarker, face, holdTarget, feet, drift,
            driftHead, sideways, overrun, lastContact);
    }

    /// <summary>
    /// Draws a capsule outline around `center` along `axis`, adds two centre ticks, and creates the
    /// coloured ball and the collapsed trend-arrow lines that `DrawSlipTube` moves later.
    /// </summary>
    private SlipTube CreateSlipTube(Transform parent, string name, Vector3 center, Vector3 axis)
    {
        var tubeObject = Child(parent, name);
        var tubeParent = tubeObject.transform;
        var side = new Vector3(-axis.y, axis.x, 0f);
        const float HalfLength = 0.038500004f;

        // Each end cap is a half circle of `CapsuleWireSteps + 1` points. The looped line joins
        // the caps, and those joins form the straight sides.
        var outline = new Vector3[2 * (CapsuleWireSteps + 1)];
        for (int i = 0; i <= CapsuleWireSteps; i++)
        {
            // As i goes from 0 to steps, the angle runs 0..π. The first cap sweeps from +side
            // around the +axis end to -side. The second, mirrored, sweeps from -side around the
            // -axis end back to +side, so the loop closes without crossing.
            float angle = Mathf.PI * i / CapsuleWireSteps;
            var radial = side * Mathf.Cos(angle) + axis * Mathf.Sin(angle);
            outline[i] = center + axis * HalfLength + radial * SlipTubeRadius;
            outline[CapsuleWireSteps + 1 + i] = center - axis * HalfLength - radial * SlipTubeRadius;
        }
        PanelLine(tubeParent, "Tube", slipBallGrey!, 0.0009f, DrawOrder.Wireframe, outline).Loop = true;

        // Two ticks across the full tube width, 5.95 mm either side of the centre, mark the centre
        // band the ball sits in.
        const float CenterTickOffset = 0.00595f;
        foreach (float direction in new[] { -1f, 1f })
        {
            var tickCenter = center + axis * (direction * CenterTickOffset);
            PanelLine(tubeParent, "Center tick", hitbox, 0.0007f, DrawOrder.Wireframe,
                tickCenter - side * SlipTubeRadius, tickCenter + side * SlipTubeRadius);
        }

        // Each tube gets its own material, because `DrawSlipTube` recolours the ball per tube
        // through `BallMaterial`.
        var ballMaterial = ColorMaterial(hitbox.shader, IronBootsGreen);
        // Uses `Line` directly, so the ball diameter is not multiplied by `LineWidthScale` the way
        // `PanelLine` widths are.
        var ball = Line(tubeParent, "Ball", ballMaterial, SlipBallDiameter,
            slipBallStyle.LineOutlineThicknessMeters, DrawOrder.LiveRim, [center, center]);
        var trend = PanelLine(tubeParent, "Trend arrow", hitbox, 0.0012f, DrawOrder.Text,
            center, center);
        var trendHead = PanelLine(tubeParent, "Trend arrowhead", hitbox, 0.0012f, DrawOrder.Text,
            center, center, center);
        return new SlipTube(tubeObject, ball, ballMaterial, trend, trendHead, center, axis);
    }

    /// <summary>
    /// Panel lines share the slip-ball style: the given width is multiplied by `LineWidthScale`,
    /// and the style's outline thickness is used.
    /// </summary>
    private HudLine PanelLine(Transform parent, string name, Material material, float width,
        DrawOrder order, params Vector3[] points)
        => Line(parent, name, material, width * slipBallStyle.LineWidthScale,
            slipBallStyle.LineOutlineThicknessMeters, order, points);

    /// <summary>
    /// Moves the tape to `offset` on every call, but rebuilds ticks and labels only when the speed
    /// differs from `ShownSpeed`, including a change to or from null.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private void DrawSpeedTape(System.Numerics.Vector3 offset, double? speedMps)
    {
        var panel = speedTape ??= CreateSpeedTape();
        panel.Root.localPosition = ToUnity(offset);
        if (panel.ShownSpeed == speedMps)
            return;
        panel.ShownSpeed = speedMps;

        DrawSpeedReadout(panel.Readout, FighterSpeedTape.FormatIndex(speedMps));
        // Counts major ticks so that each one takes the next label from the pool, in order.
        int nextLabel = 0;
        for (int i = 0; i < panel.Ticks.Length; i++)
        {
            var line = panel.Ticks[i];
            // A null speed gives no tick at every index. All lines are then disabled, and the loop
            // after this one hides every label.
            FighterSpeedTape.Tick? tick = speedMps is { } speed ? FighterSpeedTape.GetTick(speed, i, speedTapeStyle.MetresPerTick) : null;
            line.Enabled = tick is not null;
            if (tick is not { } t)
                continue;
            line.Transform.localPosition = new Vector3(0f, t.Y, 0f);
            // The tick's other point stays at zero from creation, so only its left end moves, to
            // the major or minor width.
            line.SetPosition(0, Vector3.left * (t.Major ? MajorTickWidth : MinorTickWidth));
            if (!t.Major)
                continue;
            var label = panel.Labels[nextLabel++];
            // Labels sit left of the major ticks, 0.067 plus half the outlined stroke width, and 2
            // mm along negative Z.
            label.transform.localPosition = new Vector3(-0.067f - speedTapeStyle.OutlinedStrokeWidth / 2f, t.Y, -0.002f);
            SetTapeText(label, FighterSpeedTape.FormatTick(t.SpeedMps));
            if (!label.gameObject.activeSelf)
                label.gameObject.SetActive(true);
        }
        // Hides the pooled labels that no major tick used this time.
        for (int i = nextLabel; i < panel.Labels.Length; i++)
            panel.Labels[i].gameObject.SetActive(false);
    }
#endif

    private SpeedTapePanel CreateSpeedTape()
    {
        var panel = Child(instrumentAnchor, "Speed tape").transform;
        Material? lineColor = null;
        // The first line drawn creates the single colour material, and every later line of this
        // tape reuses it.
        HudLine TapeLine(string name, Vector3[] points) => Line(panel, name, lineColor ??= ColorMaterial(hitbox.shader, ToColor(speedTapeStyle.LineColor)), speedTapeStyle.LineThicknessMeters, speedTapeStyle.LineOutlineThicknessMeters, DrawOrder.InstrumentLines, points);
        TextMeshPro TapeLabel(string name, float width, float fontSize, UnityTextAlignment alignment)
        {
            var label = CreateHudLabel(panel, name, new Vector2(width, 2f), alignment, fontSize, speedTapeStyle.TextOutlineWidth, speedTapeStyle.SmallestFontSize);
            label.color = ToColor(speedTapeStyle.TextColor);
            label.enableWordWrapping = false;
            return label;
        }

        // With the scale off, both pools stay empty and the tick loops in `DrawSpeedTape` do
        // nothing.
        var ticks = Array.Empty<HudLine>();
        var labels = Array.Empty<TextMeshPro>();
        if (speedTapeStyle.ShowScale)
        {
            float half = speedTapeStyle.HalfLength;
            TapeLine("Upper scale cap",
            [
                new Vector3(-0.016f, half, 0f),
                new Vector3(0f, half, 0f)
            ]);
            TapeLine("Lower scale cap",
            [
                new Vector3(-0.016f, -half, 0f),
                new Vector3(0f, -half, 0f)
            ]);
            if (speedTapeStyle.DrawScaleLine)
                TapeLine("Vertical scale line",
                [
                    new Vector3(0f, half, 0f),
                    new Vector3(0f, -half, 0f)
                ]);
            // A fixed pool of 13 tick lines and 3 tick labels, all hidden until `DrawSpeedTape`
            // places them.
            ticks = new HudLine[13];
            for (int i = 0; i < ticks.Length; i++)
            {
                ticks[i] = TapeLine("Speed tick", [Vector3.left * MinorTickWidth, Vector3.zero]);
                ticks[i].Enabled = false;
            }
            labels = new TextMeshPro[3];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = TapeLabel("Speed tick value", 3.4f, speedTapeStyle.TickFontSize, UnityTextAlignment.Right);
                labels[i].gameObject.SetActive(false);
            }
        }

        HudLine? border = null;
        if (speedTapeStyle.ShowBox)
        {
            // Created with no points. `SizeSpeedReadout` fills in its four corners.
            border = TapeLine("Speed readout box", []);
            border.PositionCount = 4;
            border.Loop = true;
        }

        var current = TapeLabel("Current speed", 4.9f, speedTapeStyle.ValueFontSize, UnityTextAlignment.Right);
        var unit = TapeLabel("Speed unit", 4.9f, speedTapeStyle.UnitFontSize, UnityTextAlignment.Left);
        var readout = new SpeedReadout(border, current, unit, MeasureCompactSpeedValue(current), MeasureTapeText(unit, "m/s"));
        // Sizes the box for the compact value width and returns its left edge. The connector uses
        // that edge to run from the scale at x = 0 to the box.
        float readoutLeft = SizeSpeedReadout(readout, readout.CompactValueSize);
        if (speedTapeStyle.DrawConnector)
            TapeLine("Speed index connector",
            [
                Vector3.zero,
                new Vector3(readoutLeft, 0f, 0f)
            ]);
        current.text = FighterSpeedTape.FormatIndex(null);
        unit.text = "m/s";
        return new SpeedTapePanel(panel, ticks, labels, readout);
    }

    /// <summary>
    /// Updates the readout text. It widens the box only for text longer than four characters and
    /// resizes only when the needed size has changed.
    /// </summary>
    private void DrawSpeedReadout(SpeedReadout readout, string text)
    {
        if (readout.Value.text == text)
            return;
        var valueSize = readout.CompactValueSize;
        // Up to four characters fit the compact size measured at creation. Longer text is
        // measured, and the box grows in either dimension as needed, never below the compact size.
        if (text.Length > 4)
            valueSize = Vector2.Max(valueSize, MeasureTapeText(readout.Value, text));
        // The returned left edge is not used here.
        if (valueSize != readout.ValueSize)
            _ = SizeSpeedReadout(readout, valueSize);
        readout.Value.text = text;
    }

    /// <summary>
    /// Stores the value size, asks `FitReadout` for the frame, then sets the box corners and
    /// centres both labels on the x positions it returns.
    /// </summary>
    private float SizeSpeedReadout(SpeedReadout readout, Vector2 valueSize)
    {
        readout.ValueSize = valueSize;
        var framed = FighterSpeedTape.FitReadout(new System.Numerics.Vector2(valueSize.x, valueSize.y),
            new System.Numerics.Vector2(readout.UnitSize.x, readout.UnitSize.y), speedTapeStyle.OutlinedStrokeWidth);
        var border = readout.Border;
        if (border is not null)
        {
            // Corners go top-left, top-right, bottom-right, bottom-left around the looped border.
            border.SetPosition(0, new Vector3(framed.Left, framed.HalfHeight, 0f));
            border.SetPosition(1, new Vector3(framed.Right, framed.HalfHeight, 0f));
            border.SetPosition(2, new Vector3(framed.Right, -framed.HalfHeight, 0f));
            border.SetPosition(3, new Vector3(framed.Left, -framed.HalfHeight, 0f));
        }
        PlaceReadoutLabel(readout.Value, valueSize, framed.ValueX);
        PlaceReadoutLabel(readout.Unit, readout.UnitSize, framed.UnitX);
        return framed.Left;
    }

#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static Color32 ToColor(HudRgb rgb) => new(rgb.R, rgb.G, rgb.B, 255);
#endif

    /// <summary>
    /// The compact width is three times the widest digit plus the point width, with the taller of
    /// the two heights. It is then widened, if needed, to fit the null-speed placeholder text.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static Vector2 MeasureCompactSpeedValue(TextMeshPro label)
    {
        Vector2 digit = Vector2.zero;
        foreach (char c in "0123456789")
            digit = Vector2.Max(digit, MeasureTapeText(label, c.ToString()));
        var point = MeasureTapeText(label, ".");
        var widest = new Vector2(3f * digit.x + point.x, Mathf.Max(digit.y, point.y));
        return Vector2.Max(widest, MeasureTapeText(label, FighterSpeedTape.FormatIndex(null)));
    }
#endif

    /// <summary>
    /// TMP preferred sizes are in the label's local units. Multiplying by its uniform scale gives
    /// the size in the parent's units.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static Vector2 MeasureTapeText(TextMeshPro label, string value)
        => label.GetPreferredValues(value) * label.transform.localScale.x;
#endif

    private static void PlaceReadoutLabel(TextMeshPro label, Vector2 size, float centreX)
    {
        // Converts the parent-space size back to local units by dividing by the same scale.
        label.rectTransform.sizeDelta = size / label.transform.localScale.x;
        label.transform.localPosition = new Vector3(centreX, 0f, -0.002f);
    }

    /// <summary>
    /// Skips the assignment when the text is unchanged.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static void SetTapeText(TextMeshPro label, string value)
    {
        if (label.text != value)
            label.text = value;
    }
#endif

    /// <summary>
    /// Creates a TextMeshPro label with the shared HUD font and a cached outline material. When the
    /// outline calls for it, it also adds a ring of black backing copies.
    /// </summary>
    private TextMeshPro CreateHudLabel(Transform parent, string name, Vector2 size,
        UnityTextAlignment alignment, float fontSize, float outlineWidth,
        float? smallestOutlineFontSize = null)
    {
        var labelObject = Child(parent, name);
        var label = labelObject.AddComponent<TextMeshPro>();
        // Every label uses uniform scale 0.024, which `MeasureTapeText` and
        // `PlaceReadoutLabel` depend on when converting sizes.
        label.transform.localScale = Vector3.one * 0.024f;
        label.rectTransform.sizeDelta = size;
        // Top-aligned labels pivot on their top edge. All others pivot on their vertical centre.
        label.rectTransform.pivot = new Vector2(
            0.5f,
            alignment == UnityTextAlignment.Top ? 1f : 0.5f);

        // Looked up once for all labels by name. If no loaded font matches, the new label's
        // default font is used.
        hudFont ??= Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .FirstOrDefault(font => font.name == LeaderboardFontName)
            ?? label.font;
        label.font = hudFont;
        label.fontSize = fontSize;
        var fontMaterial = hudFont.material;
        float strokeMax = Mathf.Max(
            fontMaterial.GetFloat("_WeightNormal"),
            fontMaterial.GetFloat("_WeightBold")) / 4f;
        // When `smallestOutlineFontSize` is given, the outline width and backing radius are
        // computed against that size instead of this label's own size.
        float outlineLimit = smallestOutlineFontSize ?? fontSize;
        float shaderWidth = HudTextOutline.ShaderWidth(
            outlineWidth, fontSize, strokeMax, outlineLimit);
        // Labels whose computed width is equal share one material instance.
        if (!hudTextMaterials.TryGetValue(shaderWidth, out var fontMaterialInstance))
        {
            fontMaterialInstance = CreateHudTextMaterial(fontMaterial, shaderWidth);
            hudTextMaterials.Add(shaderWidth, fontMaterialInstance);
        }

        label.fontSharedMaterial = fontMaterialInstance;
        label.alignment = alignment;
        label.richText = false;
        label.text = string.Empty;
        label.color = Color.white;

        // Recomputes mesh padding after the material is assigned.
        label.UpdateMeshPadding();
        // Backing copies use 20, one below the label, so the text sorts after
        // them.
        ConfigureTextRenderer(labelObject.GetComponent<MeshRenderer>(), 21);

        float backingRadius = HudTextOutline.BackingRadiusMeters(outlineWidth, outlineLimit);
        if (backingRadius > 0f)
            AddTextBacking(label, fontMaterial, backingRadius);
        return label;
    }

    // Eight opaque copies of the glyph mesh, offset in a ring behind the text.
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private void AddTextBacking(TextMeshPro text, Material fontMaterial, float radiusMeters)
    {
        // Created once from the first label's font material: black face, zero width, and the
        // outline keyword off.
        if (hudTextBackingMaterial is null)
        {
            hudTextBackingMaterial = CreateHudTextMaterial(fontMaterial, 0f);
            hudTextBackingMaterial.SetColor("_FaceColor", Color.black);
            hudTextBackingMaterial.DisableKeyword("OUTLINE_ON");
        }
        // Every copy renders this label's own mesh object and is not given a copy of it.
        var mesh = text.mesh;
        // Converts the radius in metres to the label's local units. The copies' positions are
        // local to the scaled label.
        float offset = radiusMeters / text.transform.localScale.x;
        const int copies = 8;
        for (int i = 0; i < copies; i++)
        {
            // Eight angles 45 degrees apart place the copies evenly around the glyphs.
            float angle = i * (2f * Mathf.PI / copies);
            var backing = Child(text.transform, "Text outline backing");
            backing.transform.localPosition = new Vector3(
                Mathf.Cos(angle) * offset, Mathf.Sin(angle) * offset, 0f);
            backing.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = backing.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = hudTextBackingMaterial;
            ConfigureTextRenderer(renderer, 20);
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private static void ConfigureTextRenderer(MeshRenderer renderer, int order)
    {
        renderer.sortingOrder = order;
        renderer.allowOcclusionWhenDynamic = false;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
#endif

    /// <summary>
    /// Copies the font material. The copy uses the mobile distance-field shader when `Shader.Find`
    /// locates it, and keeps the source shader otherwise.
    /// </summary>
    private Material CreateHudTextMaterial(Material fontMaterial, float outlineWidth)
    {
        var hudFontMaterial = new Material(fontMaterial);
        Keep(hudFontMaterial);
        var shader = Shader.Find("TextMeshPro/Mobile/Distance Field");
        if (shader != null)
            hudFontMaterial.shader = shader;
        // Depth test set to Always and render queue 4000, so the text draws over scene geometry
        // regardless of depth.
        hudFontMaterial.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
        hudFontMaterial.renderQueue = 4000;
        hudFontMaterial.SetColor("_FaceColor", Color.white);
        hudFontMaterial.SetColor("_OutlineColor", Color.black);
        // Face dilate and outline width get the same value, so the glyph grows as the outline
        // widens.
        hudFontMaterial.SetFloat("_FaceDilate", outlineWidth);
        hudFontMaterial.SetFloat("_OutlineWidth", outlineWidth);
        hudFontMaterial.SetFloat("_OutlineSoftness", 0f);
        hudFontMaterial.SetFloat("_Sharpness", 1f);
        hudFontMaterial.SetFloat("_PerspectiveFilter", 0f);
        hudFontMaterial.DisableKeyword("UNDERLAY_ON");
        hudFontMaterial.DisableKeyword("UNDERLAY_INNER");
        hudFontMaterial.EnableKeyword("OUTLINE_ON");
        return hudFontMaterial;
    }

    /// <summary>
    /// The label is created on the first call, and `offset` is applied only then. Later calls only
    /// refresh the text.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedTapeAndText.cs
    private void DrawXzLocation(System.Numerics.Vector3 offset, (float? X, float? Z) location)
    {
        if (xzLocationLabel is null)
        {
            xzLocationLabel = CreateHudLabel(
                instrumentAnchor,
                "X/Z location",
                new Vector2(12f, 6f),
                UnityTextAlignment.Center,
                xzLocationStyle.ValueFontSize,
                xzLocationStyle.TextOutlineWidth);
            xzLocationLabel.transform.localPosition = ToUnity(offset);
            xzLocationLabel.color = ToColor(xzLocationStyle.TextColor);
            xzLocationLabel.enableWordWrapping = false;
        }
        else if (shownXzLocation == location)
            return;

        shownXzLocation = location;
        var text =
            $"X {HudSignedDecimal.Format(location.X)} m\n" +
            $"Z {HudSignedDecimal.Format(location.Z)} m";
        if (xzLocationLabel.text != text)
            xzLocationLabel.text = text;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.SlipTube.cs
    private sealed record SlipTube(GameObject Root, HudLine Ball, Material BallMaterial, HudLine Trend, HudLine TrendHead, Vector3 Center, Vector3 Axis);
#endif
}
