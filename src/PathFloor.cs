using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>A floor at height <see cref="Height"/> with its material.</summary>
internal readonly record struct PathFloor(float Height, PathMaterial Material);
