using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawHeading(Transform headset, Vector3 forward)
    {
        // This is captured before the lazy creation below, so a new panel is filled in even when
        // the bearing equals the cached value, for example null on both.
        var created = headingPanel is null;
        var panel = headingPanel ?? (headingPanel = CreateHeadingPanel());
        panel.Root.SetPositionAndRotation(
            headset.position + headset.up * headingStyle.OffsetY,
            headset.rotation);
        var bearing = FighterHeading.Bearing(forward.x, forward.z, headingBearing);

        void DrawLabels(TextMeshPro[] labels, int interval, float height, Func<float, string> format)
        {
            var first = FirstMark(bearing, interval, panel.HalfSpan);
            for (var index = 0; index < labels.Length; index++)
            {
                var label = labels[index];
                var degrees = first + index * interval;
                var visible = PlaceMark(label.transform, bearing, degrees, height, panel.HalfSpan);
                if (visible)
                {
                    SetTapeText(label, format(FighterHeading.WrapDegrees(degrees)));
                }

                if (label.gameObject.activeSelf != visible)
                {
                    label.gameObject.SetActive(visible);
                }
            }
        }

        // Everything below redraws only when the bearing changed or the panel was just built.
        // Position and rotation above still follow the headset every frame. DrawLabels is declared
        // above but runs only after this check.
        if (!created && bearing == headingBearing)
        {
            return;
        }

        headingBearing = bearing;
        SetTapeText(panel.Index, bearing is { } value
            ? showHeadingTape ? FighterHeading.Format(value) : FighterHeading.Direction(value)
            : "—");
        var firstTick = FirstMark(bearing, 5, panel.HalfSpan);
        for (var index = 0; index < panel.Ticks.Length; index++)
        {
            var degrees = firstTick + index * 5;
            var tick = panel.Ticks[index];
            tick.Enabled = PlaceMark(tick.Transform, bearing, degrees, 0.15f, panel.HalfSpan);
            if (tick.Enabled)
            {
                tick.SetPosition(
                    1,
                    Vector3.up * (degrees % HeadingNumberInterval == 0
                        ? MajorHeadingTickHeight
                        : 0.014f));
            }
        }

        DrawLabels(panel.Numbers, HeadingNumberInterval, panel.NumberHeight, FighterHeading.Format);
        DrawLabels(panel.Directions, 45, panel.DirectionHeight, FighterHeading.Direction);
    }
#endif

    /// <summary>
    /// This rounds the left edge of the window up to the next multiple of interval. With bearing
    /// 97, halfSpan 20 and interval 5, (77 / 5) rounds up to 16, giving 80. The result can be
    /// negative or above 360, so labels go through WrapDegrees. A null bearing uses 0 here, but
    /// PlaceMark then hides every mark.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private static int FirstMark(float? bearing, int interval, float halfSpan) =>
        Mathf.CeilToInt(((bearing ?? 0) - halfSpan) / interval) * interval;
