using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

internal readonly record struct HudBodyFrame(Vector3 Center, Quaternion Yaw)
{
    public static HudBodyFrame? From(PhysicsState physics)
    {
        var center = FlightContactPatches.Vector(physics.WorldCenterOfMass);
        var yaw = FlightContactPatches.Yaw(physics.BodyWorldPose.Rotation);
        // No frame when the center is non-finite or the rotation cannot be normalized.
        if (!FlightContactPatches.IsFinite(center) || yaw is not { } orientation) return null;
        return new HudBodyFrame(center, orientation);
    }
}

/// <summary>A touched face, with its offset expressed in the body's yaw frame.</summary>
#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
internal sealed record HudContactPatch(
    ContactGeometry[] Points,
    Vector3? BodyDirection,
    Vector3? BodyNormal,
    Vector3? WorldPoint);
#endif

internal static partial class FlightContactPatches
{
    /// <summary>
    /// Cosine of 5 degrees; valid because UnitNormal yields unit or zero normals, and a zero normal
    /// matches nothing.
    /// </summary>
#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private const float SameFaceNormalDot = 0.9962f; // 5 degrees
#endif
#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private const float SameFacePlaneDistance = 0.015f; // 15 mm
#endif
    private const float MinimumOffsetSquared = 1E-06f;

    public static Vector3? PlayerImpulse(ContactObservation contact)
    {
        if (contact.PairImpulseRaw is not { } raw || contact.PlayerIsSecondInNativePair is not { } secondInPair)
            return null;
        var impulse = Vector(raw);
        if (!IsFinite(impulse)) return null;
        // Impulse is negated when the player is second in the pair; velocity above is negated in
        // the opposite case.
        return secondInPair ? -impulse : impulse;
    }

