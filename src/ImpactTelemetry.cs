using RumbleFlightTrainer.Domain;
using UnityEngine;

namespace RumbleFlightTrainer;

/// <summary>Identity of a contact pair between a player collider and another collider.</summary>
internal readonly record struct ContactKey(int PlayerColliderId, int OtherColliderId);

/// <summary>
/// World-space contact geometry with optional structure-local point and normal.
/// </summary>
internal sealed record ContactGeometry(
    Vec3 PointWorld,
    Vec3 NormalTowardPlayer,
    float Separation,
    Vec3? PointInStructure,
    Vec3? NormalInStructure);