#endif

    private bool PlaceMark(Transform mark, float? bearing, int degrees, float height, float halfSpan)
    {
        // A mark is hidden when there is no bearing or it falls outside ±halfSpan of the bearing.
        // The caller uses the return value to toggle visibility.
        if (bearing is not { } value || Mathf.Abs(degrees - value) > halfSpan)
        {
            return false;
        }

        var x = FighterHeading.MarkX(
            degrees - value,
            halfSpan,
            headingStyle.WidthMeters / 2f);
        mark.localPosition = new Vector3(x, height, HeadingDepth);
        return true;
    }

    private HeadingPanel CreateHeadingPanel()
    {
        var panel = Child(root.transform, "Heading instruments").transform;
        HudLine[] ticks = [];
        TextMeshPro[] numbers = [];
        TextMeshPro[] directions = [];
        var numberHeight = 0.214f;
        var directionHeight = 0f;
        var compass = headingStyle.Compass;
        var halfSpan = FighterHeading.HalfSpan(
            headingStyle.WidthMeters / 2f,
            HeadingDepth,
            headingStyle.AngularSpanDegrees);

        // The outline and its backing are sized for the smallest font in the row.
        var labels = new HorizonArgs { panel = panel, halfSpan = halfSpan };
        TextMeshPro Label(string name, HeadingTextStyle style, float scale, float smallestFont) =>
            HeadingLabel(name, style, scale, smallestFont, ref labels);

        var smallestLabel = Mathf.Min(
            headingStyle.Text.ValueSize,
            headingStyle.TickSize);
        var heading = showHeadingTape
            ? Label(
                "Current heading",
                headingStyle.Text,
                headingStyle.Text.ValueSize,
                smallestLabel)
            : Label("Current direction", compass, compass.ValueSize, compass.ValueSize);
        heading.transform.localPosition = new Vector3(0, 0.075f, HeadingDepth);

        if (showHeadingTape)
        {
            var lineColor = ColorMaterial(hitbox.shader, ToColor(headingStyle.LineColor));

            HudLine TapeLine(string name, params Vector3[] points) =>
                Line(
                    panel,
                    name,
                    lineColor,
                    headingStyle.LineWidth,
                    headingStyle.LineOutlineWidth,
                    DrawOrder.Wireframe,
                    points);

            var marker = new Vector3(0, 0.138f, HeadingDepth - 0.003f);
            TapeLine(
                "Heading index",
                marker + new Vector3(-0.012f, -0.018f, 0),
                marker,
                marker + new Vector3(0.012f, -0.018f, 0));
            // The pool holds one tick per 5 degrees of the full circle. Only the ones inside the
            // span are placed each redraw, and PlaceMark hides the rest.
            ticks = new HudLine[360 / HeadingTickInterval];
            for (var index = 0; index < ticks.Length; index++)
            {
                ticks[index] = TapeLine("Heading tick", Vector3.zero, Vector3.up);
            }

            numbers = new TextMeshPro[360 / HeadingNumberInterval];
            for (var index = 0; index < numbers.Length; index++)
            {
                numbers[index] = Label(
                    "Heading tick value",
                    headingStyle.Text,
                    headingStyle.TickSize,
                    smallestLabel);
            }

            var numberBounds = MeasureRow(
                numbers[0],
                HeadingNumberInterval,
                FighterHeading.Format,
                headingStyle.Text.OutlineWidth,
                smallestLabel);
            var directionAnchor = 0.176f
                + headingStyle.LineWidth / 2f
                + headingStyle.LineOutlineWidth;
            // The number row's lowest measured extent is kept at least HeadingLabelGap above the
            // tick-line top, which includes half the line width and the outline. 0.214 is a floor
            // that this can only raise.
            numberHeight = Mathf.Max(
                numberHeight,
                directionAnchor + HeadingLabelGap - numberBounds.Bottom);

            if (headingStyle.ShowCompassLabels)
            {
                directions = new TextMeshPro[360 / 45];
                for (var index = 0; index < directions.Length; index++)
                {
                    directions[index] = Label(
                        "Compass direction",
                        compass,
                        compass.ValueSize,
                        compass.ValueSize);
                }

                var directionBounds = MeasureRow(
                    directions[0],
                    45,
                    FighterHeading.Direction,
                    compass.OutlineWidth,
                    compass.ValueSize);
                // The direction row is stacked HeadingLabelGap above the highest number glyph,
                // using the measured bounds of both rows.
                directionHeight = numberHeight
                    + numberBounds.Top
                    + HeadingLabelGap
                    - directionBounds.Bottom;
            }
        }

        return new(
            panel,
            heading,
            ticks,
            numbers,
            numberHeight,
            directions,
            directionHeight,
            halfSpan);
    }

    /// <summary>
    /// Every label this row can show is rendered once to find its worst-case vertical extent in
    /// panel units. The result is then padded by the outline backing radius. The probe label's text
    /// is left empty afterwards.
    /// </summary>
    private static (float Bottom, float Top) MeasureRow(
        TextMeshPro label,
        int interval,
        Func<float, string> format,
        float outlineWidth,
        float smallestFont)
    {
        var bottom = float.PositiveInfinity;
        var top = float.NegativeInfinity;
        var localHeight = label.transform.localScale.y;
        for (var degrees = 0; degrees < 360; degrees += interval)
        {
            label.text = format(degrees);
            label.ForceMeshUpdate();
            var bounds = label.textBounds;
            // textBounds is in the label's local space, so it is scaled by localScale.y to get
            // panel units.
            bottom = Mathf.Min(bottom, bounds.min.y * localHeight);
            top = Mathf.Max(top, bounds.max.y * localHeight);
        }

        label.text = string.Empty;
        var backingRadius = HudTextOutline.BackingRadiusMeters(
            outlineWidth,
            smallestFont);
        return (bottom - backingRadius, top + backingRadius);
    }

    private void DrawIronBoots(
        Transform headset,
        Vector3 defaultHudPosition,
        System.Numerics.Vector3 offset,
        IronBootsDisplay? frame)
    {
        if (frame is not { } currentFrame)
        {
            if (ironBootsPanel is { Root.activeSelf: true })
            {
                ironBootsPanel.Root.SetActive(false);
            }

            // Clearing both caches makes the next non-null frame rebuild even if it carries the
            // sample shown before hiding.
            shownIronBoots = null;
            shownDiagram = null;
            return;
        }

        var sample = currentFrame.Sample;
        var retained = currentFrame.Retained;
        // The diagram is rebuilt only when a different sample object arrives. Reference equality
        // is used, so an equal but new sample still rebuilds.
        var changed = !ReferenceEquals(shownIronBoots, sample);
        if (changed)
        {
            // The previous plane normal is reused only for the same structure, which keeps the
            // diagram from flipping between samples of one block. A different structure starts
            // with no plane.
            var plane = shownIronBoots?.Structure == sample.Structure
                ? shownDiagram?.PlaneNormal
                : null;
            shownDiagram = IronBootsDiagram.Build(sample, plane);
            shownIronBoots = sample;
        }

        // Build can return null. Then the panel is hidden but the sample stays cached, so it is
        // not rebuilt until the sample changes.
        if (shownDiagram is not { } diagram)
        {
            ironBootsPanel?.Root.SetActive(false);
            return;
        }

        var panel = ironBootsPanel ??= CreateIronBootsPanel();
        PlaceOnHeadset(panel.Root.transform, headset, defaultHudPosition, offset);
        // Geometry and text change only with the sample. Placement above and the last-contact
        // toggle below run every frame.
        if (changed)
        {
            SetDiagramPath(panel.Box, diagram.Section);
            SetDiagramPath(panel.Player, diagram.Player);
            panel.Player.Enabled = diagram.Player.Length > 0;
            SetDiagramPath(panel.Foot, diagram.Foot);
            panel.Foot.Enabled = diagram.Foot.Length > 0;
            panel.Velocity.SetPosition(0, DiagramPoint(diagram.Feet));
            panel.Velocity.SetPosition(1, DiagramPoint(diagram.VelocityTip));
            panel.Velocity.Enabled = diagram.Arrowhead.Length > 0;
            SetDiagramPath(panel.Arrowhead, diagram.Arrowhead);
            panel.Arrowhead.Enabled = panel.Velocity.Enabled;
            panel.OriginRay.SetPosition(0, DiagramPoint(diagram.Feet));
            panel.OriginRay.SetPosition(1, DiagramPoint(diagram.Origin));
            SetDiagramDot(panel.Origin, diagram.Origin);
            SetDiagramDot(panel.Feet, diagram.Feet);
            panel.Contact.Transform.localPosition = DiagramPoint(diagram.Contact);
            panel.LastContact.text = sample.EstimatedContact ? "Last contact (estimated)" : "Last contact";
            SetDiagramPath(panel.Arc, diagram.Arc);
            panel.Arc.Enabled = diagram.Arc.Length > 0 && sample.Alignment is not null;
            // One arc material is made on first use and recoloured with the warning colour.
            var warningColor = IronBootsWarningColor(IronBootsWarning.Evaluate(sample));
            var arcMaterial = ironBootsArcMaterial ??= ColorMaterial(hitbox.shader, warningColor);
            arcMaterial.SetColor("_Color", warningColor);
            panel.Arc.Material = arcMaterial;
            // The angle text takes the arc colour moved 30% toward white.
            panel.Angle.color = Color.Lerp(warningColor, Color.white, 0.3f);
            panel.Angle.text = sample.Alignment is { } readout
                ? FormattableString.Invariant($"{readout.AngleDegrees:F0} deg")
                : string.Empty;
            panel.Angle.transform.localPosition =
                DiagramPoint(diagram.AngleLabel) + Vector3.back * 0.004f;
            // This fallback colour cycles with the pool generation. For example, generation 7 with
            // 4 materials gives index 3. A colour assigned in structureColors takes precedence.
            var materialIndex = (int)(sample.Structure.PoolGeneration % (uint)structureMaterials.Length);
            var structureMaterial = structureColors.TryGetValue(
                                        sample.Structure,
                                        out var colorIndex)
                ? structureMaterials[colorIndex]
                : structureMaterials[materialIndex];
            panel.Box.Material = structureMaterial;
            panel.OriginRay.Material = structureMaterial;
            panel.Origin.Material = structureMaterial;
        }

        // Retained can change without a new sample, so this is checked every frame.
        if (panel.LastContact.gameObject.activeSelf != retained)
        {
            panel.LastContact.gameObject.SetActive(retained);
        }

        if (!panel.Root.activeSelf)
        {
            panel.Root.SetActive(true);
        }
    }

