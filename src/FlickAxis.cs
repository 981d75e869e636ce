/*
 * Pairs a direction with a tick vector, using Unity's Vector3 type.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal readonly record struct FlickAxis(Vector3 Direction, Vector3 Tick);
}
