/*
 * Builds a contact manifold for two placed bodies, with the normal pointing from A to B. Sphere
 * pairs are solved analytically; everything else is moved into world space, with per-thread
 * scratch WorldShapes used when the caller supplies none, and passed to a separating-axis test.
 * The caller's axis persists between calls: it is tested first, cleared when it stops separating,
 * and set again to whichever axis separates by more than the margin. Overlapping pairs get a
 * single edge point, a clipped face patch reduced to four points, or a single fallback point.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

// Pairwise contact generation: SAT over face normals of both shapes plus edge cross products of
// box axes, then reference-face clipping of one incident loop against the other - the classic
// single reference face approximation. Spheres never enter polyhedron arithmetic. The last
// separating direction is passed in by the caller and tested first: a genuine separator
// usually separates again, so the steady state is one support evaluation per shape.
internal static class PairContact
{
    /// <summary>
    /// An edge axis wins only when it beats the best face by more than this, so near ties give face
    /// contacts.
    /// </summary>
    private const float EdgeBias = 0.005f;
    /// <summary>
    /// Used both as the tie tolerance when choosing the reference shape and as the minimum cross
    /// product length for an edge axis.
    /// </summary>
    private const float FaceBias = 0.001f;
    /// <summary>
    /// Each thread has its own null-initialised copy of these fields, so they are created lazily
    /// and reused to avoid allocating on every call.
    /// </summary>
    [ThreadStatic] private static Vector3[] clipIn;
    [ThreadStatic] private static Vector3[] clipOut;
    [ThreadStatic] private static Vector3[] candidates;
    [ThreadStatic] private static WorldShape scratchA;
    [ThreadStatic] private static WorldShape scratchB;
    [ThreadStatic] private static float[] separationsBuffer;

    /// <summary>
    /// Returns true with result filled when the bodies are within margin; a positive margin admits
    /// speculative contacts with positive separation. Supplied worldA or worldB must already be
    /// placed at ca/qa or cb/qb.
    /// </summary>
    public static bool Test(PathStructure2 a, Vector3 ca, Quaternion qa, ConvexShape shapeA, PathStructure2 b, Vector3 cb, Quaternion qb, ConvexShape shapeB, float margin, Manifold result, ref Vector3 axis, WorldShape worldA = null, WorldShape worldB = null)
    {
        result.Clear();
        // A body counts as a sphere only when it has no hull; its radius is HalfExtents.X.
        bool sphereA = a.Sphere && a.Hull == null;
        bool sphereB = b.Sphere && b.Hull == null;
        if (sphereA && sphereB) return SphereSphere(ca, a.HalfExtents.X, cb, b.HalfExtents.X, margin, result);
        // The other body is treated as a box of its HalfExtents here, whatever its ConvexShape is.
        // The flip flag, set when the sphere is B, keeps the normal pointing from A to B.
        if (sphereA) return SphereBox(ca, a.HalfExtents.X, cb, qb, b.HalfExtents, false, margin, result);
        if (sphereB) return SphereBox(cb, b.HalfExtents.X, ca, qa, a.HalfExtents, true, margin, result);
        if (worldA == null)
        {
            // The scratch instance is shared by every call on this thread, so its contents are
            // overwritten by the next call.
            worldA = scratchA ??= new WorldShape();
            worldA.Set(shapeA, ca, qa);
        }
        if (worldB == null)
        {
            worldB = scratchB ??= new WorldShape();
            worldB.Set(shapeB, cb, qb);
        }
        return Convex(ca, qa, shapeA, cb, qb, shapeB, margin, result, ref axis, worldA, worldB);
    }

    /// <summary>
    /// Grows to at least 64 entries; existing contents are not kept when it reallocates.
    /// </summary>
    private static Vector3[] Buffer(ref Vector3[] buffer, int size) { if (buffer == null || buffer.Length < size) buffer = new Vector3[Math.Max(size, 64)]; return buffer; }

    private static bool Convex(Vector3 ca, Quaternion qa, ConvexShape a, Vector3 cb, Quaternion qb, ConvexShape b, float margin, Manifold result, ref Vector3 cached, WorldShape wa, WorldShape wb)
    {
        var pa = wa.Vertices;
        var pb = wb.Vertices;
        int na = a.Vertices.Length, nb = b.Vertices.Length;
        // If the cached axis still separates by more than the margin, the full test is skipped;
        // otherwise the cache is cleared and is set again only if a new separator is found below.
        if (cached != Vector3.Zero && Gap(cached, pa, na, pb, nb) > margin) return false;
        cached = Vector3.Zero;
        float best = float.MinValue;
        int bestFace = -1;
        for (int f = 0; f < a.FaceNormals.Length; f++)
        {
            var n = wa.Normals[f];
            float d = wa.Planes[f];
            float min = float.MaxValue;
            // The scan stops once this face can no longer beat best. For the first face best is
            // MinValue, so every vertex is checked.
            float exceed = best + d;
            for (int i = 0; i < nb && min >= exceed; i++) min = MathF.Min(min, Vector3.Dot(n, pb[i]));
            // Distance of B's deepest vertex beyond A's face plane; negative means penetration.
            float separation = min - d;
            if (separation > margin) { cached = n; return false; }
            if (separation > best) { best = separation; bestFace = f; }
        }
        float bestB = float.MinValue;
        int bestFaceB = -1;
        for (int f = 0; f < b.FaceNormals.Length; f++)
        {
            var n = wb.Normals[f];
            float d = wb.Planes[f];
            float min = float.MaxValue;
            // The scan stops once this face is below both B's best so far and A's best less 0.002.
            float exceed = MathF.Max(bestB, best - 0.002f) + d;
            for (int i = 0; i < na && min >= exceed; i++) min = MathF.Min(min, Vector3.Dot(n, pa[i]));
            float separation = min - d;
            // Negated so the cached axis points from A to B, matching Gap, which subtracts A's
            // maximum from B's minimum.
            if (separation > margin) { cached = -n; return false; }
            if (separation > bestB) { bestB = separation; bestFaceB = f; }
        }
        float bestEdge = float.MinValue;
        var edgeAxis = Vector3.UnitY;
        // FromHull never sets BoxAxes, so only box-box pairs test the nine edge cross products.
        if (a.BoxAxes != null && b.BoxAxes != null)
        {
            var centre = cb - ca;
            foreach (var ea in a.BoxAxes)
                foreach (var eb in b.BoxAxes)
                {
                    var axis = Vector3.Cross(Vector3.Transform(ea, qa), Vector3.Transform(eb, qb));
                    float length = axis.Length();
                    // Nearly parallel edges give a near-zero cross product, which is not a usable
                    // axis.
                    if (length < FaceBias) continue;
                    axis /= length;
                    // Pointing the axis from A's centre toward B's makes min minus max the gap
                    // along it.
                    if (Vector3.Dot(axis, centre) < 0.0f) axis = -axis;
                    float max = float.MinValue;
                    float min = float.MaxValue;
                    for (int i = 0; i < na; i++) max = MathF.Max(max, Vector3.Dot(axis, pa[i]));
                    for (int i = 0; i < nb; i++) min = MathF.Min(min, Vector3.Dot(axis, pb[i]));
                    float separation = min - max;
                    if (separation > margin) { cached = axis; return false; }
                    if (separation > bestEdge) { bestEdge = separation; edgeAxis = axis; }
                }
        }
        float bestFaceSeparation = MathF.Max(best, bestB);
        // Example: edge -0.02 against best face -0.03 gives -0.02 > -0.025, so an edge contact is
        // made: one point midway between A's farthest and B's nearest vertex along the axis.
        if (bestEdge > bestFaceSeparation + EdgeBias)
        {
            var va = pa[0];
            var vb = pb[0];
            for (int i = 1; i < na; i++) if (Vector3.Dot(edgeAxis, pa[i]) > Vector3.Dot(edgeAxis, va)) va = pa[i];
            for (int i = 1; i < nb; i++) if (Vector3.Dot(edgeAxis, pb[i]) < Vector3.Dot(edgeAxis, vb)) vb = pb[i];
            result.Normal = edgeAxis;
            result.Add(0.5f * (va + vb), bestEdge);
            return true;
        }
        // Reference face: the shape providing the larger face separation; ties go to A. Falls
        // back to the deepest vertex when a shape has no usable loop for that face.
        bool refA = best >= bestB - FaceBias || bestFaceB < 0 || b.Faces[bestFaceB].Length < 3;
        if (refA)
        {
            if (bestFace < 0 || a.Faces[bestFace].Length < 3) refA = false;
        }
        if (!refA)
        {
            // Fallback always works from A's best face, or from world up when A has none.
            if (bestFaceB < 0 || b.Faces[bestFaceB].Length < 3) return Fallback(pa, na, pb, nb, a, ca, qa, bestFace, best, result);
        }
        var ra = refA ? a : b;
        var inc = refA ? b : a;
        var pr = refA ? pa : pb;
        var pi = refA ? pb : pa;
        int faceIndex = refA ? bestFace : bestFaceB;
        var refNormalWorld = (refA ? wa : wb).Normals[faceIndex];
        float refOffsetWorld = (refA ? wa : wb).Planes[faceIndex];
        var incNormals = (refA ? wb : wa).Normals;
        int incident = -1;
        float alignment = float.MaxValue;
        // The incident face is the one whose world normal is most opposed to the reference normal
        // (smallest dot product).
        for (int i = 0; i < inc.FaceNormals.Length; i++)
        {
            if (inc.Faces[i].Length < 3) continue;
            float dot = Vector3.Dot(incNormals[i], refNormalWorld);
            if (dot < alignment) { alignment = dot; incident = i; }
        }
        // Flipped when B supplies the reference face, so the normal still points from A to B.
        var manifoldNormal = refA ? refNormalWorld : -refNormalWorld;
        if (incident < 0) return Fallback(pa, na, pb, nb, a, ca, qa, bestFace, best, result);
        var loop = inc.Faces[incident];
        var input = Buffer(ref clipIn, 64);
        var output = Buffer(ref clipOut, 64);
        int count = 0;
        foreach (int v in loop) input[count++] = pi[v];
        var refLoop = ra.Faces[faceIndex];
        var refCentre = Vector3.Zero;
        foreach (int v in refLoop) refCentre += pr[v];
        refCentre /= refLoop.Length;
        // Clips the incident polygon against each side plane of the reference face; each plane
        // normal is turned away from the face centre, so dc <= 0 means inside. The loop ends early
        // if the polygon vanishes.
        for (int i = 0; i < refLoop.Length && count > 0; i++)
        {
            var p0 = pr[refLoop[i]];
            var edge = Vector3.Cross(pr[refLoop[(i + 1) % refLoop.Length]] - p0, refNormalWorld);
            float edgeLength = edge.Length();
            if (edgeLength < 1e-6f) continue;
            edge /= edgeLength;
            if (Vector3.Dot(edge, refCentre - p0) > 0.0f) edge = -edge;
            int n = 0;
            for (int j = 0; j < count; j++)
            {
                var cur = input[j];
                var next = input[(j + 1) % count];
                float dc = Vector3.Dot(edge, cur - p0);
                float dn = Vector3.Dot(edge, next - p0);
                // The 63 cap keeps writes inside the 64-entry buffers, since each edge can add two
                // points for one input point.
                if (dc <= 0.0f && n < 63) output[n++] = cur;
                // Intersection where the segment crosses the plane: dc = 0.2 and dn = -0.6 give t
                // = 0.25 along cur to next.
                if (dc < 0.0f != dn < 0.0f && n < 63) output[n++] = cur + (next - cur) * (dc / (dc - dn));
            }
            // Swapped so the next side plane reads this pass's output.
            var swap = output;
            output = input;
            input = swap;
            count = n;
        }
        // Stored back because the swaps may have exchanged the arrays; this way both thread-static
        // fields still hold a buffer.
        clipIn = input;
        clipOut = output;
        // Keep clipped points whose separation from the reference plane is within the margin,
        // move each halfway toward that plane, and reduce to at most four points.
        var all = Buffer(ref candidates, 64);
        if (separationsBuffer == null) separationsBuffer = new float[64];
        int clipCount = 0;
        for (int i = 0; i < count; i++)
        {
            float pen = Vector3.Dot(refNormalWorld, input[i]) - refOffsetWorld;
            if (pen > margin) continue;
            // For pen = -0.04 the point moves 0.02 along the reference normal, to the middle of
            // the overlap.
            all[clipCount] = input[i] - refNormalWorld * (0.5f * pen);
            separationsBuffer[clipCount] = pen;
            clipCount++;
        }
        // Every clipped point lay beyond the margin, so a single fallback point is produced
        // instead.
        if (clipCount == 0) return Fallback(pa, na, pb, nb, a, ca, qa, bestFace, best, result);
        result.SetReduced(all.AsSpan(0, clipCount), separationsBuffer.AsSpan(0, clipCount), manifoldNormal);
        return true;
    }

    /// <summary>
    /// Positive when B lies entirely beyond A along an axis pointing from A to B.
    /// </summary>
    private static float Gap(Vector3 axis, Vector3[] va, int na, Vector3[] vb, int nb)
    {
        float max = float.MinValue;
        float min = float.MaxValue;
        for (int i = 0; i < na; i++) max = MathF.Max(max, Vector3.Dot(axis, va[i]));
        for (int i = 0; i < nb; i++) min = MathF.Min(min, Vector3.Dot(axis, vb[i]));
        return min - max;
    }

    // One point at the midpoint of the two extremes along A's best face normal, or along the
    // world up axis when A has no such face.
    private static bool Fallback(Vector3[] va, int na, Vector3[] vb, int nb, ConvexShape a, Vector3 ca, Quaternion qa, int faceA, float separation, Manifold result)
    {
        // Uses A's best face and separation even when B's face was chosen as reference.
        var normal = faceA >= 0 ? Vector3.Transform(a.FaceNormals[faceA], qa) : Vector3.UnitY;
        var deepA = va[0];
        var deepB = vb[0];
        for (int i = 1; i < na; i++) if (Vector3.Dot(normal, va[i]) > Vector3.Dot(normal, deepA)) deepA = va[i];
        for (int i = 1; i < nb; i++) if (Vector3.Dot(normal, vb[i]) < Vector3.Dot(normal, deepB)) deepB = vb[i];
        result.Normal = normal;
        result.Add(0.5f * (deepA + deepB), separation);
        return true;
    }

    /// <summary>
    /// Example: radii 1 and 1 with centres 1.8 apart give pen -0.2 and a point 0.9 from ca, in the
    /// middle of the overlap. Coincident centres fall back to world up.
    /// </summary>
    private static bool SphereSphere(Vector3 ca, float ra, Vector3 cb, float rb, float margin, Manifold result)
    {
        var delta = cb - ca;
        float length = delta.Length();
        float pen = length - ra - rb;
        if (pen > margin) return false;
        var n = length < 1e-6f ? Vector3.UnitY : delta / length;
        result.Normal = n;
        result.Add(ca + n * (ra + 0.5f * pen), pen);
        return true;
    }

    private static bool SphereBox(Vector3 sphere, float radius, Vector3 box, Quaternion q, Vector3 half, bool flip, float margin, Manifold result)
    {
        var inverse = Quaternion.Conjugate(q);
        var local = Vector3.Transform(sphere - box, inverse);
        var closest = Vector3.Clamp(local, -half, half);
        var delta = local - closest;
        float length = delta.Length();
        float pen;
        Vector3 localNormal;
        Vector3 localPoint;
        // Centre outside the box: the normal runs from the closest box point toward the sphere
        // centre, and the contact lies on the box surface.
        if (length > 1e-6f)
        {
            pen = length - radius;
            if (pen > margin) return false;
            localNormal = delta / length;
            localPoint = closest;
        }
        else
        {
            // Centre inside: the face with least penetration is chosen. With local (0.9, 0, 0) and
            // half extents 1, X wins at 0.1, sign is +1, and pen = -(0.1 + radius).
            var penetration = half - Vector3.Abs(local);
            int axis = penetration.X <= penetration.Y && penetration.X <= penetration.Z ? 0 : penetration.Y <= penetration.Z ? 1 : 2;
            localNormal = Vector3.Zero;
            float sign = (axis == 0 ? local.X : axis == 1 ? local.Y : local.Z) >= 0.0f ? 1.0f : -1.0f;
            if (axis == 0) localNormal.X = sign; else if (axis == 1) localNormal.Y = sign; else localNormal.Z = sign;
            pen = -((axis == 0 ? penetration.X : axis == 1 ? penetration.Y : penetration.Z) + radius);
            localPoint = local;
        }
        var worldNormal = Vector3.Transform(localNormal, q);
        var worldPoint = box + Vector3.Transform(localPoint, q);
        // Manifold normal points from A to B throughout this file.
        result.Normal = flip ? worldNormal : -worldNormal;
        result.Add(worldPoint, pen);
        return true;
    }
}
