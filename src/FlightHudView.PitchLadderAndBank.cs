/*
 * Draws the closing-speed arrows, the pitch ladder and the bank-angle scale of the flight HUD,
 * reusing pooled or lazily built scene objects instead of rebuilding them each frame.
 * DrawNormalSpeedArrows fills a shared arrow pool from per-structure velocities and from break
 * contacts, then hides whatever the frame did not use. DrawPitchAndBank takes one attitude reading
 * per call and passes it, with a marker material chosen from it, to the ladder and to the bank
 * scale. Both panels are created on first use and kept in fields afterwards, and they are shown
 * only while a reading exists.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView
{
    /// <summary>
    /// Arrows from structures and from breaks share one counter, so together they fill the pool
    /// from index zero, and HideUnused turns off every arrow past the last one drawn this frame.
    /// </summary>
    private void DrawNormalSpeedArrows(
        FlightHudFrame frame,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity>? velocities,
        Quaternion worldToView,
        Quaternion bodyToView
    )
    {
        int used = 0;
        if (showNormalSpeed && velocities is not null)
        {
            foreach (HudStructureFrame structure in frame.Structures)
            {
                // A structure with no velocity entry, or with no normal component, is skipped and
                // takes no arrow.
                if (!velocities.TryGetValue(structure.Key, out HudStructureVelocity velocity))
                {
                    continue;
                }
                if (velocity.Normal is { } normal)
                {
                    // The direction is the reverse of the centre offset, pointing from the
                    // structure's centre back toward the offset's origin; a normal that came with
                    // a gap estimate is drawn dimmed.
                    DrawNormalSpeedArrow(
                        structure.Key,
                        velocity.CenterOffset,
                        -velocity.CenterOffset.normalized,
                        normal.Value,
                        worldToView,
                        normal.EstimateGapSquared.HasValue,
                        ref used
                    );
                }
            }
        }
        if (showNormalSpeedOnBreak)
        {
            foreach (HudBreak breakFrame in frame.Breaks)
            {
                // A break is drawn only when its player contact has a placement, a normal speed
                // and a normal direction; if any of them is missing, the break is skipped.
                if (
                    breakFrame.PlayerContact is not { Placement: { } placement }
                    || breakFrame.PlayerContact.NormalMetersPerSecond is not float normalSpeed
                    || breakFrame.PlayerContact.NormalTowardPlayerWorld is not System.Numerics.Vector3 normal
                )
                {
                    continue;
                }
                // Break arrows are rotated by a rotation built from the placement and the
                // body-to-view rotation, not by the world-to-view rotation used for structure
                // arrows.
                DrawNormalSpeedArrow(
                    breakFrame.Key,
                    ToUnity(placement.Offset(breakFrame.PlayerContact.CenterWorld)),
                    ToUnity(normal),
                    normalSpeed,
                    LossRotation(placement, bodyToView),
                    breakFrame.PlayerContact.LinearEstimate,
                    ref used
                );
            }
        }
        HideUnused(normalSpeedArrows, used);
    }

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private void DrawNormalSpeedArrow(
        StructureKey key,
        Vector3 centerOffset,
        Vector3 direction,
        float normalSpeed,
        Quaternion rotation,
        bool estimated,
        ref int used
    )
    {
        float speed = Mathf.Abs(normalSpeed);
        // When the speed is zero or not finite, or the direction is near zero, nothing is drawn
        // and the counter is unchanged. A unit vector has squared length 1, while normalizing a
        // zero offset yields a zero vector, which the 0.5 threshold rejects.
        if (!float.IsFinite(speed) || speed == 0 || direction.sqrMagnitude <= 0.5f)
        {
            return;
        }
        Material color = estimated ? dimStructureMaterials[structureColors[key]] : StructureMaterial(key);
        // A negative normal speed flips the arrow to point the opposite way; the magnitude of the
        // speed still sets the length.
        Vector3 along = direction * Mathf.Sign(normalSpeed);
        // The length grows by 0.01275 for each metre per second and is capped at 0.14. For
        // example, 4 m/s gives 0.051, and the cap is reached just under 11 m/s.
        float length = Mathf.Min(speed * 0.15f * 0.085f, 0.14f);
        DrawMotionArrow(normalSpeedArrows, ref used, color, rotation * centerOffset, rotation * along, length, DrawOrder.StructureNormalSpeed);
    }
#endif

    private void DrawPitchAndBank(
        Transform headset,
        SlipBallDisplay? face,
        SlipBallSupport? support
    )
    {
        // With both instruments off, faceAttitude.Update is not called, so the reading does not
        // advance while they are hidden.
        if (!showPitchLadder && !showBankAngle)
        {
            return;
        }
        Vector3 forward = headset.forward;
        FaceAttitudeReading? reading = faceAttitude.Update(
            face,
            support,
            new System.Numerics.Vector3(forward.x, forward.y, forward.z),
            Time.deltaTime
        );
        // Grey = a fallback reading or one without a structure; structure
        // color = the structure the reading was taken against.
        Material? markerColor = null;
        // markerColor stays null when there is no reading; DrawPitchLadder returns before using it
        // in that case.
        if (reading is { } solved)
        {
            // The grey material is built once, on first need, and cached in attitudeGrey.
            markerColor = solved.Fallback || solved.Structure is not StructureKey structure
                ? (attitudeGrey ??= ColorMaterial(hitbox.shader, new Color(0.55f, 0.55f, 0.55f)))
                : StructureMaterialOrFallback(structure);
        }

        if (showPitchLadder)
        {
            DrawPitchLadder(headset, reading, markerColor);
        }
        if (showBankAngle)
        {
            DrawBankScale(reading);
        }
    }

    private Material StructureMaterialOrFallback(StructureKey key)
    {
        // A structure with no assigned colour index gets one from its pool generation modulo the
        // material count. For example, generation 7 with 5 materials picks index 2.
        int fallback = (int)((uint)key.PoolGeneration % (ulong)structureMaterials.Length);
        return structureMaterials[structureColors.TryGetValue(key, out int color) ? color : fallback];
    }

    private void DrawPitchLadder(
        Transform headset,
        FaceAttitudeReading? reading,
        Material? markerColor
    )
    {
        // The panel is built on the first call and reused through pitchLadderPanel afterwards.
        PitchLadderPanel panel = pitchLadderPanel ??= CreatePitchLadderPanel();
        PitchLadderStyle style = pitchLadderStyle;
        // Visibility comes from PitchLadderGeometry given whether a reading exists, and SetActive
        // is called only when that state changes.
        bool visible = PitchLadderGeometry.ShowLadder(reading is not null);
        if (panel.Root.gameObject.activeSelf != visible)
        {
            panel.Root.gameObject.SetActive(visible);
        }
        if (!visible)
        {
            return;
        }
        Vector3 look = headset.forward;
        // The yaw helper receives the previous frame's yaw together with the reading's travel
        // direction and the headset's look direction.
        panel.YawDegrees = PitchLadderGeometry.LadderYaw(
            style.Orientation,
            reading?.Travel,
            new System.Numerics.Vector3(look.x, look.y, look.z),
            panel.YawDegrees
        );
        // The root follows the headset's position but turns only about the vertical axis, so the
        // ladder does not roll or pitch with the head.
        panel.Root.SetPositionAndRotation(
            headset.position,
            Quaternion.Euler(0f, panel.YawDegrees, 0f)
        );

        // Rungs are chosen around the current pitch, or around level when there is no reading, in
        // 10-degree steps.
        float[] rungs = PitchLadderGeometry.VisibleElevations(
            reading?.Attitude.PitchDegrees ?? 0f,
            10f,
            style.VisibleRungs
        );
        // Rung visibility is only rewritten when the shown rung set changes.
        string shown = string.Join(",", rungs);
        if (shown != panel.ShownRungs)
        {
            panel.ShownRungs = shown;
            foreach ((float elevation, GameObject rung) in panel.Rungs)
            {
                // Matching uses exact float equality between the visible elevations and the
                // dictionary keys; both come from PitchLadderGeometry with the same 10-degree
                // step.
                bool wanted = Array.IndexOf(rungs, elevation) >= 0;
                if (rung.activeSelf != wanted)
                {
                    rung.SetActive(wanted);
                }
            }
        }

        bool present = reading is not null;
        // The dot and both wings are switched on and off together with the presence of a reading.
        panel.MarkerDot.Enabled = panel.MarkerLeft.Enabled = panel.MarkerRight.Enabled = present;
        if (reading is not FaceAttitudeReading marked)
        {
            return;
        }
        (System.Numerics.Vector3 dot, System.Numerics.Vector3[] left, System.Numerics.Vector3[] right, bool clipped) =
            PitchLadderGeometry.Marker(
                PitchLadderGeometry.RelativeAzimuth(marked.Travel, panel.YawDegrees),
                marked.Attitude,
                style.WidthDegrees,
                style.MarkerSizeDegrees,
                style.DistanceMeters
            );
        // The dot is drawn as a short segment through the marker point, running from the left
        // wing's first point toward the right wing's. Its half-length is 0.0004 times the same
        // stroke scale used for the line widths.
        Vector3 lateral = ToUnity(right[0] - left[0]).normalized
            * (0.0004f * FighterHorizon.StrokeScale(style.DistanceMeters));
        panel.MarkerDot.SetPosition(0, ToUnity(dot) - lateral);
        panel.MarkerDot.SetPosition(1, ToUnity(dot) + lateral);
        // Each wing line was created with three positions, and the points the geometry returns are
        // written in order.
        for (int point = 0; point < left.Length; point++)
        {
            panel.MarkerLeft.SetPosition(point, ToUnity(left[point]));
            panel.MarkerRight.SetPosition(point, ToUnity(right[point]));
        }
        // markerColor is non-null here, because DrawPitchAndBank sets it whenever a reading
        // exists.
        panel.MarkerDot.Material = panel.MarkerRight.Material = panel.MarkerLeft.Material = markerColor!;
    }

    /// <summary>
    /// Builds one rung object for each 10-degree elevation, keyed by elevation so that
    /// DrawPitchLadder can show only the visible ones. Stroke widths and label scale are multiplied
    /// by the stroke scale for the ladder's distance.
    /// </summary>
    private PitchLadderPanel CreatePitchLadderPanel()
    {
        PitchLadderStyle style = pitchLadderStyle;
        GameObject ladderRoot = Child(root.transform, "Pitch ladder");
        Material lineColor = ColorMaterial(hitbox.shader, ToColor(style.LineColor));
        float strokeScale = FighterHorizon.StrokeScale(style.DistanceMeters);
        float stroke = style.LineWidth * strokeScale;
        float strokeOutline = style.LineOutlineWidth * strokeScale;
        Dictionary<float, GameObject> rungs = new();
        foreach (float elevation in PitchLadderGeometry.Elevations(10f))
        {
            GameObject rung = Child(ladderRoot.transform, $"Rung {elevation:0}");
            rungs[elevation] = rung;
            foreach (System.Numerics.Vector3[] piece in PitchLadderGeometry.Rung(
                elevation,
                style.WidthDegrees,
                style.DistanceMeters
            ))
            {
                Vector3[] points = new Vector3[piece.Length];
                for (int point = 0; point < piece.Length; point++)
                {
                    points[point] = ToUnity(piece[point]);
                }
                Line(rung.transform, "Stroke", lineColor, stroke, strokeOutline, DrawOrder.Wireframe, points);
            }
            if (style.ShowLabels)
            {
                Il2CppTMPro.TextMeshPro label = CreateHudLabel(
                    rung.transform,
                    $"Rung label {elevation:0}",
                    new Vector2(8f, 4f),
                    Il2CppTMPro.TextAlignmentOptions.Left,
                    style.LabelFontSize,
                    style.TextOutlineWidth
                );
                // The invariant culture and the 0 format make each label show its elevation as a
                // whole number.
                label.text = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{elevation:0}"
                );
                label.color = ToColor(style.LineColor);
                // Centre-left pivot: the label reads outward from the rung's end.
                label.rectTransform.pivot = new Vector2(0f, 0.5f);
                // The label sits 1.5 degrees beyond half the rung width, at the rung's elevation
                // and at the ladder distance. It is rotated to look along that same direction from
                // the root.
                Vector3 mark = ToUnity(PitchLadderGeometry.Direction(
                    style.WidthDegrees / 2f + 1.5f,
                    elevation
                ));
                label.transform.localPosition = mark * style.DistanceMeters;
                label.transform.localRotation = Quaternion.LookRotation(mark, Vector3.up);
                label.transform.localScale *= strokeScale;
            }
        }
        // The marker lines start white with placeholder points; DrawPitchLadder replaces both
        // their points and their material on each frame that has a reading.
        Material markerInk = ColorMaterial(hitbox.shader, Color.white);
        HudLine markerDot = Line(ladderRoot.transform, "Face marker dot", markerInk, 0.0055f * strokeScale, strokeOutline, DrawOrder.LiveRim, Vector3.zero, Vector3.one);
        HudLine markerLeft = Line(ladderRoot.transform, "Face marker left wing", markerInk, stroke * 1.2f, strokeOutline, DrawOrder.LiveRim, Vector3.zero, Vector3.zero, Vector3.zero);
        HudLine markerRight = Line(ladderRoot.transform, "Face marker right wing", markerInk, stroke * 1.2f, strokeOutline, DrawOrder.LiveRim, Vector3.zero, Vector3.zero, Vector3.zero);
        return new PitchLadderPanel(ladderRoot.transform, markerDot, markerLeft, markerRight, rungs);
    }

    /// <summary>
    /// Shows the scale only while a reading exists and moves the pointer to the bank angle; the
    /// second value returned by Pointer is discarded.
    /// </summary>
    private void DrawBankScale(FaceAttitudeReading? reading)
    {
        BankScalePanel panel = bankScalePanel ??= CreateBankScalePanel();
        bool visible = reading is not null;
        if (panel.Root.activeSelf != visible)
        {
            panel.Root.SetActive(visible);
        }
        if (reading is not FaceAttitudeReading value)
        {
            return;
        }
        (System.Numerics.Vector2[] path, _) = BankScaleGeometry.Pointer(
            value.Attitude.BankDegrees,
            bankAngleStyle.RadiusMeters
        );
        SetDiagramPath(panel.Pointer, path);
    }

    private BankScalePanel CreateBankScalePanel()
    {
        BankAngleStyle style = bankAngleStyle;
        GameObject bankRoot = Child(instrumentAnchor, "Bank angle");
        // A missing catalog anchor counts as the zero vector, so in that case the style offset
        // alone places the panel.
        System.Numerics.Vector3 offset = HudInstrumentCatalog.BankAngle.PanelAnchor.GetValueOrDefault() + style.OffsetMeters;
        bankRoot.transform.localPosition = ToUnity(offset);
        Material lineColor = ColorMaterial(hitbox.shader, ToColor(style.LineColor));
        // The arc and the ticks are built once here; only the pointer changes afterwards.
        System.Numerics.Vector2[] arc = BankScaleGeometry.Arc(style.RadiusMeters, 48);
        Vector3[] points = new Vector3[arc.Length];
        for (int point = 0; point < arc.Length; point++)
        {
            points[point] = DiagramPoint(arc[point]);
        }
        Line(bankRoot.transform, "Bank arc", lineColor, style.LineWidth, style.LineOutlineWidth, DrawOrder.InstrumentLines, points);
        foreach (float tick in BankScaleGeometry.TickDegrees)
        {
            (System.Numerics.Vector2 inner, System.Numerics.Vector2 outer) = BankScaleGeometry.Tick(
                tick,
                style.RadiusMeters
            );
            Line(
                bankRoot.transform,
                $"Bank tick {tick:0}",
                lineColor,
                style.LineWidth,
                style.LineOutlineWidth,
                DrawOrder.InstrumentLines,
                DiagramPoint(inner),
                DiagramPoint(outer)
            );
        }
        // The pointer is created with four zero points, which hold the place of the path that
        // DrawBankScale writes.
        HudLine pointer = Line(
            bankRoot.transform,
            "Bank pointer",
            lineColor,
            style.LineWidth,
            style.LineOutlineWidth,
            DrawOrder.InstrumentLines,
            Vector3.zero,
            Vector3.zero,
            Vector3.zero,
            Vector3.zero
        );
        // The panel starts hidden, and DrawBankScale shows it on the first frame that has a
        // reading.
        bankRoot.SetActive(false);
        return new BankScalePanel(bankRoot, pointer);
    }
}
