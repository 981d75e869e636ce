/*
 * Builds the text for one HUD snapshot of flight contact data by picking the single latest event
 * from its breaks and its structures' losses. Outcome weighs RecentBreak against the newest loss
 * by time and passes the winner to FormatBreak. FormatBreak takes its first line from
 * DescribeBreak and adds score detail lines only when the match has a player_hit event and carries
 * a HitScore.
 */
using System;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record FlightHudFrame(
    Quaternion BodyYaw,
    Vector3 ContactImpulseWorld,
    HudStructureFrame[] Structures,
    int TouchingCount,
    int MeasuredCount,
    bool PartialImpulse,
    bool ObserverAvailable,
    long? GeometryTick,
    HudBreak[] Breaks,
    Vector3 CombinedImpulseWorld,
    Vector3 GravityImpulseWorld)
{
    public HudMotionSample? Motion { get; init; }

    /// <summary>The last player-caused break, or the last break of any kind if none was
    /// player-caused.</summary>
    public HudBreak? RecentBreak =>
        Breaks.LastOrDefault(broken => broken.PlayerContact is not null)
        ?? Breaks.LastOrDefault();

    /// <summary>The single "last thing that happened" string: the most recent break, or whichever
    /// structure loss came last. null while there is nothing to report.</summary>
    public string? Outcome
    {
        get
        {
            // A loss is timed by its attached break when it has one, else by its own time; MaxBy
            // gives null when no structure has any losses.
            HudLossMark? latestLoss = Structures.SelectMany(structure => structure.Losses)
                .MaxBy(loss => loss.Break?.TimeSeconds ?? loss.TimeSeconds);
            HudBreak? recentBreak = RecentBreak;
            // The break wins if the player contact has a placement, if there is no loss, or if it
            // is at least as recent as the newest loss, so equal times favour the break.
            if (recentBreak is not null
                && (recentBreak.PlayerContact?.Placement is not null
                    || latestLoss is null
                    || recentBreak.TimeSeconds >= (latestLoss.Break?.TimeSeconds ?? latestLoss.TimeSeconds)))
                return FormatBreak(recentBreak);
            if (latestLoss is null) return null;
            // A loss tied to a break is shown as that break's description; otherwise only its kind
            // picks the wording.
            return latestLoss.Break is { } lossBreak
                ? FormatBreak(lossBreak)
                : latestLoss.Kind is HudLossKind.SignalLost ? "Lost Contact, signal interrupted" : "Lost Contact";
        }
    }

    private static string FormatBreak(HudBreak item)
    {
        // A missing analysis or match still yields a line, because DescribeBreak falls through to
        // "cause unknown".
        BreakCandidate? match = item.Analysis?.Match;
        string line = DescribeBreak(match);
        if (match?.Event != "player_hit"
            || match.HitScore is not { } hit) return line;
        string angle = hit.AngleDegrees is { } degrees ? FormattableString.Invariant($"{degrees:F0} deg") : "Angle n/a";
        string multiplier = hit.Multiplier is { } ratio ? FormattableString.Invariant($"x{ratio:F2}") : "Multiplier n/a";
        string threshold = hit.Threshold is { } limit ? FormattableString.Invariant($" (>{limit:G})") : string.Empty;
        // With threshold 1.5 and score 1.499, F2 would print 1.50 and look equal to the cut, so
        // full G9 precision is shown instead.
        string score = hit.Threshold is { } cut && hit.Score != cut && MathF.Round(hit.Score, 2) == cut
            ? FormattableString.Invariant($"{hit.Score:G9}")
            : FormattableString.Invariant($"{hit.Score:F2}");
        return line + FormattableString.Invariant($"\nTier {hit.StructureTier}x {hit.StructureSpeed:F1} m/s + you {hit.PlayerSpeed:F1} m/s")
            + $"\n{angle}, {multiplier}, Score {score}{threshold}";
    }

    private static string DescribeBreak(BreakCandidate? match)
    {
        // Only a non-low relative speed with nonzero player damage makes the iron boots cause
        // uncertain; any other iron boots match is stated without a question mark.
        if (match?.IronBoots is { } iron && !iron.IsLowRelativeSpeed && match.PlayerDamage != 0)
            return FormattableString.Invariant($"Structure Broke, Iron Boots? ({iron.Alignment.AngleDegrees:F0} deg)");
        if (match?.IronBoots is { } confirmedIron)
            return FormattableString.Invariant($"Structure Broke, Iron Boots ({confirmedIron.Alignment.AngleDegrees:F0} deg)");
        // The delayed arm must come before the plain player_hit arm, or delayed hits would read
        // "hit you".
        string cause = match?.Event switch
        {
            "player_hit" or "player_hit_from_beneath" when match.DelayedPlayerHit => "after hitting you",
            "player_hit" or "player_hit_from_beneath" => "hit you",
            "jump_on_structure" when match.PlayerDamage is > 0 => "hit you",
            "jump_on_structure" => "jump contact",
            "structure_collision" => "hit " + (match.CounterpartName ?? "another structure"),
            "environment_collision" => "hit " + match.Environment,
            _ => "cause unknown",
        };
        return "Structure Broke, " + cause;
    }
}
