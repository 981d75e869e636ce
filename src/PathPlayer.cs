/*
 * Player center, velocity and grounded state, with input assumed present by default.
 */
using System.Numerics;

namespace RumbleFlightTrainer
{
    internal readonly record struct PathPlayer(
        Vector3 Center,
        Vector3 Velocity,
        bool Grounded,
        bool HasInput = true);
}
