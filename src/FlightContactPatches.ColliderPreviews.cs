/*
 * Turns contact telemetry into HUD collider geometry. HudStructureCollider.Resolve checks that the
 * recorded structure collider descriptor matches the contact pair and segment. It then picks a
 * root frame: the reported structure root, or a fixed-step body pose composed with the
 * root-to-body transform. The collider-to-root transform is composed onto that root, and Place
 * builds box and mesh previews for the result. HudPlayerCollider does the same for the player's
 * capsule or sphere, reducing it to a clamped axis segment plus radius. Every builder returns null
 * instead of partial geometry when data is stale, mismatched, non-finite or sheared.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

internal readonly record struct HudStructureCollider(ColliderShape Shape, HudColliderFrame Frame)
{
    /// <summary>
    /// A bounds preview is offered only when no baked outline exists for the mesh name.
    /// </summary>
    public bool AllowsBoundsPreview => !FlightBakedWireframes.HasBakedOutline(Shape.MeshName);

    public HudContactPlacement Place(HudBodyFrame origin, HudPlayerCollider player, long? tick) =>
        new(origin, player, FlightBoxPreview.Build(tick, Shape, Frame), HudMeshPreview.Build(Shape, Frame));

    public static HudStructureCollider? Resolve(
        StructureKey structure,
        ContactKey pair,
        int segment,
        long? tick,
        ContactFrames frames,
        FixedMotionSample? motion,
        PhysicsSample? step)
    {
        var observation = frames.StructureCollider;
        // The descriptor's stamp sequence must equal the observation's DescriptorSequence, or it
        // describes a different observation. Segment, structure and collider id must also match
        // the pair.
        if (observation?.Definition is not { Stamp.Sequence: var stamp, Stamp.Segment: var observedSegment, Descriptor: { } descriptor } ||
            stamp != observation.DescriptorSequence ||
            observedSegment != segment ||
            descriptor.Structure != structure ||
            descriptor.ColliderId != pair.OtherColliderId)
            return null;

        // The reported world root is the default. The override below replaces it only when the
        // fixed-step body pose is found.
        HudColliderFrame? root = frames.StructureRootWorld is { } world ? HudColliderFrame.From(world) : null;
        // A solver-based root is used only when the collider is attached to its reference body.
        // The observed root-to-reference override wins over the descriptor's value.
        if (descriptor.ReferenceBodyId is { } body && descriptor.AttachedBodyId == body &&
            (observation.RootToReferenceBodyOverride ?? descriptor.RootToReferenceBody) is { } solverRoot &&
            FixedPose(structure, body, segment, tick, motion, step) is { } referencePose)
            root = referencePose.Compose(solverRoot);
        // With neither a world root nor a fixed pose, there is nothing to place.
        if (root is not { } resolved)
            return null;
        return new HudStructureCollider(
            descriptor.Shape,
            resolved.Compose(observation.ColliderToRootOverride ?? descriptor.ColliderToRoot));
    }

    /// <summary>
    /// Checks the single-body motion sample first, then scans the physics step's structure
    /// telemetry. Tick, segment and body id must all match, and the first matching structure entry
    /// wins.
    /// </summary>
    private static HudColliderFrame? FixedPose(
        StructureKey key,
        int bodyId,
        int segment,
        long? tick,
        FixedMotionSample? motion,
        PhysicsSample? step)
    {
        if (motion is not null && motion.Tick == tick && motion.Segment == segment && motion.Body.BodyId == bodyId)
            return HudColliderFrame.From(motion.Body.WorldPose);
        if (step is { Tick: var stepTick, Stamp.Segment: var stepSegment, StructureTelemetry: { } telemetry } &&
            stepTick == tick && stepSegment == segment)
            foreach (var structureMotion in telemetry.Structures)
                if (structureMotion.Key == key && structureMotion.RigidbodyId == bodyId)
                    return HudColliderFrame.From(structureMotion.WorldPose);
        return null;
    }
}

internal sealed record HudMeshPreview(
    Vector3 Center,
    HudColliderFrame Offsets,
    Vec3[][]? Sections,
    MeshEdge[]? Edges)
{
    /// <summary>
    /// Only convex meshes with bounds and finite frame axes get a preview.
    /// </summary>
    public static HudMeshPreview? Build(ColliderShape shape, HudColliderFrame frame)
    {
        if (shape is not
            {
                Kind: "mesh",
                Convex: true,
                MeshBounds: { } bounds
            } ||
            !FlightContactPatches.IsFinite(frame.X) ||
            !FlightContactPatches.IsFinite(frame.Y) ||
            !FlightContactPatches.IsFinite(frame.Z))
            return null;
        var center = frame.Point(FlightContactPatches.Vector(bounds.Center));
        if (!FlightContactPatches.IsFinite(center))
            return null;
        // Shifts the frame so preview points come out relative to the bounds center.
        var offsets = frame with { Origin = frame.Origin - center };
        var edges = shape.MeshEdges;
        // Edges are preferred: 6 to MaxEdges of them, none degenerate and all finite. Otherwise
        // the code falls back to contours.
        if ((edges?.Length ?? 0) is >= 6 and <= FlightBakedWireframes.MaxEdges && edges!.All(edge =>
                edge.Start != edge.End && FlightContactPatches.IsFinite(FlightContactPatches.Vector(edge.Start)) &&
                FlightContactPatches.IsFinite(FlightContactPatches.Vector(edge.End))))
            return new HudMeshPreview(center, offsets, null, edges);
        var contours = shape.MeshContours;
        // Contours need 1 to 4 closed paths (first point equals last), each with 4 to 33 finite
        // points.
        return (contours?.Length ?? 0) is > 0 and <= 4 && contours!.All(path =>
                path is [_, _, _, _, ..] and { Length: <= 33 } && path[0] == path[^1] &&
                path.All(point => FlightContactPatches.IsFinite(FlightContactPatches.Vector(point))))
            ? new HudMeshPreview(center, offsets, contours, null)
            : null;
    }
}

internal sealed record HudPlayerCollider(Vector3 Center, Vector3 Axis, float HalfSpan, float Radius)
{
    /// <summary>
    /// Distance from the nearest axis point minus the radius, taken absolute, so inside and outside
    /// both count. Radius 0.5 and a point 2 from the axis give 1.5.
    /// </summary>
    public float SurfaceDistance(Vector3 worldPoint) =>
        MathF.Abs(Vector3.Distance(worldPoint, AxisPoint(worldPoint)) - Radius);

    public Vector3? PointOnSurface(Vector3 point)
    {
        var axisPoint = AxisPoint(point);
        var offset = point - axisPoint;
        var distance = offset.Length();
        // A point within 1e-6 of the axis has no direction to push along. The negated comparison
        // also rejects NaN.
        return !(distance > 0.000001f)
            ? null
            : axisPoint + (offset * (Radius / distance));
    }

    /// <summary>
    /// Clamping the projection to ±HalfSpan makes the segment's ends act as the capsule's
    /// hemispheres.
    /// </summary>
    private Vector3 AxisPoint(Vector3 point) =>
        Center + (Axis * Math.Clamp(Vector3.Dot(point - Center, Axis), -HalfSpan, HalfSpan));

    public static HudPlayerCollider? Build(
        ContactKey pair,
        int segment,
        int? receiverId,
        ContactFrames? frames,
        Pose? receivingPose)
    {
        // The player collider must not belong to a structure, and it must be both attached to and
        // referenced on the receiving body. receivingPose supplies that body's root.
        if (receiverId is not { } receiver ||
            frames?.PlayerCollider is not { Definition: { Stamp.Sequence: var stamp, Stamp.Segment: var observedSegment, Descriptor: { } descriptor } } observation ||
            stamp != observation.DescriptorSequence || observedSegment != segment ||
            descriptor.Structure is not null || descriptor.ColliderId != pair.PlayerColliderId ||
            descriptor.AttachedBodyId != receiver ||
            descriptor.ReferenceBodyId != receiver ||
            (observation.RootToReferenceBodyOverride ?? descriptor.RootToReferenceBody) is not { } rootToReference ||
            receivingPose is not { } localRoot ||
            HudColliderFrame.From(localRoot) is not { } resolvedLocalRoot)
            return null;
        var worldRoot = resolvedLocalRoot.Compose(rootToReference);
        var world = worldRoot.Compose(observation.ColliderToRootOverride ?? descriptor.ColliderToRoot);
        return Build(descriptor.Shape, world);
    }

    public static HudPlayerCollider? Build(ColliderShape? shape, HudColliderFrame world)
    {
        if (shape is not { Center: { } localCenter, Radius: > 0 })
            return null;
        var center = world.Point(FlightContactPatches.Vector(localCenter));
        // Per-axis scale comes from the lengths of the frame axes. Zero, negative or non-finite
        // scale is rejected.
        var scale = new Vector3(world.X.Length(), world.Y.Length(), world.Z.Length());
        if (!FlightContactPatches.IsFinite(center) || !FlightContactPatches.IsFinite(scale) || scale.X <= 0 || scale.Y <= 0 || scale.Z <= 0)
            return null;
        var x = world.X / scale.X;
        var y = world.Y / scale.Y;
        var z = world.Z / scale.Z;
        // Non-orthogonal (sheared) frames are rejected within a 0.001 tolerance, because a capsule
        // cannot represent them.
        if (MathF.Abs(Vector3.Dot(x, y)) > 0.001f || MathF.Abs(Vector3.Dot(x, z)) > 0.001f || MathF.Abs(Vector3.Dot(y, z)) > 0.001f)
            return null;
        (Vector3 Axis, float Length, float Span, float CrossScale) = shape switch
        {
            { Kind: "capsule", Direction: 0, Height: > 0 } => (x, scale.X, scale.Y, scale.Z),
            { Kind: "capsule", Direction: 1, Height: > 0 } => (y, scale.Y, scale.Z, scale.X),
            { Kind: "capsule", Direction: 2, Height: > 0 } => (z, scale.Z, scale.X, scale.Y),
            { Kind: "sphere" } when MathF.Abs(scale.X - scale.Y) <= 0.001f => (y, scale.Y, scale.X, scale.Z),
            _ => default
        };
        // Span and CrossScale are the two scales across the axis. They must match so the
        // cross-section stays circular. Unknown kinds or directions fall to default, whose Length
        // is 0.
        if (Length == 0 || MathF.Abs(Span - CrossScale) > 0.001f)
            return null;
        var radius = shape.Radius!.Value * Span;
        // A sphere's height is its diameter, so its HalfSpan is 0. A capsule with height 2, radius
        // 0.5 and unit scale gets HalfSpan 0.5.
        var height = shape.Kind == "sphere" ? 2 * radius : shape.Height!.Value * Length;
        return !float.IsFinite(height) || !float.IsFinite(radius)
            ? null
            : new HudPlayerCollider(center, Axis, MathF.Max(0, (height * .5f) - radius), radius);
    }
}
