/*
 * Immutable records carry HUD contact data: a loss mark groups pair geometries with a kind, a time
 * and an optional structure break. Each break's analysis supplies the player contact and hit
 * score.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record HudLossMark(
    HudPairGeometry[] Contacts,
    HudLossKind Kind,
    double TimeSeconds,
    HudBreak? Break = null);

internal sealed record HudBreak(
    StructureKey Key,
    string Name,
    BreakAnalysis Analysis,
    double TimeSeconds) {
    /// <summary>
    /// Null-conditional access lets a break with no analysis, or no match, report null here instead
    /// of throwing.
    /// </summary>
    public HudPlayerBreakContact? PlayerContact => Analysis?.PlayerContact;
    public PlayerHitScore? HitScore => Analysis?.Match?.HitScore;
}

internal sealed record HudPlayerBreakContact(
    HudContactPlacement Placement,
    HudContactPatch Patch,
    Vector3 CenterWorld,
    Vector3? RelativeVelocityWorld,
    float? NormalMetersPerSecond,
    bool LinearEstimate,
    bool EstimatedContact = false,
    int? PlayerColliderId = null,
    Vector3? NormalTowardPlayerWorld = null);

internal sealed record HudPairGeometry(
    ContactKey Pair,
    long? Tick,
    HudContactPatch[] Patches,
    HudContactPlacement Placement);
