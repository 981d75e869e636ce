using UnityEngine;

namespace RumbleFlightTrainer;

/// <summary>Position, rotation, actual COM, current velocity, and wrapped spin.</summary>
internal readonly record struct PredictionState(
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Com,
    Vector3 Velocity,
    Vector3 Spin);