#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private IronBootsPanel CreateIronBootsPanel()
    {
        var panel = Child(anchor, "Iron Boots diagram");
        var transform = panel.transform;
        var box = Line(
            transform,
            "Box cross-section",
            hitbox,
            0.0016f,
            DrawOrder.Wireframe);
        box.Loop = true;
        var player = Line(
            transform,
            "Player profile",
            hitbox,
            0.0018f,
            DrawOrder.Wireframe);
        player.Loop = true;
        var foot = Line(
            transform,
            "Foot collider section",
            hitbox,
            0.0014f,
            DrawOrder.Wireframe);
        foot.Loop = true;
        // Two-point lines start at placeholder points. DrawIronBoots sets the real ends whenever
        // the sample changes.
        var velocity = Line(
            transform,
            "VR velocity",
            hitbox,
            0.0022f,
            DrawOrder.StructurePush,
            Vector3.zero,
            Vector3.one);
        var arrowhead = Line(
            transform,
            "Velocity arrowhead",
            hitbox,
            0.0022f,
            DrawOrder.StructurePush);
        var ray = Line(
            transform,
            "Ray to structure origin",
            hitbox,
            0.0022f,
            DrawOrder.StructurePush,
            Vector3.zero,
            Vector3.one);
        var origin = Line(
            transform,
            "Structure origin",
            hitbox,
            0.0055f,
            DrawOrder.LiveRim,
            Vector3.zero,
            Vector3.one);
        var feet = Line(
            transform,
            "Feet",
            hitbox,
            0.0055f,
            DrawOrder.LiveRim,
            Vector3.zero,
            Vector3.one);
        var contact = Line(
            transform,
            "Contact on box surface",
            hitbox,
            0.0012f,
            DrawOrder.LiveRim,
            Arc(0.006f, 24));
        var arc = Line(
            transform,
            "Approach angle arc",
            hitbox,
            0.0018f,
            DrawOrder.LiveFace);
        var angle = CreateHudLabel(
            transform,
            "Approach angle",
            new Vector2(8f, 4f),
            TextAlignmentOptions.Center,
            ironBootsStyle.TextFontSize,
            ironBootsStyle.TextOutlineWidth);
        var lastContact = CreateHudLabel(
            transform,
            "Last contact",
            new Vector2(28f, 4f),
            TextAlignmentOptions.Center,
            ironBootsStyle.TextFontSize,
            ironBootsStyle.TextOutlineWidth);
        // The label starts hidden and is shown only while the frame is retained.
        lastContact.transform.localPosition = new Vector3(0f, 0.095f, -0.004f);
        lastContact.gameObject.SetActive(false);
        return new(
            panel,
            box,
            player,
            foot,
            velocity,
            arrowhead,
            ray,
            origin,
            feet,
            contact,
            arc,
            angle,
            lastContact);
    }
