using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record HudNearbyCollider(
    int ColliderId,
    HudContactPlacement Placement);

internal readonly record struct HudPairFrame(
    HudPairGeometry Geometry,
    Vector3 PushWorld,
    bool HasImpulse)
{
    public HudContactPatch[] Patches => Geometry.Patches;
}

#if REPEATED_COPY // built from HudStructureFrame.cs
internal sealed record HudStructureFrame(
    StructureKey Key,
    HudPairFrame[] ActivePairs,
    Vector3 PushWorld,
    bool HasImpulse,
    bool PartialImpulse,
    HudLossMark[] Losses,
    IReadOnlyList<HudNearbyCollider>? NearbyGeometry = null)
{
    /// <summary>
    /// Losses alone never count as touching; it takes at least one active pair.
    /// </summary>
    public bool Touching => ActivePairs.Length > 0;
}
#endif

#if REPEATED_COPY // built from FlightHudFrame.cs
internal sealed record FlightHudFrame(
    Quaternion BodyYaw,
    Vector3 PushWorld,
    HudStructureFrame[] Structures,
    int TouchingCount,
    int MeasuredCount,
    bool PartialImpulse,
    bool ObserverAvailable,
    long? GeometryTick,
    HudBreak? RecentBreak = null)
{
    public string? Outcome
    {
        get
        {
            // Losses that carry a break are ordered by the break time, not by when contact was
            // lost.
            var latestLoss = Structures
                .SelectMany(structure => structure.Losses)
                .MaxBy(loss => loss.Break?.TimeSeconds ?? loss.TimeSeconds);
            // A standalone break wins a tie with the latest loss, so an equal timestamp still
            // reports the break.
            if (RecentBreak is not null
                && (latestLoss is null
                    || RecentBreak.TimeSeconds >= (latestLoss.Break?.TimeSeconds
                        ?? latestLoss.TimeSeconds)))
                return FormatBreak(RecentBreak);
            if (latestLoss is null)
                return null;
            if (latestLoss.Break is { } item)
                return FormatBreak(item);
            return latestLoss.Kind == HudLossKind.SignalLost
                ? "Lost Contact · signal interrupted"
                : "Lost Contact";
        }
    }

    private static string FormatBreak(HudBreak item)
    {
        var analysis = item.Analysis?.Match;
        // A null analysis falls to the default arm and reads "cause unknown".
        var hitWho = analysis?.Event switch
        {
            "player_hit" or "player_hit_from_beneath" => "hit you",
            "jump_on_structure" when analysis.PossibleIronBoots => "possible Iron Boots",
            "jump_on_structure" => "jump contact",
            "structure_collision" => "hit " + (analysis.CounterpartName ?? "another structure"),
            "environment_collision" => "hit " + analysis.Environment,
            _ => "cause unknown"
        };
        if (analysis is null)
            return "Structure Broke · " + hitWho;
        var impactEvidence = analysis.Impact;
        // The game-reported contact speed wins; otherwise take the point with the highest closing
        // speed, where null or negative (separating) counts as zero, and break ties by the higher
        // relative speed.
        var speed = impactEvidence?.GameContactSpeed
            ?? impactEvidence?.Points.MaxBy(point => (
                MathF.Max(0f, point.ClosingMetersPerSecond.GetValueOrDefault()),
                point.RelativeMetersPerSecond));
        if (speed is not null)
            return $"Structure Broke · {hitWho} · {speed.RelativeMetersPerSecond:F1} m/s";
        if (analysis.LinearImpactMetersPerSecond is { } linear)
            return $"Structure Broke · {hitWho} · {linear:F1} m/s linear";
        return "Structure Broke · " + hitWho;
    }
}
#endif