    public static Vector3? StructureRelativeLinearVelocity(ContactObservation contact)
    {
        if (contact.RelativeLinearVelocity is not { } raw || contact.PlayerIsSecondInNativePair is not { } secondInPair)
            return null;
        var velocity = Vector(raw);
        return IsFinite(velocity) ? (secondInPair ? velocity : -velocity) : null;
    }

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    public static HudContactPatch[] Build(ContactGeometry[] geometry, HudBodyFrame? body)
    {
        if (geometry.Length == 0) return Array.Empty<HudContactPatch>();
        var points = geometry.Select(point =>
            new Point(point, Vector(point.PointWorld), UnitNormal(point.NormalTowardPlayer))).ToArray();
        // Greedy grouping depends on input order, so sorting gives the same faces for any ordering
        // of the same contacts.
        Array.Sort(points, Compare);
        var faces = new List<List<Point>>();
        foreach (var point in points)
        {
            // A point must match every member, not just one, so a face cannot chain across a
            // gently curved surface.
            var match = faces.Find(face => face.TrueForAll(other => SameFace(point, other)));
            if (match == null) faces.Add(match = new List<Point>());
            match.Add(point);
        }
        return faces.Select(face => Mark(face, body)).ToArray();
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static HudContactPatch Mark(List<Point> face, HudBodyFrame? body)
    {
        Vector3? localContact = null, localNormal = null, worldPoint = null;
        if (body is { } frame && IsFinite(face[0].Position))
        {
            // The conjugate of the unit yaw is its inverse, taking world offsets into the body's
            // yaw frame.
            var inverse = Quaternion.Conjugate(frame.Yaw);
            var closest = ClosestPoint(face, frame.Center);
            var offset = closest - frame.Center;
            if (IsFinite(closest)) worldPoint = closest;
            // Offsets under 1 mm leave the direction unset.
            if (IsFinite(offset) && offset.LengthSquared() >= MinimumOffsetSquared)
                localContact = Vector3.Transform(offset, inverse);
            // The normal comes from the first point only; a zero normal leaves it unset.
            if (face[0].Normal != Vector3.Zero) localNormal = Vector3.Transform(face[0].Normal, inverse);
        }
        return new HudContactPatch(face.Select(point => point.Geometry).ToArray(), localContact, localNormal, worldPoint);
    }
#endif

    /// <summary>Closest point over the face's full triangulation, evaluated in its supporting plane.</summary>
#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static Vector3 ClosestPoint(List<Point> face, Vector3 center)
    {
        var anchor = face[0].Position;
        if (face.Count == 1) return anchor;
        if (face.Count == 2) return OnSegment(center, anchor, face[1].Position);
        var normal = face[0].Normal;
        // Projects the center onto the plane through the anchor.
        var planed = center - Vector3.Dot(center - anchor, normal) * normal;
        Span<Vector3> polygon = stackalloc Vector3[face.Count];
        for (var i = 0; i < polygon.Length; i++)
        {
            var planar = face[i].Position;
            polygon[i] = planar - Vector3.Dot(planar - anchor, normal) * normal;
        }
        var best = anchor;
        var bestDistance = Vector3.DistanceSquared(planed, anchor);
        for (var i = 0; i < polygon.Length; i++)
        {
            for (var j = i + 1; j < polygon.Length; j++)
            {
                // Fan triangles (anchor, i, j) over every pair cover the polygon whatever its
                // point order; i = 0 would be degenerate. A projected center inside any of them is
                // the answer.
                if (i > 0 && InsideTriangle(planed, anchor, polygon[i], polygon[j], normal))
                    return planed;
                var candidate = OnSegment(planed, polygon[i], polygon[j]);
                var distance = Vector3.DistanceSquared(planed, candidate);
                // Negated so a NaN distance never replaces the best.
                if (!(distance < bestDistance)) continue;
                best = candidate;
                bestDistance = distance;
            }
        }
        return best;
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static bool InsideTriangle(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
    {
        var orientation = Vector3.Dot(Vector3.Cross(b - a, c - a), normal);
        if (MathF.Abs(orientation) <= 1E-8f) return false;
        // The sign lets either winding work; points on an edge count as inside.
        var sign = MathF.Sign(orientation);
        return sign * Vector3.Dot(Vector3.Cross(b - a, point - a), normal) >= 0 &&
               sign * Vector3.Dot(Vector3.Cross(c - b, point - b), normal) >= 0 &&
               sign * Vector3.Dot(Vector3.Cross(a - c, point - c), normal) >= 0;
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static Vector3 OnSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        var edge = b - a;
        var lengthSquared = edge.LengthSquared();
        // Edges shorter than about 1E-5, or with NaN length, collapse to a.
        return !(lengthSquared > 1E-10f)
            ? a
            : a + Math.Clamp(Vector3.Dot(point - a, edge) / lengthSquared, 0f, 1f) * edge;
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static bool SameFace(Point a, Point b)
    {
        var between = a.Position - b.Position;
        return Vector3.Dot(a.Normal, b.Normal) >= SameFaceNormalDot &&
               MathF.Abs(Vector3.Dot(between, a.Normal)) <= SameFacePlaneDistance &&
               MathF.Abs(Vector3.Dot(between, b.Normal)) <= SameFacePlaneDistance;
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static int Compare(Point a, Point b)
    {
        var order = CompareVector(a.Position, b.Position);
        return order != 0 ? order : CompareVector(a.Normal, b.Normal);
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static int CompareVector(Vector3 a, Vector3 b)
    {
        var order = a.X.CompareTo(b.X);
        if (order != 0) return order;
        order = a.Y.CompareTo(b.Y);
        return order != 0 ? order : a.Z.CompareTo(b.Z);
    }
#endif

    public static Quaternion? Yaw(Quat rotation)
    {
        var quaternion = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
        var lengthSquared = quaternion.LengthSquared();
        // Non-finite rotations or ones shorter than 0.001 give no yaw.
        if (!float.IsFinite(lengthSquared) || lengthSquared < MinimumOffsetSquared) return null;
        var forward = Vector3.Transform(Vector3.UnitZ, Quaternion.Normalize(quaternion));
        // Keeps heading only: forward (1, 0, 0) gives Atan2(1, 0) = 90 degrees about Y; pitch and
        // roll are dropped.
        return Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Atan2(forward.X, forward.Z));
    }

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private static Vector3 UnitNormal(Vec3 normal)
    {
        var vector = Vector(normal);
        var lengthSquared = vector.LengthSquared();
        return float.IsFinite(lengthSquared) && lengthSquared >= MinimumOffsetSquared
            ? vector / MathF.Sqrt(lengthSquared)
            : Vector3.Zero;
    }
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    public static bool IsFinite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
#endif
#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    public static Vector3 Vector(Vec3 value) => new(value.X, value.Y, value.Z);
#endif

#if REPEATED_COPY // built from FlightContactPatches.FaceGrouping.cs
    private readonly record struct Point(ContactGeometry Geometry, Vector3 Position, Vector3 Normal);
#endif
}
