/*
 * Holds an immutable snapshot of a body's motion and contact state, plus a symmetric 3x3 matrix
 * type for inertia tensors. The matrix stores only its six upper-triangle entries and supports
 * vector products, scaling, addition, outer products, inversion and change of frame by a
 * quaternion.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using static RumbleFlightTrainer.FlightUtil;
using static System.MathF;

namespace RumbleFlightTrainer;

internal readonly record struct PathStructure2(
    Vector3 Center,
    Vector3 Velocity,
    float Mass,
    float ContactExtent,
    ModifierDrive? Hold,
    ModifierDrive? Flick,
    Quaternion Rotation = default,
    Vector3 AngularVelocity = default,
    float Inertia = 1,
    bool Sphere = false,
    Vector3 HalfExtents = default,
    bool Grounded = false,
    bool InContact = false,
    PathMaterial? Material = null,
    PathHull? Hull = null,
    ModifierDrive? Hold2 = null,
    Vector3 ObservedAcceleration = default,
    Vector3 ObservedAngularAcceleration = default,
    bool HasObserved = false)
{
    /// <summary>
    /// An all-zero quaternion counts as unset and becomes identity, so records built without a
    /// rotation still orient correctly.
    /// </summary>
    public Quaternion OrientedRotation => Rotation == default ? Quaternion.Identity : Rotation;
}

/// <summary>
/// XY, XZ and YZ each stand for both mirrored positions, so every operation must produce a
/// symmetric result.
/// </summary>
internal readonly record struct Matrix3(float XX, float XY, float XZ, float YY, float YZ, float ZZ)
{
    public static readonly Matrix3 Zero = new(0, 0, 0, 0, 0, 0);

    public static Matrix3 Diagonal(Vector3 d)
        => new(d.X, 0, 0, d.Y, 0, d.Z);

    public Vector3 Times(Vector3 v)
        => new(XX * v.X + XY * v.Y + XZ * v.Z,
            XY * v.X + YY * v.Y + YZ * v.Z,
            XZ * v.X + YZ * v.Y + ZZ * v.Z);

    public float Trace => XX + YY + ZZ;

    public Matrix3 Scaled(float s)
        => new(XX * s, XY * s, XZ * s, YY * s, YZ * s, ZZ * s);

    public static Matrix3 operator +(Matrix3 a, Matrix3 b)
        => new(a.XX + b.XX, a.XY + b.XY, a.XZ + b.XZ, a.YY + b.YY, a.YZ + b.YZ, a.ZZ + b.ZZ);

    public static Matrix3 Outer(Vector3 v)
        => new(v.X * v.X, v.X * v.Y, v.X * v.Z, v.Y * v.Y, v.Y * v.Z, v.Z * v.Z);

    public Matrix3 Inverse()
    {
        // a, b and c are the cofactors of the first row, and the determinant expands along that
        // row.
        float a = YY * ZZ - YZ * YZ, b = XZ * YZ - XY * ZZ, c = XY * YZ - XZ * YY;
        float det = XX * a + XY * b + XZ * c;
        // A near-singular matrix yields Zero instead of throwing, so Times on the result gives a
        // zero vector.
        if (Abs(det) < 1e-12f) return Zero;
        float i = 1f / det;
        // symmetric inverse
        return new Matrix3(a * i, b * i, c * i,
            (XX * ZZ - XZ * XZ) * i, (XY * XZ - XX * YZ) * i, (XX * YY - XY * XY) * i);
    }

    // Similarity transform Q·M·Qᵀ for the inertia tensor (local → world).
    public Matrix3 Rotated(Quaternion rotation)
    {
        var rm = Matrix4x4.CreateFromQuaternion(rotation);
        var cx = new Vector3(rm.M11, rm.M12, rm.M13);
        var cy = new Vector3(rm.M21, rm.M22, rm.M23);
        var cz = new Vector3(rm.M31, rm.M32, rm.M33);
        // Column j of Rᵀ·M·R comes from applying M to column j of rm and mapping the result back
        // through rm's rows.
        var m = Times(new Vector3(cx.X, cy.X, cz.X));
        var c0 = Back(m, cx, cy, cz);
        m = Times(new Vector3(cx.Y, cy.Y, cz.Y)); var c1 = Back(m, cx, cy, cz);
        m = Times(new Vector3(cx.Z, cy.Z, cz.Z)); var c2 = Back(m, cx, cy, cz);
        // The product is symmetric, so the upper triangle is enough.
        return new Matrix3(c0.X, c0.Y, c0.Z, c1.Y, c1.Z, c2.Z);
    }

    /// <summary>
    /// The weighted sum of the rows applies the transpose of rm to v.
    /// </summary>
    private static Vector3 Back(Vector3 v, Vector3 cx, Vector3 cy, Vector3 cz)
        => v.X * cx + v.Y * cy + v.Z * cz;
}
