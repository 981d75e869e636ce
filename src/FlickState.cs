using System.Numerics;


namespace RumbleFlightTrainer;


// One frame of a live flick.
readonly record struct FlickState(
    Vector3 Kp, Vector3 Ki, Vector3 Kd,
    Vector3 Integral, bool HasIntegral,
    Vector3 AngularKp, Vector3 AngularKi, Vector3 AngularKd,
    Vector3 AngularIntegral,
    bool HasAngular,
    float TorqueMultiplier,
    Vector3 HandLine,
    Vector3 HandLineRate,
    float Yaw,
    float YawRate,
    bool HasHandLine,
    Vector3 OriginOffset = default,
    Vector3 ContactAcceleration = default,
    Vector3 ContactAngularAcceleration = default,
    bool HasContactAcceleration = false);
