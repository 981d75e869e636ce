/*
 * Gives each reticle setting a Held-prefixed counterpart so one value carries both sets; only the
 * line colour has no held counterpart.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal readonly record struct VelocityReticleStyle(
        HudRgb LineColor,
        float LineWidth,
        float LineOutlineWidth,
        float SizeMeters,
        float DistanceMeters,
        bool ShowReticle,
        float HeldLineWidth,
        float HeldLineOutlineWidth,
        float HeldSizeMeters,
        float HeldDistanceMeters,
        bool HeldShowReticle);
}
