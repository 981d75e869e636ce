using System.Text.Json;
using UnityEngine;

namespace RumbleFlightTrainer;

#if REPEATED_COPY // built from RumbleObservationTypes.cs
internal sealed record CombatMeasurement(
    CombatVelocity? FirstStructure,
    CombatVelocity? SecondStructure = null,
    Vec3? CollisionPoint = null,
    CombatVelocity? PlayerPhysicsBody = null);
#endif

#if REPEATED_COPY // built from BreakAnalysis.cs
internal sealed record BreakAnalysis(
    TraceStamp? KillRequest,
    BreakCandidate[] Candidates,
    bool TimelineComplete,
    long? DirectCollisionSequence = null)
{
    public BreakCandidate? Match
    {
        get
        {
            // A direct collision sequence overrides the timeline rules: the candidate with that
            // stamp sequence wins even if the timeline is incomplete, and no match on that
            // sequence gives null.
            if (DirectCollisionSequence is long direct)
            {
                return System.Linq.Enumerable.FirstOrDefault(
                    Candidates,
                    candidate => candidate.Stamp.Sequence == direct);
            }

            // Otherwise there is a match only when the timeline is complete and exactly one
            // candidate names an actor, counterpart or environment.
            return TimelineComplete && Candidates.Length == 1 &&
                (Candidates[0].Actor is not null ||
                 Candidates[0].Counterpart is not null ||
                 Candidates[0].Environment is not null)
                ? Candidates[0]
                : null;
        }
    }
}
#endif

#if REPEATED_COPY // built from BreakCandidateStore.cs
internal sealed record BreakCandidate(
    TraceStamp Stamp,
    long? Tick,
    string Event,
    short? Actor,
    StructureKey? Counterpart,
    string? CounterpartName,
    long? CombatTimestamp,
    CombatMeasurement Combat,
    BreakImpact Impact,
    float? LinearImpactMetersPerSecond = null,
    string? Environment = null,
    bool PossibleIronBoots = false);
#endif

#if REPEATED_COPY // built from BreakCandidateStore.cs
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
    ImpactSpeed? GameContactSpeed = null);
#endif
