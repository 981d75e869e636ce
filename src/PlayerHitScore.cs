/*
 * Scores how hard a player meets a structure. It takes both velocities, a structure tier and an
 * already computed score. From these it derives both speeds, the angle between the two headings,
 * and the score's ratio to a tier-weighted speed sum.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

// Player-structure contact score: player speed plus tier-weighted structure speed, with the
// angle between the two movement directions.
internal sealed record PlayerHitScore(
    float StructureSpeed, int StructureTier, float PlayerSpeed,
    float? AngleDegrees, float? Multiplier, float Score, float? Threshold,
    Vector3? PlayerVelocity = null, Vector3? StructureVelocity = null)
{
    /// <summary>
    /// Returns null when the speed sum or the score is infinite or NaN.
    /// </summary>
    public static PlayerHitScore? Measure(Vector3 playerVelocity, Vector3 structureVelocity,
        int structureTier, float score, float? threshold)
    {
        float playerSpeed = playerVelocity.Length(), structureSpeed = structureVelocity.Length();
        // The tier scales structure speed, so tier 0 ignores the structure.
        float span = playerSpeed + structureTier * structureSpeed;
        if (!float.IsFinite(span) || !float.IsFinite(score)) return null;

        float? angle = null;
        // Angle is left null when either body is nearly still, since its direction is undefined.
        if (playerSpeed > 1e-5f && structureSpeed > 1e-5f)
        {
            float dot = Vector3.Dot(playerVelocity / playerSpeed, structureVelocity / structureSpeed);
            // Clamping keeps rounding just past ±1 from turning Acos into NaN.
            angle = MathF.Acos(Math.Clamp(dot, -1f, 1f)) * (180f / MathF.PI);
        }

        // Example: player 3, tier 2, structure 1, so span 5; score 10 gives 2. A zero span falls
        // back to 0.5 for a positive tier, else null.
        float? multiplier = span != 0f ? score / span : structureTier > 0 ? .5f : null;
        return new PlayerHitScore(structureSpeed, structureTier, playerSpeed,
            angle, multiplier, score, threshold, playerVelocity, structureVelocity);
    }
}
