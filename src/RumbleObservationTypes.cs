/*
 * Immutable records for structure impact gaps and gameplay events, each carrying a TraceStamp
 * through TraceRecord, plus the velocity readings attached to combat events.
 */
namespace RumbleFlightTrainer;

/// <summary>
/// Both structure keys may be null.
/// </summary>
internal sealed record StructureImpactGap(
    TraceStamp Stamp,
    string Source,
    StructureKey? Structure,
    StructureKey? OtherStructure) : TraceRecord(Stamp);

/// <summary>
/// Only the first five fields must be passed, and two of those may still be null; every later field
/// defaults to null.
/// </summary>
internal sealed record GameplayObservation(
    TraceStamp Stamp,
    long? LastPhysicsTick,
    string Event,
    string Source,
    short? Actor,
    StructureKey? Structure = null,
    string? StructureName = null,
    StructureKey? OtherStructure = null,
    string? Detail = null,
    long? CombatTimestamp = null,
    CombatMeasurement? Combat = null,
    BreakAnalysis? Break = null,
    long? CollisionSequence = null,
    IronBootsBreakEvidence? IronBoots = null,
    IronBootsApproach? JumpDiagram = null,
    HudPlayerBreakContact? PlayerContactEstimate = null,
    string? PlayerCombatEvent = null,
    PlayerHitScore? HitScore = null) : TraceRecord(Stamp);

internal sealed record CombatVelocity(Vec3 Positional, Vec3 Angular);

/// <summary>
/// Only the first structure's velocity is required; the other four readings default to null.
/// </summary>
internal sealed record CombatMeasurement(
    CombatVelocity FirstStructure,
    CombatVelocity? SecondStructure = null,
    Vec3? CollisionPoint = null,
    CombatVelocity? PlayerPhysicsBody = null,
    CombatVelocity? PlayerVrBody = null);
