using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// Per-segment view of the player's contacts. Through activePairs, each contact pair belongs to at
/// most one structure at a time.
/// </summary>
internal sealed partial class FlightHudState
{
    /// <summary>
    /// Impulse sums are divided by this window length, not by how many ticks were measured, so
    /// sparse contact reads weaker.
    /// </summary>
#if REPEATED_COPY // built from FlightHud.cs
    private const int ImpulseWindowTicks = 4;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private const double MultipleContactLossSeconds = 3.0;
    private const double BreakWithoutContactSeconds = 3.0;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private readonly int physicsBodyId;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private readonly Dictionary<StructureKey, Structure> structures = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private readonly Dictionary<ContactKey, StructureKey> activePairs = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private readonly Dictionary<int, int> endedGenerations = new();
#endif
    /// <summary>
    /// One entry per pair, structure and physics tick, so a repeated report of the same tick is
    /// never summed twice.
    /// </summary>
#if REPEATED_COPY // built from FlightHud.cs
    private readonly HashSet<(ContactKey Contact, StructureKey Structure, long Tick)> measuredTicks = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private PhysicsSample? step;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private int? segment;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private Quaternion bodyYaw = Quaternion.Identity;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private int touchingCount;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private long contactStarts;
    private long? lossTick;
    private int structuresAtFirstLoss;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private bool observerAvailable = true;
#endif
#if REPEATED_COPY // built from FlightHud.cs
    private HudBreak? recentBreak;

