/*
 * Turns the flyer's position and rotation errors into per-step corrections, using vector,
 * quaternion and Euler-angle math with no shared state. Rotation error is expressed as signed
 * pitch, yaw and roll in degrees, and torque is converted to angular acceleration through a
 * rotated inertia frame. The flight target is advanced by the turn between successive hand-line
 * directions, and directions convert to and from rotation vectors so a pointing direction and its
 * turning rate can be stepped over time.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Rumble's hand-flight PID equations without the Rumble types.</summary>
internal static class FlickControl
{
    private const float Degrees = 180F / MathF.PI;
    private const float Radians = MathF.PI / 180F;

    public static Vector3 PositionAcceleration(
        Vector3 error,
        Vector3 velocity,
        Vector3 integral,
        Vector3 kp,
        Vector3 ki,
        Vector3 kd,
        float scale,
        float dt)
    {
        var pid = kp * error + ki * integral;
        // The kd term scales the gap between (error minus velocity) and the proportional-integral
        // sum by kd*dt, all component-wise, before the whole force is scaled by scale*dt.
        var force = pid + kd * dt * (error - velocity - pid);
        return scale * dt * force;
    }

    public static Vector3 TorqueLocal(
        Vector3 errorDegrees,
        Vector3 integral,
        Vector3 spinLocal,
        Vector3 kp,
        Vector3 ki,
        Vector3 kd,
        float mass,
        float multiplier,
        float dt)
    {
        // Proportional and integral terms push toward the target while kd opposes the current
        // local spin; the sum is scaled per step by dt*mass*multiplier.
        return (kp * errorDegrees + ki * integral - kd * spinLocal)
            * (dt * mass * multiplier);
    }

    public static Vector3 AngularAcceleration(
        Vector3 torqueLocal,
        Quaternion rotation,
        Quaternion inertiaRotation,
        Vector3 inertia)
    {
        // Any non-positive principal inertia yields zero, which also keeps the per-axis division
        // below from dividing by zero.
        if (inertia.X <= 0F || inertia.Y <= 0F || inertia.Z <= 0F)
            return Vector3.Zero;
        inertiaRotation = Quaternion.Normalize(inertiaRotation);
        // Torque is rotated into the inertia frame, divided per axis there, rotated back out, and
        // finally turned by the normalized body rotation.
        var localTorque = Vector3.Transform(torqueLocal, Quaternion.Conjugate(inertiaRotation));
        var localAcceleration = localTorque / inertia;
        return Vector3.Transform(
            Vector3.Transform(localAcceleration, inertiaRotation),
            Quaternion.Normalize(rotation));
    }

    /// <summary>Decompose like Rumble's GetSignedEuler: pitch, yaw, roll in degrees.</summary>
    public static Vector3 SignedEuler(Quaternion q)
    {
        q = Quaternion.Normalize(q);
        // Clamping keeps rounding from pushing the Asin argument past ±1, which would give NaN.
        float pitch = MathF.Asin(Math.Clamp(2F * (q.W * q.X - q.Y * q.Z), -1F, 1F));
        float yaw = MathF.Atan2(2F * (q.X * q.Z + q.W * q.Y),
            1F - 2F * (q.X * q.X + q.Y * q.Y));
        float roll = MathF.Atan2(2F * (q.X * q.Y + q.W * q.Z),
            1F - 2F * (q.X * q.X + q.Z * q.Z));
        return new Vector3(pitch, yaw, roll) * Degrees;
    }

    /// <summary>
    /// The conjugate of body times target is the remaining turn seen from the body's frame; with an
    /// identity body it is just the target's own angles.
    /// </summary>
    public static Vector3 ErrorDegrees(Quaternion body, Quaternion target)
        => SignedEuler(Quaternion.Conjugate(Quaternion.Normalize(body))
            * Quaternion.Normalize(target));

    public static Quaternion Yaw(float degrees)
        => Quaternion.CreateFromAxisAngle(Vector3.UnitY, degrees * Radians);

    /// <summary>Game's HandFlightBehavior.GetLocalDirection.</summary>
    public static Vector3 LocalDirection(Vector3 handLine, float yawDegrees)
        => Vector3.Transform(handLine, Yaw(-yawDegrees));

    /// <summary>Game's HandFlightBehavior.UpdateTarget: the target is
    /// advanced by the rotation between successive hand-line directions.</summary>
    public static Quaternion Advance(
        Quaternion target,
        Vector3 previous,
        float previousYaw,
        Vector3 current,
        float yaw)
    {
        float dot = Vector3.Dot(previous, current);
        if (dot < -0.9999F)
            return target;                             // exact opposite: no axis
        // For unit inputs, (cross, 1+dot) normalized is the shortest rotation between them:
        // previous X, current Y gives (0,0,1,1), a 90° turn about Z.
        var delta = Quaternion.Normalize(new Quaternion(
            Vector3.Cross(previous, current), 1F + dot));
        var e = SignedEuler(delta) * Radians;
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitX, e.X)
            * Quaternion.CreateFromAxisAngle(Vector3.UnitY, e.Y)
            * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, e.Z);
        var handYaw = Yaw(yaw);
        // The rebuilt turn is conjugated by the hand yaw so it acts in the yawed hand frame, then
        // the yaw change between steps is applied on top.
        return Quaternion.Normalize(
            Yaw(DeltaAngle(previousYaw, yaw)) * handYaw * turn
            * Quaternion.Conjugate(handYaw) * target);
    }

    /// <summary>Signed shortest difference between two angles, in (-180, 180],
    /// like Mathf.DeltaAngle.</summary>
    public static float DeltaAngle(float from, float to)
    {
        float d = (to - from) % 360F;
        // C# % keeps the dividend's sign, so from 350 to 10 gives -340, raised to 20; from 10 to
        // 350 gives 340, lowered to -20.
        if (d < 0F) d += 360F;
        if (d > 180F) d -= 360F;
        return d;
    }

    /// <summary>Turn a direction by a rotation vector (axis times angle in
    /// radians).</summary>
    public static Vector3 Turn(Vector3 direction, Vector3 rotation)
    {
        float angle = rotation.Length();
        // A near-zero rotation returns the direction as given, without normalizing it.
        return angle < 1e-7F
            ? direction
            : Vector3.Normalize(Vector3.Transform(
                direction, Quaternion.CreateFromAxisAngle(rotation / angle, angle)));
    }

    /// <summary>Angular rate, in radians per second, of the rotation of
    /// <paramref name="from"/> into <paramref name="to"/> over
    /// <paramref name="seconds"/>; zero for parallel directions or no time.</summary>
    public static Vector3 LineRate(Vector3 from, Vector3 to, float seconds)
    {
        var axis = Vector3.Cross(from, to);
        float magnitude = axis.Length();
        // Antiparallel directions also give a near-zero cross product, so they return zero as
        // well.
        if (magnitude < 1e-7F || seconds <= 0F)
            return Vector3.Zero;
        // Atan2 of the cross length and the dot gives the angle in [0, π]; X to Y over 0.5 s
        // yields π/2 ÷ 0.5 = π rad/s about Z.
        float angle = MathF.Atan2(magnitude, Vector3.Dot(from, to));
        return (axis / magnitude) * (angle / seconds);
    }
}
