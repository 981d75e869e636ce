#nullable disable

namespace RumbleFlightTrainer
{
    /// <summary>
    /// Static version facts for a capture.
    /// </summary>
    internal sealed record CaptureMetadata(
        string GameVersion,
        short LocalActorNumber,
        bool StructureCollisionProbeInstalled = true,
        bool EnvironmentCollisionProbeInstalled = true);

    /// <summary>
    /// Shared ordering key for trace records.
    /// </summary>
    internal readonly record struct TraceStamp(
        long Sequence,
        double TimeSeconds,
        int Segment,
        int RenderFrame);

    /// <summary>
    /// A 3D position or Euler-angle vector.
    /// </summary>
    internal readonly record struct Vec3(float X, float Y, float Z)
    {
        public static implicit operator Vec3(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);
        public static implicit operator System.Numerics.Vector3(Vec3 value) => new(value.X, value.Y, value.Z);
    }

    /// <summary>
    /// A rotation quaternion.
    /// </summary>
    internal readonly record struct Quat(float X, float Y, float Z, float W);

    /// <summary>
    /// A rigid-body pose.
    /// </summary>
    internal readonly record struct Pose(Vec3 Position, Quat Rotation);

    /// <summary>
    /// Observed physics state for a fixed update.
    /// </summary>
    internal sealed record PhysicsState(
        double FixedGameTimeSeconds,
        float FixedDeltaSeconds,
        Pose BodyWorldPose,
        Vec3 WorldCenterOfMass,
        Vec3 LinearVelocityWorld,
        Vec3 AngularVelocityWorld,
        bool Grounded,
        Vec3? GravityImpulseWorld = null,
        bool UseCapsuleSupportCorrection = false);

    /// <summary>
    /// One record in the telemetry stream.
    /// </summary>
    internal abstract record TraceRecord(TraceStamp Stamp);
}
