using System;
using System.Collections.Generic;
using System.Numerics;

namespace RumbleFlightTrainer;

internal static partial class FlightMeshContours
{
    private static readonly (Vector3 Across, Vector3 Up, Vector3 Normal)[] Planes =
    {
        (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ),
        (Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX),
        (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY)
    };

#if REPEATED_COPY // built from FlightHud.cs
    private const int SamplesPerSection = 32;
#endif

    /// <summary>
    /// Returns empty for non-finite or negative size.
    /// </summary>
#if REPEATED_COPY // built from FlightHud.cs
    public static Vec3[][] Sample(MeshLocalBounds bounds, Func<Vector3, Vector3, Vector3?> raycast)
    {
        var center = FlightContactPatches.Vector(bounds.Center);
        var size = FlightContactPatches.Vector(bounds.Size);
        if (!FlightContactPatches.IsFinite(center) || !FlightContactPatches.IsFinite(size) ||
            size.X < 0 || size.Y < 0 || size.Z < 0) return Array.Empty<Vec3[]>();
        // Probes start outside the bounds: each axis reaches the full size, twice the half extent,
        // plus 0.05.
        var reach = size + new Vector3(0.05f);
        var smallest = size.X <= size.Y && size.X <= size.Z ? Vector3.UnitX :
            size.Y <= size.Z ? Vector3.UnitY : Vector3.UnitZ;
        var flatness = Vector3.Dot(size, smallest);
        // Flat meshes get two parallel sections. For size (2, 1, 0.2), 0.2 < 0.7, so the plane
        // normal to Z is cut at ±0.06 from the center.
        var split = flatness < 0.35f * MathF.Max(size.X, MathF.Max(size.Y, size.Z))
            ? flatness * 0.3f : 0f;
        var contours = new List<Vec3[]>(Planes.Length + 1);
        void AddSection(Vector3 section, Vector3 across, Vector3 up)
        {
            var points = new Vec3[SamplesPerSection + 1];
            for (var i = 0; i < SamplesPerSection; i++)
            {
                var angle = i * (MathF.PI * 2 / SamplesPerSection);
                var probe = MathF.Cos(angle) * across + MathF.Sin(angle) * up;
                var hit = raycast(section + reach * probe, section);
                // One miss drops the whole section rather than keeping part of it.
                if (hit is not { } actual || !FlightContactPatches.IsFinite(actual)) return;
                points[i] = new Vec3(actual.X, actual.Y, actual.Z);
            }
            // Repeating the first point closes the loop of 32 probes, spaced 11.25 degrees apart.
            points[^1] = points[0];
            contours.Add(points);
        }
        foreach (var (across, up, normal) in Planes)
        {
            if (normal == smallest && split > 0)
            {
                AddSection(center + normal * split, across, up);
                AddSection(center - normal * split, across, up);
            }
            else AddSection(center, across, up);
        }
        return contours.ToArray();
    }
#endif
}
