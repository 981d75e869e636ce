using System.Numerics;

namespace RumbleFlightTrainer;


// Everything one frame's force application needs from a live flick.
readonly record struct ModifierDrive(
    ModifierKind Kind,
    Vector3 Head,
    Vector3 Hand,
    float ForceScale,
    Vector3 HeadVelocity = default,
    Vector3 HandVelocity = default,
    float GroundScale = 0.6f,
    Quaternion? TargetRotation = null,
    float Reach = 0f,
    float ReachOffset = 0f,
    float HeadOffset = 0f,
    float Kp = 0f,
    float Ki = 0f,
    float Kd = 0f,
    float BreakSpeed = 0f,
    float GroundedBreakSpeed = 0f,
    FlickState? Controller = null);