#endif

    /// <summary>
    /// Puts a panel at the HUD position shifted along the headset's own axes, turned with the
    /// headset.
    /// </summary>
    private static void PlaceOnHeadset(Transform panel, Transform headset, Vector3 defaultHudPosition,
        System.Numerics.Vector3 offset)
    {
        var worldPosition = defaultHudPosition
                           + headset.right * offset.X
                           + headset.up * offset.Y
                           + headset.forward * offset.Z;
        panel.SetPositionAndRotation(worldPosition, headset.rotation);
    }

    private static void SetDiagramPath(HudLine line, System.Numerics.Vector2[] points)
    {
        // The count is reset only when it differs. Every position is still rewritten.
        if (line.PositionCount != points.Length)
        {
            line.PositionCount = points.Length;
        }

        for (var index = 0; index < points.Length; index++)
        {
            line.SetPosition(index, DiagramPoint(points[index]));
        }
    }

    /// <summary>
    /// Two points 0.0008 apart form a dot because the line width and round caps cover the short
    /// segment.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private static void SetDiagramDot(HudLine line, System.Numerics.Vector2 point)
    {
        var center = DiagramPoint(point);
        line.SetPosition(0, center + Vector3.left * 0.0004f);
        line.SetPosition(1, center + Vector3.right * 0.0004f);
    }
