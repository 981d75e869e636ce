using System;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Import-time geometry estimates that need no live Unity scene objects.</summary>
internal static class PathScene
{
    public const float PlayerRadius = 0.225F;
    public const float PlayerHalfLength = 0.8375F;

    /// <summary>
    /// Solves |R|·x = extents for x by Cramer's rule, where |R| holds the
    /// absolute entries of the rotation matrix. A near-singular system or a
    /// solution with a component at or below 0.05 falls back to the smallest
    /// extent on every axis.
    /// </summary>
    internal static Vector3 EstimateHalfExtents(Quaternion rotation, Vector3 extents)
    {
        // Normalizing first keeps a non-unit quaternion from scaling the matrix entries.
        var m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        float a = MathF.Abs(m.M11), b = MathF.Abs(m.M21), c = MathF.Abs(m.M31);
        float d = MathF.Abs(m.M12), e = MathF.Abs(m.M22), f = MathF.Abs(m.M32);
        float g = MathF.Abs(m.M13), h = MathF.Abs(m.M23), i = MathF.Abs(m.M33);
        // The identity rotation gives det 1 and returns the extents unchanged. A 45° turn about
        // one axis gives det 0 and the fallback.
        float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        // The smallest extent never exceeds the true half extent on any axis.
        float fallback = MathF.Min(extents.X, MathF.Min(extents.Y, extents.Z));
        if (MathF.Abs(det) < 0.05F)
            return new Vector3(fallback);
        float x = (extents.X * (e * i - f * h)
                - b * (extents.Y * i - f * extents.Z)
                + c * (extents.Y * h - e * extents.Z)) / det;
        float y = (a * (extents.Y * i - f * extents.Z)
                - extents.X * (d * i - f * g)
                + c * (d * extents.Z - extents.Y * g)) / det;
        float z = (a * (e * extents.Z - extents.Y * h)
                - b * (d * extents.Z - extents.Y * g)
                + extents.X * (d * h - e * g)) / det;
        if (x <= 0.05F || y <= 0.05F || z <= 0.05F)   // sign-inconsistent solution
            return new Vector3(fallback);
        return new Vector3(x, y, z);
    }
}
