/*
 * Immutable value pairing a center and velocity with grounded and input flags.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// HasInput is true unless a caller passes false.
/// </summary>
internal readonly record struct PathPlayer(
    Vector3 Center,
    Vector3 Velocity,
    bool Grounded,
    bool HasInput = true);