#endif

    private static Vector3 DiagramPoint(System.Numerics.Vector2 point) => new(point.X, point.Y, 0f);

    /// <summary>
    /// Widths here are scaled by the physics style, which also supplies the outline thickness.
    /// </summary>
    private HudLine Line(
        Transform parent,
        string name,
        Material material,
        float width,
        DrawOrder order,
        params Vector3[] points) =>
        Line(
            parent,
            name,
            material,
            width * physicsStyle.LineWidthScale,
            physicsStyle.LineOutlineThicknessMeters,
            order,
            points);

    private HudLine Line(
        Transform parent,
        string name,
        Material material,
        float width,
        float outlineThickness,
        DrawOrder order,
        params Vector3[] points)
    {
        // Each DrawOrder gets two sorting slots: the outline at the even slot and the fill one
        // above it. Because of this, an outline never covers its own fill, and lines of different
        // orders never interleave.
        var sortingOrder = (int)order * 2;
        var owner = Child(parent, name);
        var renderer = CreateLineRenderer(owner, material, width, sortingOrder + 1);
        var outlineOwner = Child(renderer.transform, "Black outline");
        // The outline extends thickness past each side of the fill. For example, width 0.002 with
        // thickness 0.001 gives 0.004.
        var outline = CreateLineRenderer(
            outlineOwner,
            lineOutline,
            width + 2f * outlineThickness,
            sortingOrder);
        var line = new HudLine(renderer, outline, width, outlineThickness)
        {
            PositionCount = points.Length
        };
        for (var index = 0; index < points.Length; index++)
        {
            line.SetPosition(index, points[index]);
        }

        return line;
    }

    private static LineRenderer CreateLineRenderer(
        GameObject owner,
        Material material,
        float width,
        int sortingOrder)
    {
        var renderer = owner.AddComponent<LineRenderer>();
        // Points are local to each line's owner, so lines move with their parent panel.
        renderer.useWorldSpace = false;
        renderer.sharedMaterial = material;
        renderer.sortingOrder = sortingOrder;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.startWidth = width;
        renderer.endWidth = width;
        // Rounded caps are needed for the two-point dots to look round.
        renderer.numCapVertices = 5;
        return renderer;
    }

