/*
 * Describes a surface's bounce and friction, and merges two surfaces into one contact material;
 * Fallback is an averaged preset.
 */
using System;

namespace RumbleFlightTrainer;

internal readonly record struct PathMaterial(
    float Bounciness,
    float DynamicFriction,
    float StaticFriction,
    PathCombine FrictionCombine,
    PathCombine BounceCombine)
{
    public static readonly PathMaterial Fallback = new(0.1F, 0.6F, 0.6F,
        PathCombine.Average, PathCombine.Average);

    public static PathMaterial Combine(PathMaterial a, PathMaterial b)
    {
        // The combine mode with the larger integer value wins, and a's mode is kept on a tie. Both
        // friction values share that one mode.
        PathCombine friction = (int)a.FrictionCombine >= (int)b.FrictionCombine
            ? a.FrictionCombine : b.FrictionCombine;
        PathCombine bounce = (int)a.BounceCombine >= (int)b.BounceCombine
            ? a.BounceCombine : b.BounceCombine;
        return new PathMaterial(
            Mix(bounce, a.Bounciness, b.Bounciness),
            Mix(friction, a.DynamicFriction, b.DynamicFriction),
            Mix(friction, a.StaticFriction, b.StaticFriction),
            friction, bounce);
    }

    /// <summary>
    /// Any mode other than the three named ones averages, so 0.1 and 0.6 give 0.35.
    /// </summary>
    private static float Mix(PathCombine mode, float a, float b) => mode switch
    {
        PathCombine.Minimum => MathF.Min(a, b),
        PathCombine.Multiply => a * b,
        PathCombine.Maximum => MathF.Max(a, b),
        _ => 0.5F * (a + b),
    };
}
