/*
 * Holds a structure's convex hull points and their farthest distance from the origin as Radius,
 * and builds a ConvexShape from them once, on first access.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Convex point set of a structure, with its largest vertex distance as the bounding radius.</summary>
internal sealed partial class PathHull
{
    private ConvexShape? shape;
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public PathHull(Vector3[] points)
    {
        Points = points;
        float max = 0; foreach (Vector3 point in points) max = MathF.Max(max, point.Length());
        Radius = max;
    }
#endif
    public Vector3[] Points { get; }
    public float Radius { get; }
    public ConvexShape Shape => shape ??= ConvexShape.FromHull(this);
}
