namespace RumbleFlightTrainer;

using System.Numerics;

// One structure's collider box: center, corners, half size, frame and the
// transform from world space into box space.
internal sealed record HudBoxPreview(
    long? GeometryTick,
    Vector3 Center,
    Vector3[] Corners,
    Vector3 HalfSize,
    HudColliderFrame Frame,
    Matrix4x4 WorldToBox)
{
    /// <summary>
    /// A contact counts when it lies within 2 cm plus its absolute separation of the surface. For
    /// example, a separation of -0.01 allows 0.03 m.
    /// </summary>
    public bool Contains(ContactGeometry point) =>
        SurfaceDistance(point.PointWorld.Vector()) <=
            FlightBoxPreview.FaceToleranceMetres + MathF.Abs(point.Separation);

    // Metres from a world point to the box's surface. Inside the box, the
    // distance to the nearest face.
    public float SurfaceDistance(Vector3 worldPoint)
    {
        var relative = worldPoint - Center;
        var local = Vector3.Transform(relative, WorldToBox);
        var projected = Vector3.Clamp(local, -HalfSize, HalfSize);
        // Clamping moved some coordinate, so the point is outside the box, and the distance is
        // measured in world space to the clamped point.
        if (projected != local)
            return Vector3.Distance(relative, Frame.Point(projected));

        // The point is inside the box.
        var clearance = HalfSize - Vector3.Abs(local);
        // Clearance is in box units, and each axis length converts it to metres. For example, a
        // half size of 0.5 with x at 0.3 on an axis of length 2 gives 0.4.
        return MathF.Min(
            clearance.X * Frame.X.Length(),
            MathF.Min(
                clearance.Y * Frame.Y.Length(),
                clearance.Z * Frame.Z.Length()));
    }

    // The nearest point on the box's surface.
    public Vector3 NearestSurfacePoint(Vector3 worldPoint)
    {
        var local = Vector3.Transform(worldPoint - Center, WorldToBox);
        var projected = Vector3.Clamp(local, -HalfSize, HalfSize);

        // A point inside the box is moved onto the face it is closest to.
        if (projected == local)
        {
            var clearance =
                (HalfSize - Vector3.Abs(local)) *
                new Vector3(Frame.X.Length(), Frame.Y.Length(), Frame.Z.Length());
            // On ties X wins, then Y. With a zero coordinate, CopySign picks the positive face
            // unless the zero is negative.
            if (clearance.X <= clearance.Y && clearance.X <= clearance.Z)
                projected.X = MathF.CopySign(HalfSize.X, local.X);
            else if (clearance.Y <= clearance.Z)
                projected.Y = MathF.CopySign(HalfSize.Y, local.Y);
            else
                projected.Z = MathF.CopySign(HalfSize.Z, local.Z);
        }

        return Center + Frame.Point(projected);
    }
}
