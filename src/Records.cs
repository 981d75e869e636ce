/*
 * Declares immutable records for trace data: a contact observation that passes its stamp to the
 * trace record base, and small value records built from Vec3.
 */
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RumbleFlightTrainer;

/// <summary>
/// Its last six parameters are optional and default to null or false, so callers may leave them
/// out.
/// </summary>
internal sealed record ContactObservation(
    TraceStamp Stamp,
    long? PhysicsTick,
    string Phase,
    ContactKey Pair,
    string PlayerHitbox,
    int PlayerBodyId,
    int? OtherBodyId,
    string OtherKind,
    int? OtherLayer,
    StructureKey? Structure,
    string StructureName,
    ContactGeometry[] Points,
    int ReportedPointCount,
    Vec3? PairImpulseRaw,
    bool? PlayerIsSecondInNativePair,
    long? GeometryTick,
    StructureMotion StructureAtFixedSample,
    string Reason = null,
    double? ObservedFixedGameTimeSeconds = null,
    ContactFrames Frames = null,
    ImpactMotion Impact = null,
    Vec3? RelativeLinearVelocity = null,
    bool StructureSideProbe = false) : TraceRecord(Stamp);

/// <summary>
/// Equality compares the origin and all three axes by value.
/// </summary>
internal readonly record struct AffineFrame(Vec3 Origin, Vec3 XAxis, Vec3 YAxis, Vec3 ZAxis);

internal readonly record struct MeshLocalBounds(Vec3 Center, Vec3 Size);

/// <summary>
/// Equality is by value and ordered, so the same edge with swapped endpoints compares unequal.
/// </summary>
internal readonly record struct MeshEdge(Vec3 Start, Vec3 End);
