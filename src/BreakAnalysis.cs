/*
 * Decides which break candidate a trace analysis pins a break on, and which player contact goes
 * with it, using only the record's own fields.
 */
namespace RumbleFlightTrainer;

internal sealed record BreakAnalysis(
    TraceStamp? KillRequest,
    BreakCandidate[] Candidates,
    bool TimelineComplete,
    long? DirectCollisionSequence = null,
    HudPlayerBreakContact ObservedPlayerContact = null,
    BreakCandidate DirectPlayerCombat = null)
{
    /// <summary>
    /// Order of precedence: a direct collision sequence (null if no candidate has it), then direct
    /// player combat, then the complete timeline; a lone candidate counts only if it has an actor,
    /// counterpart or environment, and several player-contact candidates need exactly one non-jump
    /// hit with positive damage, so Take(2) is enough to prove uniqueness. Empty candidates yield
    /// null.
    /// </summary>
    public BreakCandidate Match => DirectCollisionSequence is { } direct
        ? Candidates.FirstOrDefault(candidate => candidate.Stamp.Sequence == direct)
        : DirectPlayerCombat ?? (TimelineComplete
            ? Candidates.Length == 1
                ? Candidates[0].Actor is null && Candidates[0].Counterpart is null && Candidates[0].Environment is null
                    ? null : Candidates[0]
                : Candidates.All(candidate => candidate.Event is "jump_on_structure" or "player_hit" or
                    "player_hit_from_beneath")
                    ? Candidates.Where(candidate => candidate.Event != "jump_on_structure" &&
                        candidate.PlayerDamage is > 0).Take(2).ToArray() is { Length: 1 } hits ? hits[0] : null
                    : null
            : null);
    /// <summary>
    /// An observed contact takes precedence over the matched candidate's own contact.
    /// </summary>
    public HudPlayerBreakContact PlayerContact => ObservedPlayerContact ?? Match?.PlayerContact;
}
