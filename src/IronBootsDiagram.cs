/*
 * Builds a flat diagram of a box cut by a plane through the feet or contact point, for an
 * iron-boots approach. Build takes the box preview and picks a cut point. Plane then chooses a
 * normal perpendicular to both the velocity and the direction toward the structure origin, and
 * Intersect clips the box corners into a plane-local polygon. If that polygon is degenerate or
 * misses the contact, Build retries with a plane aimed at the box center and drops the arrow. All
 * points are then fitted into a small frame, with capsule outlines from ColliderSection, a
 * velocity arrowhead, an angle arc and a label position. Passing the previous plane normal keeps
 * the normal's sign from flipping between calls.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>A planar section through the box at the feet contact, with colliders, velocity arrow and angle arc.</summary>
internal sealed record IronBootsDiagram(
    Vector3 PlaneNormal,
    Vector2[] Section,
    Vector2[] Player,
    Vector2[] Foot,
    Vector2 Contact,
    Vector2 Feet,
    Vector2 Origin,
    Vector2 VelocityTip,
    Vector2[] Arrowhead,
    Vector2[] Arc,
    Vector2 AngleLabel)
{
    /// <summary>
    /// Shared threshold: the shortest length Unit accepts as a direction, and how far a box corner
    /// may sit from the plane and still count as on it.
    /// </summary>
    private const float PlaneTolerance = 1e-5f;

    /// <summary>
    /// Returns null when the box preview can't be built or no polygon of at least three points
    /// survives the fallback plane.
    /// </summary>
    public static IronBootsDiagram? Build(IronBootsApproach approach, Vector3? previousPlaneNormal = null)
    {
        HudBoxPreview? box = FlightBoxPreview.Build(approach.Tick, approach.Box.Shape, approach.Box.Frame);
        if (box is null) return null;
        bool hasContact = approach.Contact is not null || approach.EstimatedContact;
        Vector3 referencePoint = approach.Contact is { } contact
            ? FlightContactPatches.Vector(contact.PointWorld)
            : approach.Feet;
        // The cut point becomes the plane-local origin, so the Contact field is always
        // Project(Vector2.Zero). With a contact it is snapped onto the box surface; otherwise the
        // feet are used as they are.
        Vector3 cutPoint = hasContact ? box.NearestSurfacePoint(referencePoint) : referencePoint;
        Vector3 velocityDirection = Unit(approach.VrVelocity);
        Vector3 fromOrigin = Unit(approach.StructureOrigin - approach.Feet);
        // When the feet coincide with the structure origin, the direction toward the box center
        // stands in for it.
        if (fromOrigin == Vector3.Zero) fromOrigin = Unit(box.Center - cutPoint);
        Vector3 planeNormal = Plane(velocityDirection, fromOrigin, previousPlaneNormal);
        List<Vector2> section = SectionFor(planeNormal, out Vector3 planeRight, out Vector3 planeUp);
        bool hasVelocity = velocityDirection != Vector3.Zero;
        // ContactOnBoundary checks that the local origin lies on the polygon edge. If it fails, or
        // the cut yields fewer than three points, the plane is rebuilt toward the box center and
        // the velocity arrow is suppressed.
        if (section.Count < 3 || hasContact && !ContactOnBoundary(section))
        {
            planeNormal = Plane(velocityDirection, Unit(box.Center - cutPoint), previousPlaneNormal);
            section = SectionFor(planeNormal, out planeRight, out planeUp);
            hasVelocity = false;
        }
        if (section.Count < 3) return null;

        // Bounds start at zero rather than the first point, so the cut point at (0,0) always lies
        // inside them.
        Vector2 min = Vector2.Zero, max = Vector2.Zero;
        foreach (Vector2 point in section)
        {
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        Vector2 feet = Local(approach.Feet - cutPoint);
        Vector2 origin = Local(approach.StructureOrigin - cutPoint);
        Vector2 direction = hasVelocity ? Vector2.Normalize(Local(velocityDirection)) : Vector2.Zero;
        // Without velocity the direction is zero, so the tip equals the feet. Otherwise the arrow
        // is 63% of the polygon's bounding diagonal.
        Vector2 tip = feet + direction * (Vector2.Distance(min, max) * 0.63f);
        min = Vector2.Min(Vector2.Min(Vector2.Min(min, feet), origin), tip);
        max = Vector2.Max(Vector2.Max(Vector2.Max(max, feet), origin), tip);
        const float Width = .24f, Height = .145f;
        const float DirectionTolerance = 1e-7f;

        Vector2[] playerSection = ColliderSection(approach.Player, cutPoint, planeNormal, planeRight, planeUp);
        Vector2[] footSection = ColliderSection(approach.Foot, cutPoint, planeNormal, planeRight, planeUp);
        // Collider outlines widen the bounds too, so capsules that reach past the box stay in
        // frame.
        foreach (Vector2[] outline in new[] { playerSection, footSection })
            foreach (Vector2 point in outline)
            {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
        // One scale for both axes fits the bounds into a 0.24 by 0.145 frame without distortion.
        // Extents of 2 by 1 give min(0.12, 0.145) = 0.12.
        float scale = MathF.Min(Width / (max.X - min.X), Height / (max.Y - min.Y));
        Vector2 center = (min + max) * .5f;
        Vector2 Project(Vector2 point) => (point - center) * scale;

        Vector2 feetPoint = Project(feet);
        Vector2 structureOrigin = Project(origin);
        Vector2 velocityTip = Project(tip);
        // The tangent is the direction turned a quarter turn counter-clockwise. The arrowhead base
        // sits 0.012 back from the tip and spans 0.006 to each side.
        Vector2 tangent = new(-direction.Y, direction.X);
        Vector2 arrowBase = velocityTip - direction * .012f;
        Vector2[] arrowhead = hasVelocity
            ? new[] { arrowBase + tangent * .006f, velocityTip, arrowBase - tangent * .006f }
            : Array.Empty<Vector2>();
        Vector2 fromContact = origin - feet;
        Vector2 toOrigin = fromContact.LengthSquared() > 1e-14f ? Vector2.Normalize(fromContact) : Vector2.Zero;
        // The 2D cross and dot products feed Atan2, giving the signed angle from the velocity to
        // the feet-to-origin direction in (-π, π].
        float sine = direction.X * toOrigin.Y - direction.Y * toOrigin.X;
        float cosine = Vector2.Dot(direction, toOrigin);
        float signedAngle = MathF.Atan2(sine, cosine);
        // When the two directions are opposite, the sign of sine is noise. The sweep is fixed to
        // -π if direction.X is positive and +π otherwise, so the arc doesn't flip side between
        // frames.
        if (MathF.Abs(sine) < DirectionTolerance && cosine < 0) signedAngle = tangent.Y > 0 ? -MathF.PI : MathF.PI;
        const int ArcSegments = 24;
        // 48% of the feet-to-origin distance, kept within 0.014 to 0.03. A distance of 0.05
        // gives 0.024.
        float radius = Math.Clamp(Vector2.Distance(feetPoint, structureOrigin) * .48f, .014f, .03f);
        // The arc is empty when the angle is near zero. That includes having no velocity, since
        // Atan2(0, 0) is 0. Otherwise it has 25 points sweeping from the velocity toward the
        // origin direction.
        Vector2[] arc = MathF.Abs(signedAngle) < DirectionTolerance
            ? Array.Empty<Vector2>()
            : new Vector2[ArcSegments + 1];
        for (int index = 0; index < arc.Length; index++)
            arc[index] = feetPoint + Rotate(direction, signedAngle * index / ArcSegments) * radius;
        // The label sits at the half-angle, radius + 0.026 out. Below 0.35 rad it gets an extra
        // 0.75 rad turn so it clears the arrow and the arc.
        Vector2 outward = MathF.Abs(signedAngle) < .35f
            ? Rotate(direction, signedAngle * .5f + .75f)
            : Rotate(direction, signedAngle * .5f);
        Vector2 label = feetPoint + outward * (radius + .026f);
        // Without velocity, the label is placed 0.025 straight above the feet.
        return new IronBootsDiagram(
            planeNormal,
            section.Select(Project).ToArray(),
            Array.ConvertAll(playerSection, point => Project(point)),
            Array.ConvertAll(footSection, point => Project(point)),
            Project(Vector2.Zero),
            feetPoint,
            structureOrigin,
            velocityTip,
            arrowhead,
            arc,
            hasVelocity ? label : feetPoint + new Vector2(0, .025f));

        // Uses planeRight and planeUp as last set by SectionFor, so it is only valid after the
        // final section is built.
        Vector2 Local(Vector3 delta) => new(Vector3.Dot(delta, planeRight), Vector3.Dot(delta, planeUp));
        // Up is world Y with its normal component removed, or world Z when the normal is almost
        // parallel to Y. Right is up × normal, which makes (right, up, normal) a right-handed
        // basis.
        List<Vector2> SectionFor(Vector3 normal, out Vector3 right, out Vector3 up)
        {
            Vector3 helper = Vector3.UnitY - normal * normal.Y;
            if (helper.LengthSquared() < 1e-14f) helper = Vector3.UnitZ - normal * normal.Z;
            up = Vector3.Normalize(helper);
            right = Vector3.Cross(up, normal);
            return Intersect(box.Corners, cutPoint, normal, right, up);
        }
    }

    /// <summary>
    /// Non-finite or near-zero vectors become Vector3.Zero, which callers treat as having no
    /// direction.
    /// </summary>
    private static Vector3 Unit(Vector3 value)
    {
        float length = value.Length();
        return float.IsFinite(length) && length > PlaneTolerance ? value / length : Vector3.Zero;
    }

    private static Vector3 Plane(Vector3 velocity, Vector3 toOrigin, Vector3? previous)
    {
        // If velocity and origin direction are parallel or missing, the normal comes from the
        // remembered normal with its component along the reference axis removed. Failing that, it
        // is the axis crossed with Y, then with X.
        Vector3 normal = Vector3.Cross(velocity, toOrigin);
        if (normal.LengthSquared() < 1e-14f)
        {
            Vector3 referenceAxis = toOrigin != Vector3.Zero
                ? toOrigin
                : velocity != Vector3.Zero ? velocity : Vector3.UnitY;
            if (previous is { } remembered)
                normal = remembered - referenceAxis * Vector3.Dot(remembered, referenceAxis);
            if (normal.LengthSquared() < 1e-14f) normal = Vector3.Cross(referenceAxis, Vector3.UnitY);
            if (normal.LengthSquared() < 1e-14f) normal = Vector3.Cross(referenceAxis, Vector3.UnitX);
        }
        normal = Vector3.Normalize(normal);
        // With a previous normal, the sign follows it. Otherwise the largest component is made
        // positive, with ties preferring Z, then X. For (0.6, -0.8, 0), Y dominates, so the result
        // is (-0.6, 0.8, 0).
        if (previous is { } prior) return Vector3.Dot(prior, normal) >= 0 ? normal : -normal;
        Vector3 absolute = Vector3.Abs(normal);
        float representative = absolute.Z >= absolute.Y && absolute.Z >= absolute.X
            ? normal.Z
            : absolute.X >= absolute.Y ? normal.X : normal.Y;
        return representative >= 0 ? normal : -normal;
    }

    /// <summary>Clip the exact box polygon with the cutting plane and return plane-local coordinates.</summary>
    private static List<Vector2> Intersect(Vector3[] corners, Vector3 cutPoint, Vector3 normal,
        Vector3 right, Vector3 up)
    {
        // A plane cuts a box in at most six points. Points closer than 1e-5 are merged. Sorting by
        // angle around the centroid orders the convex polygon.
        List<Vector2> section = new(6);
        Vector2 center = Vector2.Zero;
        void Add(Vector3 delta)
        {
            Vector2 projected = new(Vector3.Dot(delta, right), Vector3.Dot(delta, up));
            foreach (Vector2 existing in section)
                if (Vector2.DistanceSquared(projected, existing) <= 1e-10f) return;
            section.Add(projected);
        }
        // Holds eight signed distances, so corners may have no more than eight entries.
        Span<float> signs = stackalloc float[8];
        for (int index = 0; index < corners.Length; index++)
        {
            Vector3 delta = corners[index] - cutPoint;
            signs[index] = Vector3.Dot(delta, normal);
            if (MathF.Abs(signs[index]) <= PlaneTolerance) Add(delta);
        }
        foreach ((int first, int second) in FlightBoxPreview.Edges)
        {
            float a = signs[first], b = signs[second];
            // Only edges whose ends lie strictly on opposite sides are split, at t = a/(a-b). For
            // a = 0.2 and b = -0.6, t = 0.25. Corners lying on the plane were already added above.
            if (a > PlaneTolerance && b < -PlaneTolerance || a < -PlaneTolerance && b > PlaneTolerance)
                Add(Vector3.Lerp(corners[first] - cutPoint, corners[second] - cutPoint, a / (a - b)));
        }
        foreach (Vector2 point in section) center += point;
        if (section.Count > 0)
        {
            center /= section.Count;
            section.Sort((a, b) => Angle(a - center).CompareTo(Angle(b - center)));
        }
        return section;
    }

    private static bool ContactOnBoundary(List<Vector2> section)
    {
        for (int index = 0; index < section.Count; index++)
        {
            // Projects the local origin onto each edge, clamped to the segment, and reports a hit
            // within 1e-5.
            Vector2 start = section[index], segment = section[(index + 1) % section.Count] - start;
            float along = Math.Clamp(Vector2.Dot(-start, segment) / segment.LengthSquared(), 0, 1);
            if ((start + segment * along).LengthSquared() <= 1e-10f) return true;
        }
        return false;
    }

    private static float Angle(Vector2 point) => MathF.Atan2(point.Y, point.X);

    private static Vector2[] ColliderSection(HudPlayerCollider? collider, Vector3 cutPoint, Vector3 normal,
        Vector3 right, Vector3 up)
    {
        // Treats the collider as a capsule: a segment of half-length HalfSpan along Axis, padded
        // by Radius. The axis point nearest the plane is found by intersecting the axis with it
        // and clamping to the segment.
        if (collider is not HudPlayerCollider capsule) return Array.Empty<Vector2>();
        const float DirectionTolerance = 1e-7f;
        Vector3 relative = capsule.Center - cutPoint;
        float axisAlongNormal = Vector3.Dot(capsule.Axis, normal);
        float axisParameter = MathF.Abs(axisAlongNormal) > DirectionTolerance
            ? Math.Clamp(-Vector3.Dot(relative, normal) / axisAlongNormal, -capsule.HalfSpan, capsule.HalfSpan)
            : 0;
        Vector3 axisPoint = relative + capsule.Axis * axisParameter;
        float distance = Vector3.Dot(axisPoint, normal);
        // If even that point is at least Radius from the plane, the capsule misses the cut and no
        // outline is drawn.
        if (MathF.Abs(distance) >= capsule.Radius) return Array.Empty<Vector2>();
        Vector3 planeCenter = axisPoint - normal * distance;
        Vector2 sectionCenter = new(Vector3.Dot(planeCenter, right), Vector3.Dot(planeCenter, up));
        // farRadial is an upper bound on how far any point inside the capsule can lie from the
        // projected center, so each bisection starts with a bracketed interval.
        float farRadial = Vector3.Distance(relative, planeCenter) + capsule.HalfSpan + capsule.Radius;
        float capsuleRadius2 = capsule.Radius * capsule.Radius;

        const int BoundarySamples = 64;
        Vector2[] outline = new Vector2[BoundarySamples];
        for (int sample = 0; sample < BoundarySamples; sample++)
        {
            (float sine, float cosine) = MathF.SinCos(MathF.Tau * sample / BoundarySamples);
            Vector3 radialDirection = right * cosine + up * sine;
            float inside = 0, outside = farRadial;
            // Sixteen halvings shrink each of the 64 rays' interval 65536-fold. A point counts as
            // inside when it lies within Radius of the clamped axis segment.
            for (int iteration = 0; iteration < 16; iteration++)
            {
                float radial = .5f * (inside + outside);
                Vector3 point = planeCenter + radialDirection * radial;
                Vector3 axisDelta = point - relative;
                Vector3 onAxis = capsule.Axis * Math.Clamp(Vector3.Dot(axisDelta, capsule.Axis),
                    -capsule.HalfSpan, capsule.HalfSpan);
                if (Vector3.DistanceSquared(axisDelta, onAxis) <= capsuleRadius2) inside = radial;
                else outside = radial;
            }
            outline[sample] = sectionCenter + new Vector2(cosine, sine) * (.5f * (inside + outside));
        }
        return outline;
    }

    /// <summary>
    /// Counter-clockwise rotation, so (1, 0) turned by π/2 gives (0, 1).
    /// </summary>
    private static Vector2 Rotate(Vector2 direction, float radians)
    {
        (float sine, float cosine) = MathF.SinCos(radians);
        return new(direction.X * cosine - direction.Y * sine, direction.X * sine + direction.Y * cosine);
    }
}
