/*
 * Holds one contact patch in fixed four-slot arrays that are reused between calls: Clear resets
 * the count, and SetReduced or Add fill it. SetReduced overwrites the normal and rebuilds the
 * points from a candidate set, placing the deepest candidate in slot zero.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

// Contact manifold: up to four points sharing one world normal, each with a signed separation
// (negative is penetration). The reducer picks the deepest point, then the point farthest from
// it, then the point spanning the largest triangle with those two, then the point lying
// farthest outside that triangle.
internal sealed class Manifold
{
    public const int MaxPoints = 4;
    public readonly Vector3[] Points = new Vector3[MaxPoints];
    public readonly float[] Separations = new float[MaxPoints];
    public Vector3 Normal;
    public int Count;

    public void Clear() => Count = 0;

    public void SetReduced(ReadOnlySpan<Vector3> points, ReadOnlySpan<float> separations, Vector3 normal)
    {
        Normal = normal;
        int n = points.Length;
        // Four or fewer candidates all fit, so they are only reordered: the deepest, then the one
        // farthest from it, then the rest in input order.
        if (n <= MaxPoints)
        {
            int deepest = 0;
            for (int i = 1; i < n; i++) if (separations[i] < separations[deepest]) deepest = i;
            Count = 0;
            Add(points[deepest], separations[deepest]);
            int second = -1;
            // Starting at -1 means a point coinciding with the deepest one (distance zero) can
            // still be chosen as second.
            float best = -1.0f;
            for (int i = 0; i < n; i++) if (i != deepest && (points[i] - points[deepest]).LengthSquared() > best) { second = i; best = (points[i] - points[deepest]).LengthSquared(); }
            if (second >= 0) Add(points[second], separations[second]);
            for (int i = 0; i < n; i++) if (i != deepest && i != second) Add(points[i], separations[i]);
            return;
        }
        int b = 0;
        for (int i = 1; i < n; i++) if (separations[i] < separations[b]) b = i;
        int c = b;
        float len = -1.0f;
        for (int i = 0; i < n; i++)
        {
            float d = (points[i] - points[b]).LengthSquared();
            if (d > len) { len = d; c = i; }
        }
        int d2 = b;
        len = -1.0f;
        float level = 0.0f;
        for (int i = 0; i < n; i++)
        {
            // Twice the triangle's area projected on the normal, signed by winding; level keeps
            // that sign so the outside test below knows which way the triangle b, c, d2 turns.
            float area = Vector3.Dot(Vector3.Cross(points[c] - points[b], points[i] - points[b]), normal);
            if (MathF.Abs(area) > len) { len = MathF.Abs(area); d2 = i; level = area; }
        }
        int e = -1;
        // With this small positive threshold, e stays -1 when every remaining point lies inside or
        // on the triangle, and only three points are kept.
        len = 1e-8f;
        for (int i = 0; i < n; i++)
        {
            if (i == b || i == c || i == d2) continue;
            // Each of x, y and z is positive when point i lies on the outer side of one triangle
            // edge; the largest of the three measures how far outside it is.
            float x = -MathF.Sign(level) * Vector3.Dot(Vector3.Cross(points[c] - points[b], points[i] - points[b]), normal);
            float y = MathF.Sign(level) * -Vector3.Dot(Vector3.Cross(points[d2] - points[c], points[i] - points[c]), normal);
            float z = MathF.Sign(level) * -Vector3.Dot(Vector3.Cross(points[b] - points[d2], points[i] - points[d2]), normal);
            float area = MathF.Max(x, MathF.Max(y, z));
            if (area > len) { len = area; e = i; }
        }
        Count = 0;
        Add(points[b], separations[b]);
        // These guards skip repeats when c or d2 fell back to b, for example when all candidates
        // coincide.
        if (c != b) Add(points[c], separations[c]);
        if (d2 != b && d2 != c) Add(points[d2], separations[d2]);
        if (e >= 0) Add(points[e], separations[e]);
    }

    public void Add(Vector3 point, float separation)
    {
        // Points beyond the fourth are dropped without notice.
        if (Count >= MaxPoints) return;
        Points[Count] = point;
        Separations[Count] = separation;
        Count++;
    }
}
