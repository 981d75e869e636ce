/*
 * Builds a world-space preview of a box collider for the HUD. It rejects shapes that are not
 * boxes, have a non-finite centre or have a non-positive size on any axis, then maps the centre
 * through the frame. It then places eight corners by adding half-extent offsets, mapped along the
 * frame's axes, to that centre. The inverse of the axis matrix is stored with the preview, and the
 * preview is built only when the axes are finite and mutually perpendicular.
 */
namespace RumbleFlightTrainer;

internal static class FlightBoxPreview
{
    public const float FaceToleranceMetres = 0.02f;

    public static ReadOnlySpan<(int Start, int End)> Edges => EdgesByCorner;

    public static HudBoxPreview? Build(long? geometryTick, ColliderShape? shape, HudColliderFrame box)
    {
        if (shape is not { Kind: "box", Center: Vec3 center, Size: Vec3 size })
            return null;

        // For example, a size of (2, 4, 6) gives a half extent of (1, 2, 3).
        var halfExtent = FlightContactPatches.Vector(size) * 0.5f;
        if (!FlightContactPatches.IsFinite(halfExtent)
            || halfExtent.X <= 0f || halfExtent.Y <= 0f || halfExtent.Z <= 0f
            || !FlightContactPatches.IsFinite(FlightContactPatches.Vector(center)))
            return null;

        var worldCenter = box.Point(FlightContactPatches.Vector(center));
        // The origin is cleared, so this copy maps only directions for the corner offsets and the
        // inverse.
        var axes = box with { Origin = System.Numerics.Vector3.Zero };
        if (!FlightContactPatches.IsFinite(worldCenter) || !TryInverse(axes, out var inverse))
            return null;

        var corners = new System.Numerics.Vector3[8];
        for (var index = 0; index < corners.Length; index++)
        {
            // Bit 0 of the index picks the X sign, bit 1 picks Y and bit 2 picks Z, so corner 5
            // (binary 101) is (+X, −Y, +Z).
            var signed = new System.Numerics.Vector3(
                (index & 1) == 0 ? -halfExtent.X : halfExtent.X,
                (index & 2) == 0 ? -halfExtent.Y : halfExtent.Y,
                (index & 4) == 0 ? -halfExtent.Z : halfExtent.Z);
            corners[index] = worldCenter + axes.Point(signed);
        }

        return new HudBoxPreview(geometryTick, worldCenter, corners, halfExtent, axes, inverse);
    }

    private static bool TryInverse(HudColliderFrame box, out System.Numerics.Matrix4x4 inverse)
    {
        inverse = default;
        var (_, right, up, forward) = box;
        if (!FlightContactPatches.IsFinite(right)
            || !FlightContactPatches.IsFinite(up)
            || !FlightContactPatches.IsFinite(forward))
            return false;

        var normalisedRight = System.Numerics.Vector3.Normalize(right);
        var normalisedUp = System.Numerics.Vector3.Normalize(up);
        var normalisedForward = System.Numerics.Vector3.Normalize(forward);
        // The dot products use unit axes, so the 0.001 tolerance does not depend on axis length. A
        // zero axis normalises to NaN, which fails the check.
        var frameIsOrthogonal = MathF.Abs(System.Numerics.Vector3.Dot(normalisedRight, normalisedUp)) <= 0.001f
            && MathF.Abs(System.Numerics.Vector3.Dot(normalisedRight, normalisedForward)) <= 0.001f
            && MathF.Abs(System.Numerics.Vector3.Dot(normalisedUp, normalisedForward)) <= 0.001f;

        return frameIsOrthogonal
            && System.Numerics.Matrix4x4.Invert(new(
                right.X, right.Y, right.Z, 0,
                up.X, up.Y, up.Z, 0,
                forward.X, forward.Y, forward.Z, 0,
                0, 0, 0, 1), out inverse);
    }

    /// <summary>
    /// Each row pairs corners that differ in one index bit, so the rows hold the edges along X,
    /// then Y, then Z.
    /// </summary>
    private static readonly (int Start, int End)[] EdgesByCorner =
    [
        (0, 1), (2, 3), (4, 5), (6, 7),
        (0, 2), (1, 3), (4, 6), (5, 7),
        (0, 4), (1, 5), (2, 6), (3, 7)
    ];
}
