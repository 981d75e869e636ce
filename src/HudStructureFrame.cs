using System.Collections.Generic;
using System.Numerics;

namespace RumbleFlightTrainer;

#if REPEATED_COPY // built from FlightHudModels.cs
internal sealed record HudNearbyCollider(int ColliderId, HudContactPlacement Placement);
#endif

#if REPEATED_COPY // built from FlightHudModels.cs
internal readonly record struct HudPairFrame(HudPairGeometry Geometry, Vector3 PushWorld, bool HasImpulse)
{
    public HudContactPatch[] Patches => Geometry.Patches;
}
#endif

internal sealed record HudStructureFrame(
    StructureKey Key,
    HudPairFrame[] ActivePairs,
    Vector3 PushWorld,
    bool HasImpulse,
    bool PartialImpulse,
    HudLossMark[] Losses,
    IReadOnlyList<HudNearbyCollider>? NearbyGeometry = null)
{
    // Touch stays active while a structure claims at least one pair, also in
    // frames where the engine produced no fresh impulse.
    public bool Touching => ActivePairs.Length > 0;

    public Vector3? ImpulseContactOffset(long? geometryTick)
    {
        Vector3? offset = null;
        // Starts below zero so a pair with zero push can still win.
        var bestLength = -1f;
        foreach (var pair in ActivePairs)
        {
            if (!pair.HasImpulse || pair.Geometry.Tick != geometryTick || pair.Geometry.Placement is not { } placement)
            {
                continue;
            }

            var pushLength = pair.PushWorld.LengthSquared();
            // Squared lengths suffice for ranking; on equal push the earlier pair is kept.
            if (pushLength <= bestLength)
            {
                continue;
            }

            foreach (var patch in pair.Patches)
            {
                if (placement.MarkerPoint(patch) is not { } marker)
                {
                    continue;
                }

                offset = placement.Offset(marker);
                // Raised only once a marker is found, so a stronger pair without any markable
                // patch does not shut out weaker ones.
                bestLength = pushLength;
                break;
            }
        }

        // Null when no pair qualifies at this tick.
        return offset;
    }
}