#if REPEATED_COPY // built from FlightHudView.PitchLadderAndBank.cs
    private void DrawNormalSpeedArrows(
        FlightHudFrame frame,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity>? velocities,
        Quaternion worldToView,
        Quaternion bodyToView)
    {
        // One counter is shared by live and break arrows, so both draw from the same pool.
        // Anything past used is hidden at the end.
        var used = 0;
        if (showNormalSpeed && velocities is not null)
        {
            foreach (var structure in frame.Structures)
            {
                if (!velocities.TryGetValue(structure.Key, out var velocity)
                    || velocity.Normal is not { } normalSpeed)
                {
                    continue;
                }

                DrawNormalSpeedArrow(
                    structure.Key,
                    velocity.CenterOffset,
                    -velocity.CenterOffset.normalized,
                    normalSpeed.Value,
                    worldToView,
                    normalSpeed.EstimateGapSquared is not null,
                    ref used);
            }
        }

        if (showNormalSpeedOnBreak)
        {
            foreach (var lossPair in frame.Breaks)
            {
                if (lossPair.PlayerContact is not { } loss
                    || loss.Placement is not { } placement
                    || loss.NormalMetersPerSecond is not { } speed
                    || loss.NormalTowardPlayerWorld is not { } direction)
                {
                    continue;
                }

                DrawNormalSpeedArrow(
                    lossPair.Key,
                    ToUnity(placement.Offset(loss.CenterWorld)),
                    ToUnity(direction),
                    speed,
                    LossRotation(placement, bodyToView),
                    loss.LinearEstimate,
                    ref used);
            }
        }

        HideUnused(normalSpeedArrows, used);
    }
