/*
 * Turns one SlipBallSample into a flat panel diagram. It picks the box face that best faces the
 * contact normal and builds right and up axes on that face. It then projects the face corners,
 * feet, drift, hold target and accelerations into 2D. Drift is the player's velocity minus the
 * structure's velocity at the feet, including rotation. Build is the entry point, and a null from
 * SelectFace or ViewAxes aborts the whole diagram.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

internal static class SlipBallMath
{
    public const float PanelSize = 0.1f;
    public const float ArrowMetersPerSpeed = 0.03f;
    public const float MaxArrowLength = 0.06f;
    public const float MinDriftSpeed = 0.05f;
    public const float MaxGhostShiftFaces = 1f;
    public const float DefaultFullScaleMps = 1f;
    public const float DefaultTrendArrowSeconds = 0.25f;
    public const float MinTrendAcceleration = 0.2f;
    private const float Epsilon = 0.00001f;
    private const float MinUpLengthSquared = 0.01f;

    /// <summary>
    /// Picks the half-axis with the largest absolute cosine to the normal and flips it to point
    /// toward the normal. The face center is the box center plus that signed half-axis, and the
    /// other two half-axes span the face. Returns null for a zero or non-finite normal, or for any
    /// degenerate axis. Example: with axis-aligned half-axes, the normal (0, 0.9, 0.1) selects the
    /// +Y face.
    /// </summary>
    public static SlipBallFace? SelectFace(SlipBallBox box, Vector3 normalTowardPlayer)
    {
        if (!float.IsFinite(normalTowardPlayer.Length()) || normalTowardPlayer.Length() <= Epsilon)
            return null;

        var normal = normalTowardPlayer / normalTowardPlayer.Length();
        var halfLengths = new[] { box.HalfX, box.HalfY, box.HalfZ };
        int bestAxis = -1;
        float bestCos = float.NegativeInfinity;
        float bestSign = 1;
        for (int axis = 0; axis < 3; axis++)
        {
            float length = halfLengths[axis].Length();
            if (!float.IsFinite(length) || length <= Epsilon) return null;
            float signedCos = Vector3.Dot(halfLengths[axis] / length, normal);
            // The strict comparison means a tie keeps the lower axis index.
            if (MathF.Abs(signedCos) > bestCos)
            {
                bestCos = MathF.Abs(signedCos);
                bestAxis = axis;
                bestSign = signedCos >= 0 ? 1f : -1f;
            }
        }

        var axisVector = halfLengths[bestAxis] * bestSign;
        return new SlipBallFace(Vector3.Normalize(axisVector), box.Center + axisVector, halfLengths[(bestAxis + 1) % 3], halfLengths[(bestAxis + 2) % 3]);
    }

    // Build the diagram in terms of preferred up/right rather than the successful hit normal. Some helmet
    // reaction normals can be close to the detected face's tangent; using that normal as an axis collapses the
    // 2D projection and makes valid body/ground rotation look like no drift.
    public static Vector3 ProjectOntoPlane(Vector3 value, Vector3 unitNormal) => value - unitNormal * Vector3.Dot(value, unitNormal);

    /// <summary>
    /// Rigid-body velocity of a point: linear velocity plus angular velocity crossed with the
    /// offset from the centre of mass.
    /// </summary>
    public static Vector3 PointVelocity(Vector3 velocity, Vector3 angularVelocity, Vector3 centerOfMass, Vector3 point)
        => velocity + Vector3.Cross(angularVelocity, point - centerOfMass);

    /// <summary>
    /// Player velocity relative to the surface point under the feet, with the normal component
    /// removed so only sliding across the face remains.
    /// </summary>
    public static Vector3 Drift(SlipBallSample sample, Vector3 unitNormal)
        => ProjectOntoPlane(sample.PlayerVelocity - PointVelocity(sample.StructureVelocity, sample.AngularVelocity, sample.CenterOfMass, sample.Feet), unitNormal);

    /// <summary>
    /// The last term is centripetal and points from the point toward the rotation axis.
    /// </summary>
    public static Vector3 PointAcceleration(Vector3 acceleration, Vector3 angularAcceleration, Vector3 angularVelocity, Vector3 centerOfMass, Vector3 point)
    {
        var radius = point - centerOfMass;
        return acceleration + Vector3.Cross(angularAcceleration, radius) + Vector3.Cross(angularVelocity, Vector3.Cross(angularVelocity, radius));
    }

    /// <summary>
    /// Returns null when the sample carries no accelerations. Only the structure's acceleration
    /// gets the rotation terms; the player's acceleration is only flattened onto the plane.
    /// </summary>
    public static (Vector3 Structure, Vector3 Player)? PlaneAccelerations(SlipBallSample sample, Vector3 unitNormal)
    {
        if (sample.Accelerations is not { } accelerations) return null;
        return (ProjectOntoPlane(PointAcceleration(accelerations.Structure, accelerations.Angular, sample.AngularVelocity, sample.CenterOfMass, sample.Feet), unitNormal), ProjectOntoPlane(accelerations.Player, unitNormal));
    }

    /// <summary>
    /// The offset is measured from the centre of mass, not from the feet.
    /// </summary>
    public static Vector3? GhostOffset(SlipBallSample sample, Vector3 unitNormal)
        => sample.HoldTarget is not { } target ? null : ProjectOntoPlane(target - sample.CenterOfMass, unitNormal);

    /// <summary>
    /// Up is the preferred direction flattened onto the face. The fallbacks, in order, are the
    /// previous up, world Y and then world Z. Each candidate is accepted only if its squared length
    /// is at least 0.01, which means a length of at least 0.1. Right is normal × up, so the pair is
    /// orthonormal for a unit normal.
    /// </summary>
    public static (Vector3 Right, Vector3 Up)? ViewAxes(Vector3 unitNormal, Vector3 viewForward, Vector3? previousUp)
    {
        // Normal, forward and preferred-up can collapse only in one exact impact pose. The then-current mapping
        // remains better continuity than an arbitrary reset.
        var up = ProjectOntoPlane(viewForward, unitNormal);
        if (up.LengthSquared() < MinUpLengthSquared && previousUp is { } retained)
            up = ProjectOntoPlane(retained, unitNormal);
        if (up.LengthSquared() < MinUpLengthSquared)
            up = ProjectOntoPlane(Vector3.UnitY, unitNormal);
        if (up.LengthSquared() < MinUpLengthSquared)
            up = ProjectOntoPlane(Vector3.UnitZ, unitNormal);
        if (up.LengthSquared() < MinUpLengthSquared)
            return null;

        up = Vector3.Normalize(up);
        return (Vector3.Cross(unitNormal, up), up);
    }

    /// <summary>
    /// Slip as a fraction of full scale, clamped to [-1, 1]. With full scale 1, 0.5 m/s gives 0.5
    /// and 3 m/s gives 1. A non-finite slip, or a full scale that is not positive, gives 0.
    /// </summary>
    public static float BallDeflection(float slipMps, float fullScaleMps)
        => !float.IsFinite(slipMps) || !(fullScaleMps > 0f) ? 0f : Math.Clamp(slipMps / fullScaleMps, -1f, 1f);

    /// <summary>
    /// Predicts the slip after the given seconds at the current acceleration. Example: slip 0.2
    /// with acceleration 2 over 0.25 s gives 0.7. An acceleration below 0.2 in magnitude yields
    /// null.
    /// </summary>
    public static float? TrendDeflection(float slipMps, float? accelerationMps2, float fullScaleMps, float seconds)
        => accelerationMps2 is { } a && float.IsFinite(a) && MathF.Abs(a) >= MinTrendAcceleration && seconds > 0
            ? BallDeflection(slipMps + a * seconds, fullScaleMps)
            : null;

    // Recover the face normal used by the renderer, for callers that need to rebuild or inspect a frame.
    public static Vector3? FaceNormal(SlipBallSample sample)
        => SelectFace(sample.Box, sample.ContactNormal) is { } face ? face.Normal : null;

    /// <summary>
    /// Uses default options: all three show flags on, full scale 1, the default trend time and
    /// Travel orientation.
    /// </summary>
    public static SlipBallDiagram? Build(SlipBallSample sample, Vector3 preferredUp, Vector3? previousUp)
        => Build(sample, preferredUp, previousUp, new SlipBallOptions(true, true, true, DefaultFullScaleMps, DefaultTrendArrowSeconds, SlipBallFaceOrientation.Travel));

    public static SlipBallDiagram? Build(SlipBallSample sample, Vector3 preferredUp, Vector3? previousUp, SlipBallOptions options, Vector3? diagramUp = null)
    {
        var face = SelectFace(sample.Box, sample.ContactNormal);
        if (face is not { } selectedFace) return null;

        var normal = selectedFace.Normal;
        var axes = ViewAxes(normal, preferredUp, previousUp);
        if (axes is not { } rendererAxes) return null;

        // The drawn shapes use the diagram axes, which come from diagramUp if given, with the
        // renderer up as the fallback. If those axes cannot be built, the renderer axes are used.
        var diagramAxes = diagramUp is { } currentUp ? ViewAxes(normal, currentUp, rendererAxes.Up) ?? rendererAxes : rendererAxes;
        var diagramRight = diagramAxes.Right;
        var diagramUpAxis = diagramAxes.Up;

        Vector2 ToDiagram(Vector3 delta) => new(Vector3.Dot(delta, diagramRight), Vector3.Dot(delta, diagramUpAxis));
        Vector2 ToRenderer(Vector3 delta) => new(Vector3.Dot(delta, rendererAxes.Right), Vector3.Dot(delta, rendererAxes.Up));

        var corners = selectedFace.Corners();
        var projected = new Vector2[4];
        float maxSide = 0;
        // Scale maps the longest projected edge to PanelSize. A longest edge of 0.5 gives a scale
        // of 0.2.
        for (int i = 0; i < 4; i++) projected[i] = ToDiagram(corners[i] - selectedFace.Center);
        for (int i = 0; i < 4; i++) maxSide = MathF.Max(maxSide, Vector2.Distance(projected[i], projected[(i + 1) % 4]));
        if (!float.IsFinite(maxSide) || maxSide <= Epsilon) return null;
        float scale = PanelSize / maxSide;

        var feet = ToDiagram(sample.Feet - selectedFace.Center);
        var drift = ToDiagram(Drift(sample, normal));
        float referenceSpeed = drift.Length();
        // Below 0.05 m/s there is no arrow, and the drift direction stays zero.
        bool hasDrift = float.IsFinite(referenceSpeed) && referenceSpeed >= MinDriftSpeed;
        var driftDirection = hasDrift ? drift / referenceSpeed : Vector2.Zero;

        Vector2[]? ghost = null;
        if (options.ShowHoldTarget)
        {
            var ghostOffset = GhostOffset(sample, normal);
            if (ghostOffset is { } offset)
            {
                var ghostVector = ToDiagram(offset);
                float magnitude = ghostVector.Length();
                // Before scaling, the ghost shift is clamped to one longest-edge length in diagram
                // units.
                float maxMagnitude = MaxGhostShiftFaces * maxSide;
                if (magnitude > maxMagnitude && float.IsFinite(magnitude))
                    ghostVector *= maxMagnitude / magnitude;
                if (float.IsFinite(ghostVector.X) && float.IsFinite(ghostVector.Y))
                    ghost = Array.ConvertAll(projected, corner => (corner + ghostVector) * scale);
            }
        }

        var feetPanel = feet * scale;
        // The arrow grows 0.03 per m/s and is capped at 0.06, so 1 m/s gives 0.03 and 2 m/s or
        // more gives 0.06. The head wing is at most 0.008 and at most half the arrow length.
        float arrowLength = MathF.Min(referenceSpeed * ArrowMetersPerSpeed, MaxArrowLength);
        var arrowTip = feetPanel + driftDirection * arrowLength;
        var arrowSide = new Vector2(-driftDirection.Y, driftDirection.X);
        float wing = MathF.Min(0.008f, arrowLength * 0.5f);
        var wingBack = arrowTip - driftDirection * wing;
        Vector2[] arrow = hasDrift
            ? new[] { wingBack + arrowSide * wing * 0.6f, arrowTip, wingBack - arrowSide * wing * 0.6f }
            : Array.Empty<Vector2>();

        float? trendRight = null;
        float? trendUp = null;
        var trend = PlaneAccelerations(sample, normal);
        if (trend is { } accelerations)
        {
            // The trend values are relative acceleration in renderer axes, not diagram axes. If
            // they are not finite, they stay null.
            var delta = ToRenderer(accelerations.Player - accelerations.Structure);
            if (float.IsFinite(delta.X) && float.IsFinite(delta.Y))
            {
                trendRight = delta.X;
                trendUp = delta.Y;
            }
        }

        // Drift components are also in renderer axes, and a non-finite component becomes 0.
        var rendererDrift = ToRenderer(Drift(sample, normal));
        float driftRight = float.IsFinite(rendererDrift.X) ? rendererDrift.X : 0;
        float driftUp = float.IsFinite(rendererDrift.Y) ? rendererDrift.Y : 0;

        Vector2? rendererUpInDiagram = null;
        if (diagramUp.HasValue)
        {
            // Expresses the renderer up in diagram axes, so the display can show the rotation
            // between the two frames.
            var up = ToDiagram(rendererAxes.Up);
            if (up.LengthSquared() > 0.000001f) rendererUpInDiagram = Vector2.Normalize(up);
        }

        // The corners are scaled only here, because the ghost above was built from the unscaled
        // corners.
        for (int i = 0; i < 4; i++) projected[i] *= scale;
        float currentSpeed = float.IsFinite(referenceSpeed) ? referenceSpeed : 0f;

        return new SlipBallDiagram(
            rendererAxes.Up,
            projected,
            feetPanel,
            arrowTip,
            arrow,
            ghost,
            currentSpeed,
            hasDrift,
            driftRight,
            driftUp,
            trendRight,
            trendUp,
            SlipBallAttitude.From(normal, rendererAxes.Up),
            rendererUpInDiagram);
    }
}

internal readonly record struct SlipBallSupport(Vector3 Normal, Vector3 PlayerVelocity, int Structures);
