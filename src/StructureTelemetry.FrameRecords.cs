using RumbleFlightTrainer.Domain;
using UnityEngine;

namespace RumbleFlightTrainer;

/// <summary>
/// Stable identity for one live structure. InstanceId alone can be reused after a pool return, so a
/// pool generation distinguishes each time a slot is rented again.
/// </summary>
internal readonly record struct StructureKey(int InstanceId, int PoolGeneration);

/// <summary>Directional kinematic state of one structure at a physics-step read fence.</summary>
internal sealed record StructureMotion(
    StructureKey Key,
    string Name,
    int RigidbodyId,
    Pose WorldPose,
    Vec3 WorldCenterOfMass,
    Vec3 LinearVelocityWorld,
    Vec3 AngularVelocityWorld,
    bool Frozen);

/// <summary>Independent structure telemetry attached to a physics sample.</summary>
internal sealed record StructureFrame(
    StructureMotion[]? Structures,
    bool NearbySearchAvailable,
    bool NearbySearchSaturated,
    bool SnapshotLimitReached,
    bool ContactObserverAvailable,
    bool? ImpactBodyLimitReached = null);
