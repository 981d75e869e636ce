using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record HudContactPatch(
    ContactGeometry[] Points,
    Vector3? BodyDirection,
    Vector3? BodyNormal,
    Vector3? WorldPoint);

internal static partial class FlightContactPatches
{
    /// <summary>
    /// Two unit normals count as the same facing only when their dot product is at least this.
    /// </summary>
    private const float SameFaceNormalDot = 0.9962f;
    /// <summary>
    /// Largest distance, in world units, that a point may sit off another point's plane and still
    /// share its face.
    /// </summary>
    private const float SameFacePlaneDistance = 0.015f;
    /// <summary>
    /// Squared length below which a vector counts as zero, which is a length under 0.001.
    /// Quaternion lengths in Yaw also use it.
    /// </summary>
#if REPEATED_COPY // built from FlightContactPatches.cs
    private const float MinimumOffsetSquared = 1e-6f;
#endif

    public static HudContactPatch[] Build(ContactGeometry[] geometry, HudBodyFrame? body)
    {
        if (geometry.Length == 0)
            return Array.Empty<HudContactPatch>();

        var points = geometry
            .Select(point => new Point(point, Vector(point.PointWorld), UnitNormal(point.NormalTowardPlayer)))
            .ToArray();
        // Grouping is greedy first-fit, so the result depends on input order. Sorting first gives
        // the same faces for any order. float.CompareTo ranks NaN lowest, so the sort stays
        // consistent even with bad input.
        Array.Sort(points, Compare);
        var faces = new List<List<Point>>();
        foreach (var point in points)
        {
            // A point joins only a face whose every member matches it. Matching one member is not
            // enough, so a chain of slowly tilting points splits instead of drifting into one
            // face. A zero normal never matches, so such points each get their own face.
            var face = faces.Find(face => face.TrueForAll(other => SameFace(point, other)));
            if (face == null)
                faces.Add(face = []);
            face.Add(point);
        }
        return faces.Select(face => Mark(face, body)).ToArray();
    }

    private static HudContactPatch Mark(List<Point> face, HudBodyFrame? body)
    {
        Vector3? direction = null;
        Vector3? normal = null;
        Vector3? worldPoint = null;
        // Only the first point's position is checked. Without a body frame the patch carries its
        // points only.
        if (body is { } frame && IsFinite(face[0].Position))
        {
            // The conjugate of the unit yaw is its inverse, so results are in body space with the
            // heading removed.
            var inverseYaw = Quaternion.Conjugate(frame.Yaw);
            var closest = ClosestPoint(face, frame.Center);
            var offset = closest - frame.Center;
            if (IsFinite(closest))
                worldPoint = closest;
            // A closest point nearly at the center gives no usable direction.
            if (IsFinite(offset) && offset.LengthSquared() >= MinimumOffsetSquared)
                direction = Vector3.Transform(offset, inverseYaw);
            // A zero normal here means UnitNormal rejected the input.
            if (face[0].Normal != Vector3.Zero)
                normal = Vector3.Transform(face[0].Normal, inverseYaw);
        }
        return new HudContactPatch(
            [.. face.Select(point => point.Geometry)],
            direction,
            normal,
            worldPoint);
    }

    private static Vector3 ClosestPoint(List<Point> face, Vector3 center)
    {
        // Projecting face[0] onto its own plane leaves it unchanged, so projectedPoints[0] equals
        // origin.
        var origin = face[0].Position;
        if (face.Count == 1)
            return origin;
        // Two points are matched on their segment in 3D, without any plane projection.
        if (face.Count == 2)
            return OnSegment(center, origin, face[1].Position);
        // Faces of two or more points always have unit normals, because zero normals never pass
        // SameFace.
        var normal = face[0].Normal;
        var projectedCenter = center - Vector3.Dot(center - origin, normal) * normal;
        Span<Vector3> projectedPoints = stackalloc Vector3[face.Count];
        for (var index = 0; index < projectedPoints.Length; index++)
        {
            var position = face[index].Position;
            projectedPoints[index] = position -
                Vector3.Dot(position - origin, normal) * normal;
        }
        var closest = origin;
        var bestDistance = Vector3.DistanceSquared(projectedCenter, origin);
        for (var first = 0; first < projectedPoints.Length; first++)
        {
            for (var second = first + 1; second < projectedPoints.Length; second++)
            {
                // Triangles fanned from origin over every pair cover the hull of the points. A
                // center inside any of them projects onto the face itself.
                if (first > 0 &&
                    InsideTriangle(
                        projectedCenter,
                        origin,
                        projectedPoints[first],
                        projectedPoints[second],
                        normal))
                    return projectedCenter;
                // Otherwise the nearest point on any pair's segment is taken. That includes every
                // hull edge.
                var candidate = OnSegment(
                    projectedCenter,
                    projectedPoints[first],
                    projectedPoints[second]);
                var distance = Vector3.DistanceSquared(projectedCenter, candidate);
                if (distance < bestDistance)
                {
                    closest = candidate;
                    bestDistance = distance;
                }
            }
        }
        return closest;
    }

