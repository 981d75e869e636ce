/*
 * Scales world points into HUD offsets around the origin frame's center, and snaps a contact
 * patch's world point onto the player collider's surface for a marker. The marker is dropped
 * unless every sample lies inside the box preview, when one is set, and close enough to the
 * player's surface.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record HudContactPlacement(
    HudBodyFrame Origin,
    HudPlayerCollider Player,
    HudBoxPreview Box,
    HudMeshPreview? Mesh = null) {
    public const float Scale = 0.085f;

    public Vector3 Offset(Vector3 worldPoint) => (worldPoint - Origin.Center) * Scale;

    public Vector3? MarkerPoint(HudContactPatch patch) {
        if (Player is not { } player || patch.WorldPoint is not { } point) {
            return null;
        }

        var tolerance = 0f;
        foreach (var sample in patch.Points) {
            // Each sample's slack is a fixed 0.02 plus the size of its separation, so a separation
            // of -0.03 allows a surface distance up to 0.05.
            var allowance = 0.02f + MathF.Abs(sample.Separation);
            if (!float.IsFinite(allowance)
                || Box?.Contains(sample) == false
                || !(player.SurfaceDistance(FlightContactPatches.Vector(sample.PointWorld)) <= allowance)) {
                return null;
            }
            tolerance = MathF.Max(allowance, tolerance);
        }
        // The patch point must fall within the largest sample allowance; with no samples the
        // tolerance stays 0, so only a distance of at most 0 passes.
        return player.SurfaceDistance(point) <= tolerance
            ? player.PointOnSurface(point)
            : null;
    }
}