    public FlightHudState(int physicsBodyId)
    {
        this.physicsBodyId = physicsBodyId;
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    public void Observe(TraceRecord observation)
    {
        // A new segment discards everything tracked so far before this observation is applied.
        if (segment != observation.Stamp.Segment)
            Reset(observation.Stamp.Segment);
        if (observation is PhysicsSample sample)
        {
            step = sample;
            bodyYaw = FlightContactPatches.Yaw(sample.Physics.BodyWorldPose.Rotation) ?? Quaternion.Identity;
            // Missing telemetry counts as no observer.
            observerAvailable = sample.StructureTelemetry?.ContactObserverAvailable == true;
            // Keeps ticks strictly newer than the window. At tick 10, ticks 7 to 10 remain.
            measuredTicks.RemoveWhere(impulse => impulse.Tick <= sample.Tick - ImpulseWindowTicks);
            ConfirmContinuingLife(sample);
        }
        else if (observation is ContactObservation contact && contact.Structure is { } key)
            ObserveContact(contact, key);
        else if (observation is GameplayObservation { Event: "structure_destroyed" or "structure_pool_return", Structure: { } endedKey } ended)
            EndStructure(endedKey, ended);
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    public FlightHudFrame Read(double now, IReadOnlyDictionary<StructureKey, List<HudNearbyCollider>>? nearby = null)
    {
        var frames = new List<HudStructureFrame>(structures.Count);
        var all = Vector3.Zero;
        var firm = 0;
        var hasLoose = false;
        long? newest = null;
        foreach (var (key, structure) in structures)
        {
            // Ended structures, and calls without a nearby map, get no live collider.
            var live = nearby is null || HasEnded(key) ? null : nearby.GetValueOrDefault(key);
            // The third argument says whether a nearby map was passed, and the fourth whether this
            // structure has an entry in it.
            PruneLosses(structure, now, nearby is not null, live is not null);
            // Removing from the dictionary being enumerated is permitted on .NET 6, so the loop
            // continues.
            if (structure.Pairs.Count == 0 && structure.Losses.Count == 0)
            {
                structures.Remove(key);
                continue;
            }
            var pairs = new HudPairFrame[structure.Pairs.Count];
            var index = 0;
            var structureAll = Vector3.Zero;
            var structureFirm = false;
            var structureLoose = false;
            foreach (var pair in structure.Pairs.Values)
            {
                ExpireImpulses(pair, step?.Tick);
                var stored = Vector3.Zero;
                foreach (var impulse in pair.Impulses) stored += impulse.Impulse;
                var firmContact = pair.Impulses.Count > 0;
                // One impulse of (8, 0, 0) within the window shows as (2, 0, 0).
                pairs[index++] = new HudPairFrame(pair.Geometry, stored / ImpulseWindowTicks, firmContact);
                structureAll += stored;
                structureFirm |= firmContact;
                structureLoose |= !firmContact;
                if (pair.Geometry.Tick is { } tick && (newest is null || tick > newest.Value)) newest = tick;
            }
            all += structureAll;
            if (structureFirm) firm++;
            hasLoose |= structureLoose;
            frames.Add(new HudStructureFrame(
                key,
                pairs,
                structureAll / ImpulseWindowTicks,
                structureFirm,
                structureLoose,
                structure.Losses.Select(loss => loss.Mark).ToArray(),
                live));
        }
        // Nearby structures that are not touched still get an empty frame, unless they have
        // already ended.
        if (nearby is not null)
            foreach (var (key, live) in nearby)
                if (!structures.ContainsKey(key) && !HasEnded(key))
                    frames.Add(new HudStructureFrame(
                        key,
                        Array.Empty<HudPairFrame>(),
                        Vector3.Zero,
                        false,
                        false,
                        Array.Empty<HudLossMark>(),
                        live));
        // Break evidence stays for three seconds, whether or not anything is touched.
        if (recentBreak is not null && now - recentBreak.TimeSeconds >= BreakWithoutContactSeconds)
            recentBreak = null;
        return new FlightHudFrame(bodyYaw, all / ImpulseWindowTicks, frames.ToArray(), touchingCount,
            firm, hasLoose, observerAvailable, newest, recentBreak);
    }
#endif

    /// <summary>
    /// Without a nearby map, a loss clears once a later contact has begun and its hold has passed.
    /// With a map, losses are cleared when the structure has no live collider or is touched again.
    /// Otherwise only the newest loss stays.
    /// </summary>
#if REPEATED_COPY // built from FlightHud.cs
    private void PruneLosses(Structure structure, double now, bool live, bool nearby)
    {
        if (!live)
            structure.Losses.RemoveAll(loss => contactStarts > loss.ContactStarts && now >= loss.EarliestClear);
        else if (!nearby || structure.Pairs.Count > 0)
            structure.Losses.Clear();
        else if (structure.Losses.Count > 1)
            structure.Losses.RemoveRange(0, structure.Losses.Count - 1);
    }
#endif

    /// <summary>
    /// endedGenerations and structuresAtFirstLoss are kept, so a structure ended in an earlier
    /// segment stays ended.
    /// </summary>
#if REPEATED_COPY // built from FlightHud.cs
    private void Reset(int newSegment)
    {
        structures.Clear();
        activePairs.Clear();
        measuredTicks.Clear();
        step = null;
        bodyYaw = Quaternion.Identity;
        touchingCount = 0;
        contactStarts = 0;
        lossTick = null;
        segment = newSegment;
        observerAvailable = true;
        recentBreak = null;
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private void ObserveContact(ContactObservation contact, StructureKey key)
    {
        // The tick falls back to the latest sample, and to 0 before any sample.
        var tick = contact.PhysicsTick ?? step?.Tick ?? 0;
        var existed = activePairs.TryGetValue(contact.Pair, out var previous);
        // Ends the pair only if this structure currently holds it. An exit for a pair that has
        // moved elsewhere is ignored.
        if (contact.Phase is "exit" or "interrupted")
        {
            if (existed && previous == key)
                EndPair(key, contact.Pair, tick, contact.Stamp.TimeSeconds,
                    contact.Phase == "exit" ? HudLossKind.Separated : HudLossKind.SignalLost);
            return;
        }
        // Other phases and ended pool generations never open a contact.
        if (contact.Phase is not ("enter" or "stay") || HasEnded(key)) return;
        // A pair reported against a new structure is first ended on the old one as a lost signal,
        // so each pair stays in one structure.
        if (existed && previous != key)
            EndPair(previous, contact.Pair, tick, contact.Stamp.TimeSeconds, HudLossKind.SignalLost);
        var pair = BeginContact(key, contact.Pair);
        // Without points, the previous geometry is kept.
        if (contact.Points.Length != 0)
            pair.Geometry = BuildGeometry(key, contact.Pair, contact.Stamp.Segment,
                contact.GeometryTick, contact.PlayerBodyId, contact.Points, contact.Frames,
                SameStep(contact.Impact?.First), SameStep(contact.Impact?.Second), step);
        if (contact.PhysicsTick is { } impulseTick &&
            contact.PairImpulseRaw is { } rawImpulse &&
            contact.PlayerIsSecondInNativePair is { } playerSecond)
        {
            var impulse = FlightContactPatches.Vector(rawImpulse);
            if (FlightContactPatches.IsFinite(impulse) &&
                measuredTicks.Add((contact.Pair, key, impulseTick)))
            {
                // Expires against the impulse's own tick before queueing, so the queue holds only
                // the window.
                ExpireImpulses(pair, impulseTick);
                // Negated when the player is the second body, so every stored impulse has the same
                // orientation relative to the player.
                pair.Impulses.Enqueue((impulseTick, playerSecond ? -impulse : impulse));
            }
        }
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private Pair BeginContact(StructureKey key, ContactKey contact)
    {
        if (!structures.TryGetValue(key, out var structure))
            structures[key] = structure = new Structure();
        if (structure.Pairs.TryGetValue(contact, out var pair))
            return pair;
        // Only the first pair of a structure counts as a new touch. contactStarts only grows
        // within a segment, and losses compare against it to tell whether a later contact began.
        if (structure.Pairs.Count == 0)
        {
            touchingCount++;
            contactStarts++;
            structure.EndTick = null;
            structure.EndingContacts.Clear();
        }
        activePairs[contact] = key;
        return structure.Pairs[contact] = new Pair(contact);
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private void EndPair(StructureKey key, ContactKey contact, long endTick, double now, HudLossKind kind)
    {
        var structure = structures[key];
        var pair = structure.Pairs[contact];
        // Geometry of pairs ending on the same tick is gathered into one loss mark. A different
        // tick starts a new set.
        if (structure.EndTick != endTick)
        {
            structure.EndTick = endTick;
            structure.EndingContacts.Clear();
        }
        structure.EndingContacts.Add(pair.Geometry);
        structure.Pairs.Remove(contact);
        activePairs.Remove(contact);
        // A loss is recorded only when the structure's last pair ends.
        if (structure.Pairs.Count > 0) return;
        // Snapshots touchingCount at the first loss of a tick. If two structures both lose contact
        // on tick 100, the first sees 2. The second sees touchingCount 1 but the snapshot 2, so
        // both get the 3 s hold.
        if (lossTick != endTick)
        {
            lossTick = endTick;
            structuresAtFirstLoss = touchingCount;
        }
        var confirmMultiple = Math.Max(touchingCount, structuresAtFirstLoss) > 1;
        touchingCount--;
        // A sole lost contact may clear immediately. One of several is held for 3 s.
        structure.Losses.Add(new Loss(
            new HudLossMark(structure.EndingContacts.ToArray(), kind, now),
            contactStarts,
            now + (confirmMultiple ? MultipleContactLossSeconds : 0),
            endTick));
        structure.EndingContacts.Clear();
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private void EndStructure(StructureKey key, GameplayObservation end)
    {
        // Keeps the highest ended pool generation per instance. Any key at or below it counts as
        // ended, and later generations are treated as new.
        endedGenerations[key.InstanceId] = Math.Max(key.PoolGeneration,
            endedGenerations.GetValueOrDefault(key.InstanceId));
        // A pool return is not a break. Its contacts end as a lost signal, and no break is shown.
        var broken = end.Event == "structure_destroyed";
        var evidence = broken
            ? new HudBreak(key, end.StructureName, end.Break, end.Stamp.TimeSeconds)
            : null;
        if (evidence is not null) recentBreak = evidence;
        if (!structures.TryGetValue(key, out var structure)) return;
        var endTick = end.LastPhysicsTick ?? step?.Tick ?? 0;
        // Copied because EndPair removes entries from Pairs.
        foreach (var contact in structure.Pairs.Keys.ToArray())
            EndPair(key, contact, endTick, end.Stamp.TimeSeconds,
                broken ? HudLossKind.Broken : HudLossKind.SignalLost);
        if (evidence is null) return;
        // Destruction relabels every loss on this structure as broken with this evidence,
        // including earlier losses.
        for (var i = 0; i < structure.Losses.Count; i++)
            structure.Losses[i] = structure.Losses[i] with
            {
                Mark = structure.Losses[i].Mark with
                {
                    Kind = HudLossKind.Broken,
                    Break = evidence
                }
            };
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private bool HasEnded(StructureKey key) =>
        endedGenerations.TryGetValue(key.InstanceId, out var ended) && key.PoolGeneration <= ended;
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private void ConfirmContinuingLife(PhysicsSample sample)
    {
        var frame = sample.StructureTelemetry;
        if (frame is null) return;
        foreach (var body in frame.Structures)
            if (structures.TryGetValue(body.Key, out var structure))
                for (var i = 0; i < structure.Losses.Count; i++)
                {
                    var loss = structure.Losses[i];
                    // A separation whose structure still reports after the end tick is shown as
                    // intact.
                    if (loss.Mark.Kind == HudLossKind.Separated && sample.Tick > loss.EndTick)
                        structure.Losses[i] = loss with
                        {
                            Mark = loss.Mark with { Kind = HudLossKind.SeparatedIntact }
                        };
                }
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private HudPairGeometry BuildGeometry(
        StructureKey key,
        ContactKey pair,
        int targetSegment,
        long? tick,
        int? receiverId,
        ContactGeometry[] points,
        ContactFrames? frames,
        FixedMotionSample? receiverMotion,
        FixedMotionSample? structureMotion,
        PhysicsSample? sample)
    {
        var mainBody = MainBodyAt(targetSegment, tick, sample);
        var patches = FlightContactPatches.Build(
            points,
            receiverId == physicsBodyId || frames is not null ? mainBody : null);
        HudContactPlacement? placement = null;
        // Placement needs the body frame, a tick, points and contact frames. Otherwise only
        // patches are returned.
        if (mainBody is { } body && tick is not null && points.Length > 0 && frames is not null)
        {
            // sample is non-null here because mainBody comes only from a sample. The pose falls
            // back to a motion sample from the same tick, segment and body, then to the contact
            // frame.
            Pose? receiverPose = receiverId == physicsBodyId
                ? sample!.Physics.BodyWorldPose
                : null;
            if (receiverPose is null && receiverMotion is { } motion &&
                motion.Tick == tick.Value && motion.Segment == targetSegment &&
                motion.Body.BodyId == receiverId)
                receiverPose = motion.Body.WorldPose;
            if (receiverPose is null && frames.PlayerBody is { } receiverFrame &&
                receiverFrame.BodyId == receiverId)
                receiverPose = receiverFrame.WorldPose;
            var receiver = HudPlayerCollider.Build(pair, targetSegment, receiverId, frames, receiverPose);
            var structureCollider = HudStructureCollider.Resolve(key, pair, targetSegment, tick, frames,
                structureMotion, sample);
            placement = structureCollider?.Place(body, receiver, tick) ?? new HudContactPlacement(body, receiver, null, null);
        }
        return new HudPairGeometry(pair, tick, patches, placement);
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private static FixedMotionSample? SameStep(AgedMotionSample? motion) =>
        motion?.SameFixedStep == true ? motion.Sample : null;
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private static HudBodyFrame? MainBodyAt(int targetSegment, long? geometryTick, PhysicsSample? sample)
    {
        // Gives a body frame only for geometry from the same tick and segment as the latest
        // sample.
        if (sample is not { } current || sample.Tick != geometryTick || sample.Stamp.Segment != targetSegment)
            return null;
        var origin = FlightContactPatches.Vector(sample.Physics.WorldCenterOfMass);
        var yaw = FlightContactPatches.Yaw(sample.Physics.BodyWorldPose.Rotation);
        if (!FlightContactPatches.IsFinite(origin) || yaw is not { } rotation) return null;
        return new HudBodyFrame(origin, rotation);
    }
#endif

#if REPEATED_COPY // built from FlightHud.cs
    private static void ExpireImpulses(Pair pair, long? now)
    {
        // Before the first sample no tick is known, so nothing expires.
        if (now is null) return;
        while (pair.Impulses.TryPeek(out var impulse) && impulse.Tick <= now.Value - ImpulseWindowTicks)
            pair.Impulses.Dequeue();
    }
#endif

    private sealed partial class Structure
    {
#if REPEATED_COPY // built from FlightHud.cs
        public Dictionary<ContactKey, Pair> Pairs { get; } = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
        public List<Loss> Losses { get; } = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
        public List<HudPairGeometry> EndingContacts { get; } = new();
#endif
#if REPEATED_COPY // built from FlightHud.cs
        public long? EndTick { get; set; }
#endif
    }

    private sealed partial class Pair
    {
#if REPEATED_COPY // built from FlightHud.cs
        public Pair(ContactKey contact) =>
            Geometry = new HudPairGeometry(contact, null, Array.Empty<HudContactPatch>(), null);
#endif
#if REPEATED_COPY // built from FlightHud.cs
        public HudPairGeometry Geometry { get; set; }
#endif
#if REPEATED_COPY // built from FlightHud.cs
        public Queue<(long Tick, Vector3 Impulse)> Impulses { get; } = new(ImpulseWindowTicks);
#endif
    }

#if REPEATED_COPY // built from FlightHud.cs
    private sealed record Loss(HudLossMark Mark, long ContactStarts, double EarliestClear, long EndTick);
#endif
}