    private static bool InsideTriangle(
        Vector3 point,
        Vector3 a,
        Vector3 b,
        Vector3 c,
        Vector3 normal)
    {
        // This is twice the triangle's signed area along the normal. Nearly collinear triangles
        // are rejected and left to the segment checks.
        var area = Vector3.Dot(Vector3.Cross(b - a, c - a), normal);
        if (MathF.Abs(area) <= 1e-8f)
            return false;
        // Multiplying by the sign makes the test work for either winding. Points on an edge count
        // as inside.
        var sign = MathF.Sign(area);
        return sign * Vector3.Dot(Vector3.Cross(b - a, point - a), normal) >= 0f &&
            sign * Vector3.Dot(Vector3.Cross(c - b, point - b), normal) >= 0f &&
            sign * Vector3.Dot(Vector3.Cross(a - c, point - c), normal) >= 0f;
    }

    private static Vector3 OnSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        var edge = b - a;
        var lengthSquared = edge.LengthSquared();
        // The negated comparison also sends NaN lengths to a. Example: a=(0,0,0), b=(2,0,0),
        // point=(3,1,0) gives t=1.5, clamped to 1, so the result is b.
        return !(lengthSquared > 1e-10f)
            ? a
            : a + Math.Clamp(Vector3.Dot(point - a, edge) / lengthSquared, 0f, 1f) * edge;
    }

    private static bool SameFace(Point first, Point second)
    {
        var difference = first.Position - second.Position;
        // The plane distance is checked against both normals so that the test is symmetric.
        return Vector3.Dot(first.Normal, second.Normal) >= SameFaceNormalDot &&
            MathF.Abs(Vector3.Dot(difference, first.Normal)) <= SameFacePlaneDistance &&
            MathF.Abs(Vector3.Dot(difference, second.Normal)) <= SameFacePlaneDistance;
    }

    private static int Compare(Point first, Point second)
    {
        var position = CompareVector(first.Position, second.Position);
        return position != 0 ? position : CompareVector(first.Normal, second.Normal);
    }

    private static int CompareVector(Vector3 first, Vector3 second)
    {
        var result = first.X.CompareTo(second.X);
        if (result != 0)
            return result;
        result = first.Y.CompareTo(second.Y);
        return result != 0 ? result : first.Z.CompareTo(second.Z);
    }

    private readonly record struct Point(
        ContactGeometry Geometry,
        Vector3 Position,
        Vector3 Normal);

    /// <summary>
    /// Keeps only the heading about +Y. Example: a rotation turning +Z to (1,0,0) gives
    /// atan2(1,0)=π/2, which is 90° about Y. When forward points straight up or down, atan2(0,0)
    /// gives heading 0.
    /// </summary>
#if REPEATED_COPY // built from FlightContactPatches.cs
    public static Quaternion? Yaw(Quat rotation)
    {
        var quaternion = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
        var lengthSquared = quaternion.LengthSquared();
        if (!float.IsFinite(lengthSquared) || lengthSquared < MinimumOffsetSquared)
            return null;
        var front = Vector3.Transform(Vector3.UnitZ, Quaternion.Normalize(quaternion));
        return Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Atan2(front.X, front.Z));
    }
#endif

    private static Vector3 UnitNormal(Vec3 normal)
    {
        var vector = Vector(normal);
        var lengthSquared = vector.LengthSquared();
        // A degenerate or non-finite normal becomes Vector3.Zero, which SameFace and Mark treat as
        // no normal.
        return float.IsFinite(lengthSquared) && lengthSquared >= MinimumOffsetSquared
            ? vector / MathF.Sqrt(lengthSquared)
            : Vector3.Zero;
    }

    public static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    public static Vector3 Vector(this Vec3 value) => new(value.X, value.Y, value.Z);
}
