using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

// A convex body described by its surface planes: the polyhedron is the intersection of half
// spaces n_i . x <= d_i. Plane description is what the separating-axis tests need - face normal
// queries, deepest vertex in a direction and containment. Built once per load.
internal sealed class ConvexShape
{
    private const int MaxVertices = 32;

    public Vector3[] Vertices = Array.Empty<Vector3>();
    public Vector3[] FaceNormals = Array.Empty<Vector3>();
    public float[] FaceOffsets = Array.Empty<float>();
    public int[][] Faces = Array.Empty<int[]>();
    public Vector3[] BoxAxes;
    public float Radius;
    public Matrix3 UnitInertia;

    public static ConvexShape Box(Vector3 half)
    {
        var vertices = new Vector3[8];
        // Bit 0 of the index picks the X sign, bit 1 picks Y and bit 2 picks Z. For example, index
        // 5 is (+X, -Y, +Z). The face loops below index vertices by this layout.
        for (int i = 0; i < 8; i++) vertices[i] = new Vector3((i & 1) == 0 ? -half.X : half.X, (i & 2) == 0 ? -half.Y : half.Y, (i & 4) == 0 ? -half.Z : half.Z);
        float xx = half.X * half.X, yy = half.Y * half.Y, zz = half.Z * half.Z;
        // Faces line up with FaceNormals: loop 0 {1,3,7,5} holds the vertices with bit 0 set,
        // which are the +X face. UnitInertia is the solid box per unit mass, (y²+z²)/3 and so on,
        // taken on half extents. A unit cube of half 1 gets 2/3 on each axis.
        return new ConvexShape
        {
            Vertices = vertices,
            FaceNormals = new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ },
            FaceOffsets = new[] { half.X, half.X, half.Y, half.Y, half.Z, half.Z },
            Faces = new[] { new[] { 1, 3, 7, 5 }, new[] { 0, 4, 6, 2 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 3, 2 } },
            BoxAxes = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ },
            Radius = half.Length(),
            UnitInertia = Matrix3.Diagonal(new Vector3(yy + zz, xx + zz, xx + yy) / 3.0f),
        };
    }

    public static ConvexShape FromHull(PathHull hull)
    {
        // The hull is capped at 32 points because Facets grows with the fourth power of the count.
        var points = Reduce(hull.Points, MaxVertices);
        var normals = Facets(points);
        // Each offset is the largest support among the kept points, so every vertex satisfies n.x
        // <= d.
        var offsets = normals.Select(n => points.Max(p => Vector3.Dot(n, p))).ToArray();
        var shape = new ConvexShape { Vertices = points, FaceNormals = normals, FaceOffsets = offsets, Radius = hull.Radius, Faces = Loops(points, normals, offsets, hull.Radius) };
        shape.UnitInertia = SolidInertia(shape);
        return shape;
    }

    // Inertia of the enclosed solid about its centre of mass: the cone sum over outward face
    // triangles, translated to the centroid by the parallel axis theorem. Degenerate shapes
    // fall back to a sphere of the bounding radius, which keeps the solver well posed rather
    // than dividing by a near-zero determinant.
    private static Matrix3 SolidInertia(ConvexShape shape)
    {
        float volume = 0.0f;
        var sum = Matrix3.Zero;
        var moment = Vector3.Zero;
        for (int f = 0; f < shape.Faces.Length; f++)
        {
            var face = shape.Faces[f];
            if (face.Length < 3) continue;
            var centroid = Vector3.Zero;
            foreach (int i in face) centroid += shape.Vertices[i];
            centroid /= face.Length;
            for (int w = 0; w < face.Length; w++)
            {
                var apex = centroid;
                var p = shape.Vertices[face[w]];
                var q = shape.Vertices[face[(w + 1) % face.Length]];
                // Swap the pair so the triangle winds counter-clockwise about the outward normal.
                // That keeps each tetrahedron's signed volume consistent, and the sum becomes the
                // enclosed volume.
                if (Vector3.Dot(Vector3.Cross(p - apex, q - apex), shape.FaceNormals[f]) < 0.0f) (p, q) = (q, p);
                float det = Vector3.Dot(apex, Vector3.Cross(p, q));
                volume += det / 6.0f;
                moment += (apex + p + q) * (det / 24.0f);
                // Covariance of a tetrahedron with one vertex at the origin: det/120 times the sum
                // of its vertices' outer products plus the outer product of their sum.
                sum += (Matrix3.Outer(apex) + Matrix3.Outer(p) + Matrix3.Outer(q) + Matrix3.Outer(apex + p + q)).Scaled(det / 120.0f);
            }
        }
        // Solid sphere per unit mass, 0.4·r². For r = 1 this gives 0.4 on each axis.
        if (volume <= 1e-9f) return Matrix3.Diagonal(new Vector3(shape.Radius * shape.Radius * 0.4f));
        // Move the covariance to the centroid: C - V·c·cᵀ.
        sum += Matrix3.Outer(moment / volume).Scaled(-volume);
        float trace = sum.Trace;
        // Inertia about the centroid is trace(C)·E - C. Dividing by the volume makes it per
        // unit mass.
        var inertia = new Matrix3(trace - sum.XX, -sum.XY, -sum.XZ, trace - sum.YY, -sum.YZ, trace - sum.ZZ);
        return inertia.Scaled(1.0f / volume);
    }

    // Group the reduced hull vertices by every plane they lie on, within a tolerance scaled by
    // the hull radius, and order each group by angle around its centre to form a face loop.
    // Planes touched by fewer than three vertices get an empty loop.
    private static int[][] Loops(Vector3[] points, Vector3[] normals, float[] offsets, float radius)
    {
        // The tolerance grows with size. Radius 0.5 gives 0.005, and below radius 0.1 it floors at
        // 0.001.
        float epsilon = MathF.Max(0.001f, 0.01f * radius);
        var loops = new int[normals.Length][];
        for (int f = 0; f < normals.Length; f++)
        {
            var n = normals[f];
            var on = new List<int>();
            // A one-sided test is enough, since no point lies beyond its own plane's offset.
            for (int i = 0; i < points.Length; i++) if (Vector3.Dot(n, points[i]) >= offsets[f] - epsilon) on.Add(i);
            if (on.Count < 3) { loops[f] = Array.Empty<int>(); continue; }
            var centre = Vector3.Zero;
            foreach (int i in on) centre += points[i];
            centre /= on.Count;
            // With v = n × u, sorting by atan2(v, u) gives loops wound counter-clockwise seen from
            // +n.
            var u = Vector3.Normalize(Perpendicular(n));
            var v = Vector3.Cross(n, u);
            loops[f] = on.OrderBy(i => MathF.Atan2(Vector3.Dot(points[i] - centre, v), Vector3.Dot(points[i] - centre, u))).ToArray();
        }
        return loops;
    }

    /// <summary>
    /// The chosen axis is never parallel to a unit n, so the result is nonzero. It is not
    /// normalized.
    /// </summary>
    public static Vector3 Perpendicular(Vector3 n) => MathF.Abs(n.X) < 0.57f ? Vector3.Cross(n, Vector3.UnitX) : Vector3.Cross(n, Vector3.UnitY);

    private static Vector3[] Reduce(Vector3[] points, int limit)
    {
        // A small hull is returned as the same array.
        if (points.Length <= limit) return points;
        var kept = new List<Vector3>(limit);
        var centroid = Vector3.Zero;
        foreach (var p in points) centroid += p;
        centroid /= points.Length;
        // Farthest-point sampling starts from the point farthest from the centroid. Each later
        // pick is the point farthest from everything kept so far. Kept points have distance 0.
        Vector3 first = points[0];
        foreach (var p in points) if ((p - centroid).LengthSquared() > (first - centroid).LengthSquared()) first = p;
        kept.Add(first);
        var distance = points.Select(p => (p - first).LengthSquared()).ToArray();
        while (kept.Count < limit)
        {
            int far = 0;
            for (int i = 1; i < points.Length; i++) if (distance[i] > distance[far]) far = i;
            kept.Add(points[far]);
            for (int i = 0; i < points.Length; i++) distance[i] = MathF.Min(distance[i], (points[i] - points[far]).LengthSquared());
        }
        return kept.ToArray();
    }

    // Outward supporting facets of a convex point cloud: every vertex trio whose plane has all
    // points on one side. O(n^4) in the limited count, and run once per hull at load. Returned
    // normals are distinct but the set may be dense for curved walls - harmless, since every
    // plane is a valid half space either way and SAT only needs them to bound the body.
    private static Vector3[] Facets(Vector3[] points)
    {
        var found = new List<Vector3>();
        for (int i = 0; i < points.Length; i++)
            for (int j = i + 1; j < points.Length; j++)
                for (int k = j + 1; k < points.Length; k++)
                {
                    var cross = Vector3.Cross(points[j] - points[i], points[k] - points[i]);
                    float length = cross.Length();
                    // Collinear trios define no plane.
                    if (length < 1e-6f) continue;
                    var n = cross / length;
                    float d = Vector3.Dot(n, points[i]);
                    bool positive = false, negative = false;
                    for (int m = 0; m < points.Length && !(positive && negative); m++)
                    {
                        float side = Vector3.Dot(n, points[m]) - d;
                        // Points within 1e-4 of the plane count as on it, so coplanar clusters
                        // still qualify.
                        if (side > 1e-4f) positive = true;
                        else if (side < -1e-4f) negative = true;
                    }
                    if (positive && negative) continue;
                    // Flip so the normal points away from every point.
                    if (positive) n = -n;
                    bool duplicate = false;
                    // Normals within a cosine of 0.995 merge, and the first one found wins.
                    foreach (var existing in found) if (Vector3.Dot(existing, n) > 0.995f) { duplicate = true; break; }
                    if (!duplicate) found.Add(n);
                }
        return found.ToArray();
    }

    public bool Inside(Vector3 point, Vector3 centre, Quaternion rotation, float tolerance)
    {
        // Into the local frame via the inverse rotation. The tolerance moves every plane outward.
        var local = Vector3.Transform(point - centre, Quaternion.Conjugate(rotation));
        for (int i = 0; i < FaceNormals.Length; i++) if (Vector3.Dot(FaceNormals[i], local) > FaceOffsets[i] + tolerance) return false;
        return true;
    }
}
