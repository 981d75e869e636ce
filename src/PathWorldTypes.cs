/*
 * Types for path checks: flags for floor and player contact, shapes, modes for combining values,
 * and an interface giving a bounce threshold, the floor below a point and whether a posed shape is
 * blocked.
 */
namespace RumbleFlightTrainer;

[Flags]
internal enum PathFlags : byte { None = 0, OnFloor = 1, TouchingPlayer = 2 }

internal enum PathShape { Box, Sphere, Capsule }

internal enum PathCombine { Average, Minimum, Multiply, Maximum }

internal interface IPathWorld
{
	float BounceThreshold { get; }
	PathFloor? FloorBelow(System.Numerics.Vector3 origin);
	bool Blocked(System.Numerics.Vector3 center, System.Numerics.Quaternion rotation, System.Numerics.Vector3 halfExtents, PathShape shape);
}
