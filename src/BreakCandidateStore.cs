/*
 * Defines immutable records for a candidate break event and its optional impact measurement, which
 * reduces its speed samples to one display point.
 */
namespace RumbleFlightTrainer;

internal sealed record BreakCandidate(
    TraceStamp Stamp,
    long? Tick,
    string Event,
    short? Actor,
    StructureKey? Counterpart,
    string? CounterpartName,
    long? CombatTimestamp,
    CombatMeasurement? Combat,
    BreakImpact? Impact,
    float? LinearImpactMetersPerSecond = null,
    string? Environment = null,
    IronBootsBreakEvidence? IronBoots = null,
    IronBootsApproach? JumpDiagram = null,
    HudPlayerBreakContact? PlayerContact = null,
    HudPlayerBreakContact? PlayerContactEstimate = null,
    int? PlayerDamage = null,
    bool DelayedPlayerHit = false,
    PlayerHitScore? HitScore = null);

internal sealed record BreakImpact(
    TraceStamp Stamp,
    long Tick,
    string Phase,
    int BreakingBodyId,
    int? CounterpartBodyId,
    int ReportedPointCount,
    double? BreakingSampleAgeSeconds,
    double? CounterpartSampleAgeSeconds,
    ImpactSpeed[] Points,
    ImpactSpeed? GameContactSpeed = null,
    bool LinearEstimate = false)
{
    /// <summary>
    /// Uses GameContactSpeed when present. Otherwise it picks the point with the largest closing
    /// speed, with null or negative values counted as zero, and breaks ties by relative speed. For
    /// example, closing speeds -3 and null both score 0, so the higher RelativeMetersPerSecond
    /// wins.
    /// </summary>
    public ImpactSpeed DisplayPoint => GameContactSpeed
        ?? Points.MaxBy(point => (MathF.Max(0f, point.ClosingMetersPerSecond ?? 0f), point.RelativeMetersPerSecond));
}