#endif

    private void DrawNormalSpeedArrow(
        StructureKey key,
        Vector3 centerOffset,
        Vector3 direction,
        float normalSpeed,
        Quaternion rotation,
        bool estimated,
        ref int used)
    {
        var magnitude = Mathf.Abs(normalSpeed);
        // This rejects zero, infinite or NaN speeds. The negated comparison also rejects a NaN
        // direction, and 0.5 requires a roughly unit direction.
        if (!float.IsFinite(magnitude) || magnitude == 0f || !(direction.sqrMagnitude > 0.5f))
        {
            return;
        }

        // Estimated speeds use the dimmed variant of the structure's assigned colour.
        var material = estimated
            ? dimStructureMaterials[structureColors[key]]
            : StructureMaterial(key);
        // A negative speed flips the arrow to point along the reverse of direction.
        var signedDirection = direction * Mathf.Sign(normalSpeed);
        // Length is 0.15 × 0.085 metres per m/s, capped at 0.14. For example, 5 m/s gives about
        // 0.064, and the cap is reached near 11 m/s.
        var length = Mathf.Min(magnitude * VelocityArrowSeconds * 0.085f, 0.14f);
        DrawMotionArrow(
            normalSpeedArrows,
            ref used,
            material,
            rotation * centerOffset,
            rotation * signedDirection,
            length,
            DrawOrder.StructureNormalSpeed);
    }

    /// <summary>
    /// This gives the point on a vertical capsule's surface nearest to a structure point. The
    /// height is clamped onto the axis segment, then the point moves out by the 0.225 radius. The
    /// half-height and radius match BuildCapsuleWire.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.Projections.cs
    private static System.Numerics.Vector3 ContactPoint(
        System.Numerics.Vector3 capsuleCenter,
        System.Numerics.Vector3 structure)
    {
        var halfHeight = 0.61249995f;
        var projectedAxisHeight = Mathf.Clamp(
            structure.Y - capsuleCenter.Y,
            -halfHeight,
            halfHeight);
        var axisPoint = new System.Numerics.Vector3(
            capsuleCenter.X,
            capsuleCenter.Y + projectedAxisHeight,
            capsuleCenter.Z);
        var delta = structure - axisPoint;
        var distance = delta.Length();
        // When the structure lies on the axis there is no direction, so the axis point is returned
        // instead of dividing by a near-zero distance.
        return distance < 0.0001f
            ? axisPoint
            : axisPoint
              + delta / distance
              * 0.225f;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.Projections.cs
    private void Place(
        System.Numerics.Vector3[][] wire,
        System.Numerics.Vector3 position,
        System.Numerics.Quaternion rotation,
        Material material,
        ref int used,
        System.Numerics.Vector3? hudOrigin,
        bool warning = false)
    {
        // Ghosts and their lines are pooled and grow on demand. The caller's counter marks how
        // many are in use this frame.
        if (used == ghosts.Count)
        {
            ghosts.Add(new());
        }

        var ghost = ghosts[used++];
        for (var index = 0; index < wire.Length; index++)
        {
            if (index == ghost.Lines.Count)
            {
                var outline = CreateProjectionLine(material);
                // The toggle below only runs when the warning state changes. A line added to a
                // ghost that is already warning therefore needs the warning outline here.
                if (ghost.Warning)
                {
                    ApplyProjectionOutline(outline, true);
                }

                ghost.Lines.Add(outline);
            }

            var line = ghost.Lines[index];
            line.Material = ProjectionMaterial(material);
            var points = wire[index];
            if (line.PositionCount != points.Length)
            {
                line.PositionCount = points.Length;
            }

            for (var point = 0; point < points.Length; point++)
            {
                line.SetPosition(
                    point,
                    ProjectionPoint(
                        position + System.Numerics.Vector3.Transform(points[point], rotation),
                        hudOrigin));
            }

            line.Enabled = true;
        }

        // Lines left over from a larger earlier wire are disabled rather than removed.
        for (var index = wire.Length; index < ghost.Lines.Count; index++)
        {
            ghost.Lines[index].Enabled = false;
        }

        if (ghost.Warning != warning)
        {
            ghost.Warning = warning;
            foreach (var line in ghost.Lines)
            {
                ApplyProjectionOutline(line, warning);
            }
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.Projections.cs
    private void ApplyProjectionOutline(HudLine line, bool warning)
    {
        var radius = heldStyle.InPhysicsHud
            ? physicsStyle.LineOutlineThicknessMeters
            : flightPathStyle.PathOutlineWidth * flightPathStyle.ProjectionOutlineScale;
        if (!warning)
        {
            line.SetOutline(ProjectionOutline(), radius);
            return;
        }

        // Like the other projection copies, this is built once with the projection opacity and
        // kept in materials.
        if (projectionWarningOutline is null)
        {
            projectionWarningOutline = new Material(hitWarningOutline);
            materials.Add(projectionWarningOutline);
            var color = hitWarningOutline.GetColor("_Color");
            projectionWarningOutline.SetColor("_Color", new Color(
                color.r,
                color.g,
                color.b,
                flightPathStyle.ProjectionOpacity));
        }

        // The warning outline keeps the ratio of warning to normal thickness, never below 1. The
        // divisor is floored to avoid dividing by zero. For example, 0.001 normal and 0.003
        // warning give 3, so a 0.0015 radius becomes 0.0045. The result is never thinner than the
        // warning thickness.
        var warningMultiplier = Mathf.Max(
            1f,
            physicsStyle.HitWarningOutlineThicknessMeters
            / Mathf.Max(0.000001f, physicsStyle.LineOutlineThicknessMeters));
        line.SetOutline(
            projectionWarningOutline,
            Mathf.Max(radius * warningMultiplier, physicsStyle.HitWarningOutlineThicknessMeters));
    }
#endif

    private Vector3 ProjectionPoint(
        System.Numerics.Vector3 world,
        System.Numerics.Vector3? hudOrigin)
    {
        if (hudOrigin is { } origin)
        {
            // With a HUD origin, world offsets are shrunk by 0.085 and placed around the anchor.
            // Without one, the world position is used as is.
            var hudMeters = (world - origin) * 0.085f;
            return anchor.position + ToUnity(hudMeters);
        }

        return ToUnity(world);
    }

#if REPEATED_COPY // built from FlightHudView.Projections.cs
    private HudLine CreateProjectionLine(Material material)
    {
        var points = new[] { Vector3.zero, Vector3.up };
        HudLine line;
        float radius;
        if (heldStyle.InPhysicsHud)
        {
            line = Line(
                root.transform,
                "Projection",
                ProjectionMaterial(material),
                0.0016f,
                DrawOrder.Wireframe,
                points);
            radius = physicsStyle.LineOutlineThicknessMeters;
        }
        else
        {
            radius = flightPathStyle.PathOutlineWidth * flightPathStyle.ProjectionOutlineScale;
            line = Line(
                root.transform,
                "Projection",
                ProjectionMaterial(material),
                flightPathStyle.PathWidth * flightPathStyle.ProjectionLineScale,
                radius,
                DrawOrder.Wireframe,
                points);
        }

        line.SetOutline(ProjectionOutline(), radius);
        return line;
    }
#endif

    /// <summary>
    /// There is one translucent copy per source material, cached and tracked in materials. Colour
    /// is kept and alpha is set to the projection opacity.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.Projections.cs
    private Material ProjectionMaterial(Material source)
    {
        if (!projectionMaterials.TryGetValue(source, out var material))
        {
            material = new Material(source);
            materials.Add(material);
            var color = source.GetColor("_Color");
            material.SetColor("_Color", new Color(
                color.r,
                color.g,
                color.b,
                flightPathStyle.ProjectionOpacity));
            projectionMaterials[source] = material;
        }

        return material;
    }
#endif

    private Material ProjectionOutline()
    {
        if (projectionOutline is null)
        {
            projectionOutline = new Material(lineOutline);
            Keep(projectionOutline);
            var color = lineOutline.GetColor("_Color");
            projectionOutline.SetColor("_Color", new Color(
                color.r,
                color.g,
                color.b,
                flightPathStyle.ProjectionOpacity));
        }

        return projectionOutline;
    }

    private static System.Numerics.Vector3[][] FallbackWire(ProjectionBody body)
    {
        var half = body.HalfExtents;
        if (body.Sphere)
        {
            // A sphere is drawn as three great circles in the YZ, XZ and XY planes, using half.X
            // as the radius. The extra step repeats the first point to close each ring.
            var rings = new System.Numerics.Vector3[3][];
            for (var axis = 0; axis < 3; axis++)
            {
                rings[axis] = new System.Numerics.Vector3[CapsuleCapSteps + 1];
                for (var step = 0; step <= CapsuleCapSteps; step++)
                {
                    var angle = step * (2f * Mathf.PI / CapsuleCapSteps);
                    var a = Mathf.Cos(angle) * half.X;
                    var b = Mathf.Sin(angle) * half.X;
                    rings[axis][step] = axis switch
                    {
                        0 => new System.Numerics.Vector3(0, a, b),
                        1 => new System.Numerics.Vector3(a, 0, b),
                        _ => new System.Numerics.Vector3(a, b, 0),
                    };
                }
            }

            return rings;
        }

        var corners = new System.Numerics.Vector3[8];
        for (var index = 0; index < 8; index++)
        {
            corners[index] = new(
                (index & 1) == 0 ? -half.X : half.X,
                (index & 2) == 0 ? -half.Y : half.Y,
                (index & 4) == 0 ? -half.Z : half.Z);
        }

        var edges = new List<System.Numerics.Vector3[]>();
        for (var index = 0; index < 8; index++)
        {
            // Each corner links to the corner that differs in one unset bit. This visits each of
            // the 12 box edges exactly once.
            for (var axis = 1; axis <= 4; axis <<= 1)
            {
                if ((index & axis) == 0)
                {
                    edges.Add([corners[index], corners[index | axis]]);
                }
            }
        }

        return edges.ToArray();
    }

    private static System.Numerics.Vector3[][] BuildCapsuleWire()
    {
        var halfHeight = 0.61249995f;
        var radius = 0.225f;
        var profile = new System.Numerics.Vector3[CapsuleWireSteps * 2 + 3];
        var orthogonal = new System.Numerics.Vector3[profile.Length];

        // Step 0..N traces the top half-circle, raised by halfHeight. Each mirror point is that
        // point reflected through the centre, so it traces the bottom half. The jump from step N
        // to the first mirror point draws the left straight side.
        for (var step = 0; step <= CapsuleWireSteps; step++)
        {
            var angle = step * (Mathf.PI / CapsuleWireSteps);
            var sideways = radius * Mathf.Cos(angle);
            var height = halfHeight + radius * Mathf.Sin(angle);
            var mirror = step + CapsuleWireSteps + 1;
            profile[step] = new(sideways, height, 0);
            profile[mirror] = new(-sideways, -height, 0);
            orthogonal[step] = new(0, height, sideways);
            orthogonal[mirror] = new(0, -height, -sideways);
        }

        // The final point equals the first one and closes the right straight side of the outline.
        var sentinel = profile.Length - 1;
        profile[sentinel] = new(radius, halfHeight, 0);
        orthogonal[sentinel] = new(0, halfHeight, radius);
        return [profile, orthogonal];
    }
}
