/*
 * Builds and places translucent wireframe ghosts for projected objects: capsule outlines, fallback
 * spheres and boxes, and a contact point on the capsule surface. Place keeps a pool of ghosts
 * indexed by a caller-held counter, grows each ghost's line list as needed and disables lines that
 * a shorter wire leaves over. Every line gets a copy of its colour material at the projection
 * opacity, cached per source material. It also gets a normal or a warning outline, whose thickness
 * depends on whether the physics HUD style is active.
 */
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView
{
    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    private Transform ProjectionRoot => projectionRoot ??= Child(root.transform, "Projections").transform;

    private static Vector3 ContactPoint(Vector3 capsuleCenter, Vector3 structure)
    {
        // Treats the capsule as a vertical segment reaching 0.6125 above and below its centre,
        // with radius 0.225, the same dimensions BuildCapsuleWire draws. The structure's height is
        // clamped onto the segment, and the point is then pushed out by the radius toward the
        // structure. For example, centre (0,1,0) and structure (1,3,0) give the axis point
        // (0,1.6125,0) and a result near (0.132,1.795,0).
        float height = Mathf.Clamp(
            structure.Y - capsuleCenter.Y,
            -0.61249995f,
            0.61249995f
        );
        Vector3 axis = new Vector3(
            capsuleCenter.X,
            capsuleCenter.Y + height,
            capsuleCenter.Z
        );
        Vector3 outward = structure - axis;
        float length = outward.Length();
        // A structure within 0.0001 of the axis point has no usable outward direction, so the axis
        // point itself is returned.
        return length < 0.0001f ? axis : axis + outward / length * 0.225f;
    }

    /// <summary>
    /// Places wireframe copies every ProjectionIntervalSeconds along the predicted paths, when
    /// projections are on: the player's capsule (physics HUD only) and each scene body up to its
    /// horizon. Each predicted hit adds the body and the capsule at the hit with the warning
    /// outline and a cross where the body touches the capsule. Copies left over are hidden.
    /// </summary>
    private void DrawProjections(UnityEngine.Vector3? playerCenter, bool projections)
    {
        int used = 0;
        if (playerCenter is { } centerWorld && sceneOutputs is { } outputs)
        {
            Vector3 player = ToNumerics(centerWorld);
            Vector3? hudOrigin = heldStyle.InPhysicsHud ? player : null;
            // The offsets were predicted from the centre of the last prediction run, so player
            // copies are placed from that centre, not from where the player is now.
            if (projectionStale)
            {
                projectionReference = sceneCenter;
                projectionStale = false;
            }
            float interval = Mathf.Max(0.05f, flightPathStyle.ProjectionIntervalSeconds);
            float playerSeconds = flightPathStyle.PredictedPathSeconds;
            if (projections && flightPathStyle.ShowPlayerProjections && heldStyle.InPhysicsHud && scenePlayerValid)
            {
                for (float time = interval; time <= playerSeconds + 0.001f; time += interval)
                {
                    Vector3 offset = SamplePath(scenePlayerOffsets, time / playerSeconds);
                    Place(CapsuleWire, projectionReference + offset, Quaternion.Identity, hitbox, ref used, hudOrigin);
                }
            }
            for (int index = 0; index < sceneBodies.Count && index < outputs.Structures.Length; index++)
            {
                ProjectionBody body = sceneBodies[index];
                Vector3[][] wire = body.Wire ?? FallbackWire(body);
                Material material = StructureMaterial(body.Key);
                float horizon = index < sceneHorizons.Count ? sceneHorizons[index] : 0f;
                if (projections && flightPathStyle.ShowStructureProjections)
                {
                    // Each body's samples were stretched over its horizon, so they are read over it.
                    for (float time = interval; time < horizon - 0.001f; time += interval)
                    {
                        var (offset, rotation) = StructureAt(outputs, index, horizon, time);
                        Place(wire, body.Center + offset, rotation, material, ref used, hudOrigin);
                    }
                }
                if (index < sceneImpacts.Count && sceneImpacts[index] is { } hit)
                {
                    Vector3 structure = body.Center + hit.StructureOffset;
                    Vector3 capsule = projectionReference + hit.PlayerOffset;
                    Place(wire, structure, hit.StructureRotation, material, ref used, hudOrigin, true);
                    Place(CapsuleWire, capsule, Quaternion.Identity, hitbox, ref used, hudOrigin, true);
                    Place(ContactCross, ContactPoint(capsule, structure), Quaternion.Identity, material, ref used,
                        hudOrigin, true);
                }
            }
        }
        for (int spare = used; spare < ghosts.Count; spare++)
        {
            foreach (HudLine line in ghosts[spare].Lines)
            {
                line.Enabled = false;
            }
        }
    }

    /// <summary>Blends the samples of a path at a fraction of its length, clamped to its ends.</summary>
    private static Vector3 SamplePath(Vector3[] path, float fraction)
    {
        float position = Mathf.Clamp01(fraction) * (path.Length - 1);
        int low = Mathf.Min(path.Length - 1, (int)position);
        int high = Mathf.Min(path.Length - 1, low + 1);
        return Vector3.Lerp(path[low], path[high], position - low);
    }

    private void Place(
        Vector3[][] wire,
        Vector3 position,
        Quaternion rotation,
        Material material,
        ref int used,
        Vector3? hudOrigin,
        bool warning = false
    )
    {
        // The pool grows by one ghost only when the counter has reached its size.
        if (used == ghosts.Count)
        {
            ghosts.Add(new WireGhost());
        }
        WireGhost ghost = ghosts[used++];
        for (int index = 0; index < wire.Length; index++)
        {
            if (index == ghost.Lines.Count)
            {
                HudLine shellLine = CreateProjectionLine(material);
                // A line added to a ghost that is already in warning state gets the warning
                // outline now, because the loop below re-applies outlines only when the warning
                // state changes.
                if (ghost.Warning)
                {
                    ApplyProjectionOutline(shellLine, true);
                }
                ghost.Lines.Add(shellLine);
            }
            HudLine line = ghost.Lines[index];
            line.Material = ProjectionMaterial(material);
            Vector3[] points = wire[index];
            // placeScratch only ever grows, up to the longest polyline seen, and SetPositions is
            // told how many of its entries to use.
            if (placeScratch.Length < points.Length)
            {
                placeScratch = new UnityEngine.Vector3[points.Length];
            }
            for (int point = 0; point < points.Length; point++)
            {
                // Each wire point is rotated and translated into world space, then mapped to HUD
                // space by ProjectionPoint.
                placeScratch[point] = ProjectionPoint(position + Vector3.Transform(points[point], rotation), hudOrigin);
            }
            line.SetPositions(placeScratch, points.Length);
            line.Enabled = true;
        }
        // Lines beyond this wire's count stay in the ghost for later reuse but are hidden.
        for (int spare = wire.Length; spare < ghost.Lines.Count; spare++)
        {
            ghost.Lines[spare].Enabled = false;
        }
        if (ghost.Warning != warning)
        {
            ghost.Warning = warning;
            foreach (HudLine line in ghost.Lines)
            {
                ApplyProjectionOutline(line, warning);
            }
        }
    }

    private void ApplyProjectionOutline(HudLine line, bool warning)
    {
        // Thickness follows the physics HUD outline when that style is active; otherwise it is the
        // flight-path outline width times the projection outline scale.
        float thickness = heldStyle.InPhysicsHud
            ? physicsStyle.LineOutlineThicknessMeters
            : flightPathStyle.PathOutlineWidth * flightPathStyle.ProjectionOutlineScale;
        if (!warning)
        {
            line.SetOutline(ProjectionOutline(), thickness);
            return;
        }
        if (projectionWarningOutline is null)
        {
            // The warning outline copy is made once, with its alpha set to the projection opacity.
            projectionWarningOutline = new Material(hitWarningOutline);
            Keep(projectionWarningOutline);
            Color color = hitWarningOutline.GetColor("_Color");
            projectionWarningOutline.SetColor("_Color", new Color(color.r, color.g, color.b, flightPathStyle.ProjectionOpacity));
        }
        // The warning scale is the ratio of the hit-warning thickness to the normal physics
        // thickness, never below 1, with a tiny floor on the divisor so it cannot be zero. For
        // example, 0.004 over 0.002 gives 2.
        float warningScale = Mathf.Max(
            1f,
            physicsStyle.HitWarningOutlineThicknessMeters
                / Mathf.Max(0.000001f, physicsStyle.LineOutlineThicknessMeters)
        );
        // The result is never thinner than the hit-warning thickness itself.
        line.SetOutline(
            projectionWarningOutline,
            Mathf.Max(thickness * warningScale, physicsStyle.HitWarningOutlineThicknessMeters)
        );
    }

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private UnityEngine.Vector3 ProjectionPoint(Vector3 world, Vector3? hudOrigin)
    {
        // With a HUD origin, points are taken relative to it and scaled by PhysicsPlacementScale;
        // without one, world coordinates are used unchanged.
        return hudOrigin is Vector3 origin
            ? ToUnity((world - origin) * PhysicsPlacementScale)
            : ToUnity(world);
    }
#endif

    private HudLine CreateProjectionLine(Material material)
    {
        // Two placeholder points, which Place overwrites.
        UnityEngine.Vector3[] placeholderPoints = new[] { UnityEngine.Vector3.zero, UnityEngine.Vector3.up };
        HudLine line;
        float outlineThickness;
        if (heldStyle.InPhysicsHud)
        {
            // The physics style uses a fixed width of 0.0016 and the Line overload without an
            // outline width; in both branches the outline is set afterwards.
            line = Line(
                ProjectionRoot,
                "Projection",
                ProjectionMaterial(material),
                0.0016f,
                DrawOrder.Wireframe,
                placeholderPoints
            );
            outlineThickness = physicsStyle.LineOutlineThicknessMeters;
        }
        else
        {
            outlineThickness = flightPathStyle.PathOutlineWidth * flightPathStyle.ProjectionOutlineScale;
            line = Line(
                ProjectionRoot,
                "Projection",
                ProjectionMaterial(material),
                flightPathStyle.PathWidth * flightPathStyle.ProjectionLineScale,
                outlineThickness,
                DrawOrder.Wireframe,
                placeholderPoints
            );
        }
        line.SetOutline(ProjectionOutline(), outlineThickness);
        return line;
    }

    private Material ProjectionMaterial(Material source)
    {
        // One translucent copy is made per source material. The opacity is read only when the copy
        // is made, so later changes to ProjectionOpacity leave cached copies as they were.
        if (!projectionMaterials.TryGetValue(source, out Material? material))
        {
            material = new Material(source);
            Keep(material);
            Color color = source.GetColor("_Color");
            material.SetColor("_Color", new Color(color.r, color.g, color.b, flightPathStyle.ProjectionOpacity));
            projectionMaterials[source] = material;
        }
        return material;
    }

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private Material ProjectionOutline()
    {
        if (projectionOutline is null)
        {
            projectionOutline = new Material(lineOutline);
            Keep(projectionOutline);
            Color color = lineOutline.GetColor("_Color");
            projectionOutline.SetColor(
                "_Color",
                new Color(color.r, color.g, color.b, flightPathStyle.ProjectionOpacity)
            );
        }
        return projectionOutline;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static Vector3[][] FallbackWire(ProjectionBody body)
    {
        Vector3 half = body.HalfExtents;
        // For a sphere, three closed circles of radius HalfExtents.X are drawn in the YZ, XZ and
        // XY planes, each with CapsuleCapSteps + 1 points so that the last point repeats the
        // first.
        if (body.Sphere)
        {
            Vector3[][] circles = new Vector3[3][];
            for (int face = 0; face < 3; face++)
            {
                circles[face] = new Vector3[CapsuleCapSteps + 1];
                for (int step = 0; step <= CapsuleCapSteps; step++)
                {
                    float angle = step * (2f * Mathf.PI / CapsuleCapSteps);
                    float a = Mathf.Cos(angle) * half.X;
                    float b = Mathf.Sin(angle) * half.X;
                    circles[face][step] = face switch
                    {
                        0 => new Vector3(0f, a, b),
                        1 => new Vector3(a, 0f, b),
                        _ => new Vector3(a, b, 0f),
                    };
                }
            }
            return circles;
        }
        Vector3[] corners = new Vector3[8];
        // Corner bits 1, 2 and 4 select +X, +Y and +Z. An edge joins each corner to the corner
        // with one more bit set, which gives all 12 box edges, each added once.
        for (int index = 0; index < 8; index++)
        {
            corners[index] = new Vector3(
                (index & 1) == 0 ? -half.X : half.X,
                (index & 2) == 0 ? -half.Y : half.Y,
                (index & 4) == 0 ? -half.Z : half.Z
            );
        }
        List<Vector3[]> edges = new();
        for (int index = 0; index < 8; index++)
        {
            for (int bit = 1; bit <= 4; bit <<= 1)
            {
                if ((index & bit) == 0)
                {
                    edges.Add(new[] { corners[index], corners[index | bit] });
                }
            }
        }
        return edges.ToArray();
    }
#endif

    /// <summary>
    /// Draws two capsule outlines, one in the XY plane and one in the ZY plane. Steps 0 to
    /// CapsuleWireSteps trace the top cap as a half circle above the cylinder, and each mirrored
    /// entry reflects that point through the centre to trace the bottom cap. Joining the top cap's
    /// last point to the bottom cap's first draws one straight side. The final entry returns to the
    /// top cap's start, drawing the other side and closing the loop, so the array holds 2 × steps +
    /// 3 points.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static Vector3[][] BuildCapsuleWire()
    {
        float cylinder = 0.61249995f;
        float sphere = 0.225f;
        Vector3[] x = new Vector3[CapsuleWireSteps * 2 + 3];
        Vector3[] z = new Vector3[x.Length];
        for (int step = 0; step <= CapsuleWireSteps; step++)
        {
            float arc = step * (Mathf.PI / CapsuleWireSteps);
            float ring = sphere * Mathf.Cos(arc);
            float height = cylinder + sphere * Mathf.Sin(arc);
            int mirrored = step + CapsuleWireSteps + 1;
            x[step] = new Vector3(ring, height, 0f);
            x[mirrored] = new Vector3(-ring, -height, 0f);
            z[step] = new Vector3(0f, height, ring);
            z[mirrored] = new Vector3(0f, -height, -ring);
        }
        x[^1] = new Vector3(sphere, cylinder, 0f);
        z[^1] = new Vector3(0f, cylinder, sphere);
        return new[] { x, z };
    }
#endif

}
