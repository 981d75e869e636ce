using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>A flat floor at a fixed height; nothing blocks a path.</summary>
internal sealed class FlatPathWorld : IPathWorld
{
    private readonly PathFloor floor;

    public FlatPathWorld(float height, PathMaterial material)
        => floor = new PathFloor(height, material);

    public float BounceThreshold => 2.0F;

    /// <summary>
    /// An origin below the floor gets null, not the floor above it.
    /// </summary>
    public PathFloor? FloorBelow(Vector3 origin) => origin.Y >= floor.Height ? floor : null;

    /// <summary>
    /// Nothing is ever reported as blocked, whatever the shape.
    /// </summary>
    public bool Blocked(Vector3 center, Quaternion rotation, Vector3 halfExtents, PathShape shape)
        => false;
}
