/*
 * Turns a time-ordered stream of trace records into a break explanation whenever a structure is
 * destroyed, and returns null for every other record. Observe keeps a bounded, time-trimmed queue
 * of relevant records per segment. A "structure_destroyed" event triggers Explain, which gathers
 * candidate causes from that queue: structure-on-structure collisions, local player hits and map
 * contacts. Each candidate's impact is measured from physics samples, contact points or fallback
 * velocities. When no collision explains the break, Explain also attaches the best observed or
 * estimated player contact. All helper queries read the shared history queue, so they only see
 * what Observe kept since the last segment change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
namespace RumbleFlightTrainer;

internal sealed partial class FlightBreakTimeline
{
    /// <summary>
    /// Window before the destroy event in which kill requests, combat rows and contacts count as
    /// candidates. With a destroy event at 10.0 s, only records at 9.7 s or later qualify.
    /// </summary>
    internal const double MatchSeconds = 0.300;
    /// <summary>
    /// Retention horizon for history and the wider window used for delayed player hits. At 10.0 s,
    /// anything older than 9.55 s is dropped before the record is handled.
    /// </summary>
    private const double DelayedPlayerHitSeconds = 0.450;
    /// <summary>
    /// A motion sample counts only if it is between 0 and 0.1 s older than the record that carries
    /// it.
    /// </summary>
    private const double MaxSampleAgeSeconds = 0.100;
    /// <summary>
    /// Hard cap on queued records; once reached, each new record evicts the oldest.
    /// </summary>
    private const int MaxObservations = 4096;

    private readonly short localActor;
    private readonly bool probesAvailable;
    private int? segment;
    /// <summary>
    /// Sequence number of the latest iron boots contact start; jump evidence is taken only from
    /// later jump rows.
    /// </summary>
    private long ironBootsContactSequence;
    private readonly Queue<TraceRecord> history = new();
    /// <summary>
    /// Time of the newest record evicted by the cap. A window that does not start strictly after
    /// this time may have lost records, so its history is treated as incomplete.
    /// </summary>
    private double droppedThrough = double.NegativeInfinity;

    public FlightBreakTimeline(CaptureMetadata capture)
    {
        localActor = capture.LocalActorNumber;
        // Completeness needs both collision probes; with either one missing, no break history is
        // ever reported as complete.
        probesAvailable = capture.StructureCollisionProbeInstalled
            && capture.EnvironmentCollisionProbeInstalled;
    }

    public BreakAnalysis Observe(TraceRecord record)
    {
        // A new segment invalidates everything kept so far, because ticks and sequences from
        // different segments must never be matched.
        if (!segment.HasValue || segment.Value != record.Stamp.Segment) {
            segment = record.Stamp.Segment;
            history.Clear();
            ironBootsContactSequence = 0;
            droppedThrough = double.NegativeInfinity;
        }
        if (record is IronBootsContactStarted started)
            ironBootsContactSequence = started.Stamp.Sequence;
        // Trimming runs before the destroy check, so Explain only sees records at most 0.45 s
        // older than the current one.
        double delayedOldest = record.Stamp.TimeSeconds - DelayedPlayerHitSeconds;
        while (history.TryPeek(out var oldestRecord)
            && oldestRecord.Stamp.TimeSeconds < delayedOldest)
            history.Dequeue();
        // The destroy record itself is never queued; it only triggers the explanation.
        if (record is GameplayObservation { Event: "structure_destroyed", Structure: { } key })
            return Explain(end: (GameplayObservation)record, key, delayedOldest);
        // Only these record kinds are kept; contacts need a structure, and gameplay rows are kept
        // only for the listed events.
        if (record is PhysicsSample || record is ContactObservation { Structure: not null }
            || record is StructureImpactObservation or StructureImpactGap
            || record is CombatHealthObservation
            || record is GameplayObservation { Event:
                "player_hit" or "player_hit_from_beneath" or "jump_on_structure"
                or "structure_collision" or "structure_kill_requested" or "structure_pool_return" }) {
            // When full, the oldest record is evicted and its time is remembered so completeness
            // checks can reject windows that reach back into the lost span.
            if (history.Count == MaxObservations)
                droppedThrough = history.Dequeue().Stamp.TimeSeconds;
            history.Enqueue(record);
        }
        return null;
    }

    private BreakAnalysis Explain(GameplayObservation end, StructureKey key, double delayedOldest)
    {
        double oldest = end.Stamp.TimeSeconds - MatchSeconds;
        // Gameplay rows naming the destroyed structure on either side. The query is lazy and is
        // re-run by each later use.
        var retained = history.OfType<GameplayObservation>().Where(row =>
            row.Structure == key || row.OtherStructure == key);
        // The newest kill request inside the 0.3 s window is the kill that led to this destroy
        // event.
        var kill = retained.LastOrDefault(row => row.Event == "structure_kill_requested"
            && row.Stamp.TimeSeconds >= oldest);
        // The kill request's physics tick takes priority over the destroy event's tick as the tick
        // of the impact.
        long? impactTick = kill?.LastPhysicsTick ?? end.LastPhysicsTick;
        // Any structure collision involving the key counts, but player hits, including jumps onto
        // the structure, count only for the local actor and only when the key is the row's first
        // structure.
        var combat = retained.Where(row => row.Event == "structure_collision"
            || (row.Actor == localActor && row.Structure == key && row.Event is
                "player_hit" or "player_hit_from_beneath" or "jump_on_structure"));
        var candidates = combat.Where(row => row.Stamp.TimeSeconds >= oldest)
            .Select(row => Candidate(row, key, impactTick, oldest)).ToList();
        // A collision sequence carried by the destroy or kill event names the exact environment
        // impact that caused the break.
        long? collisionSequence = end.CollisionSequence ?? kill?.CollisionSequence;
        foreach (var hit in history.OfType<StructureImpactObservation>().Where(row =>
            row.Environment is not null && row.First.Structure == key))
        {
            // The named impact is always accepted. Any other environment impact must fall in the
            // window, share the impact tick, come before the kill request if there is one, and
            // have only wall-like normals.
            if (hit.Stamp.Sequence != collisionSequence
                && (hit.Stamp.TimeSeconds < oldest
                    || impactTick is not long tick || hit.PhysicsTick != tick
                    || kill is not null && hit.Stamp.Sequence >= kill.Stamp.Sequence
                    || !IsWall(hit)))
                continue;
            candidates.Add(EnvironmentCandidate(hit));
        }
        BreakCandidate delayedTouch = null;
        // When the destroy event itself reports a player combat kind and timestamp, that touch is
        // rebuilt either from the matching combat row or from the destroy event relabelled as a
        // local hit. It uses the wider 0.45 s window, and the destroy event's hit score fills in a
        // missing one.
        if (collisionSequence is null
            && end.PlayerCombatEvent is { } delayedKind && end.CombatTimestamp is { } delayedTs)
        {
            var delayed = combat.LastOrDefault(row => row.Structure == key
                && row.Event == delayedKind && row.CombatTimestamp == delayedTs)
                ?? end with { Event = delayedKind, Actor = localActor };
            delayedTouch = Candidate(delayed with { HitScore = delayed.HitScore is not null
                ? delayed.HitScore : end.HitScore }, key, impactTick, delayedOldest);
        }
        bool complete = HasCompleteCollisionHistory(key, oldest);
        // Only when nothing else explains the break is an earlier player hit searched for. It may
        // lie outside the 0.3 s window, and it is flagged as delayed.
        if (collisionSequence is null && delayedTouch is null && candidates.Count == 0) {
            var delayed = FindDelayedPlayerHit(end, key, combat);
            if (delayed is not null)
                candidates.Add(Candidate(delayed, key, impactTick, delayedOldest)
                    with { DelayedPlayerHit = true });
        }
        var analysis = new BreakAnalysis(kill?.Stamp, candidates.ToArray(), complete,
            collisionSequence, null, delayedTouch);
        var match = analysis.Match;
        // A named collision, a match that is itself a collision, or a match whose player contact
        // already has a placement and a normal speed needs no further contact lookup.
        if (collisionSequence is not null
            || match is { Event: "structure_collision" or "environment_collision" }
            || match?.PlayerContact is { Placement: not null, NormalMetersPerSecond: not null })
            return analysis;

        var playerContact = match?.PlayerContact;
        var measurementTick = impactTick ?? match?.Tick;
        // The contact is looked up at the impact tick when one is known. Otherwise the structure's
        // last "structure_destroyed" contact supplies a geometry tick and pair, and the newest
        // enter or stay contact with points on that pair and tick inside the window is used.
        var contact = (measurementTick is long requested
                ? MatchPlayerContact(key, requested, oldest) : null)
            ?? (history.OfType<ContactObservation>()
                .LastOrDefault(row => row.Structure == key
                    && row.Reason == "structure_destroyed") is { GeometryTick: long lastTick } closed
                ? history.OfType<ContactObservation>().LastOrDefault(row => row.Structure == key
                        && row.Stamp.TimeSeconds >= oldest && row.Pair == closed.Pair
                        && row.PhysicsTick == lastTick
                        && row.Phase is "enter" or "stay" && row.Points.Length > 0)
                : null);
        if (contact?.PhysicsTick is long contactTick) {
            var contactFixed = history.OfType<PhysicsSample>()
                .LastOrDefault(row => row.Tick == contactTick);
            var contactMeasurement = CapturePlayerBreakContact(
                key, contactTick, contact, PlayerImpact(contact, contactTick),
                contactFixed, contactTick == match?.Tick ? match?.Combat : null);
            // A fresh measurement replaces the match's contact only when it has a normal speed, or
            // when the match had no contact at all.
            if (contactMeasurement is not null
                && contactMeasurement.NormalMetersPerSecond is not null
                || playerContact is null)
                playerContact = contactMeasurement;
        }
        // A lone local-actor candidate supplies an estimate when there is no match.
        var single = candidates.Count == 1 && candidates[0].Actor == localActor
            ? candidates[0] : null;
        var estimate = end.PlayerContactEstimate;
        // The destroy event's estimate is kept unless it lacks a normal speed. In that case the
        // match's estimate, or the lone candidate's, is used, and the destroy event's own estimate
        // is the last fallback.
        if (estimate?.NormalMetersPerSecond is null)
            estimate = (match ?? single)?.PlayerContactEstimate ?? estimate;
        // A contact with a placement wins over any estimate; without a placement, the estimate is
        // preferred and the bare contact is the fallback.
        return analysis with { ObservedPlayerContact = playerContact?.Placement is null
            ? estimate ?? playerContact : playerContact };
    }

    /// <summary>
    /// Complete means both probes exist, nothing was evicted at or after the window start, and no
    /// gap lies in the window, whether it names this structure or names no structure at all.
    /// </summary>
    private bool HasCompleteCollisionHistory(StructureKey key, double oldest)
        => probesAvailable && oldest > droppedThrough && !history
            .OfType<StructureImpactGap>().Any(gap => gap.Stamp.TimeSeconds >= oldest
                && (gap.Structure == key || gap.OtherStructure == key
                    || gap.Structure is null && gap.OtherStructure is null));

    private GameplayObservation FindDelayedPlayerHit(
        GameplayObservation end, StructureKey key, IEnumerable<GameplayObservation> combat)
    {
        // Only the newest combat row before the destroy event is considered. History is trimmed to
        // 0.45 s, so a hit at 9.6 s can explain a destroy event at 10.0 s even though it lies
        // outside the 0.3 s window.
        var hit = combat.LastOrDefault(row => row.Stamp.Sequence < end.Stamp.Sequence);
        // Jumps and structure collisions are never treated as delayed hits, and the history must
        // be complete from the hit onward.
        if (hit is null
            || hit.Event is not ("player_hit" or "player_hit_from_beneath")
            || !HasCompleteCollisionHistory(key, hit.Stamp.TimeSeconds))
            return null;
        // The hit is rejected if the structure touched anything in between: any structure impact
        // involving it, or a new contact enter after the hit's tick. In between means after the
        // hit and before the destroy event, or after the hit on the destroy event's own physics
        // tick.
        bool otherContact = history.OfType<StructureImpactObservation>().Any(row =>
            DelayedAdjacency(row, row.PhysicsTick)
            && (row.First.Structure == key || row.Second.Structure == key))
            || history.OfType<ContactObservation>().Any(row =>
            DelayedAdjacency(row, row.PhysicsTick)
            && row.Structure == key && row.Phase == "enter"
            && row.PhysicsTick > hit.LastPhysicsTick);
        return otherContact ? null : hit;

        bool DelayedAdjacency(TraceRecord row, long? tick)
            => row.Stamp.Sequence > hit.Stamp.Sequence
                && (row.Stamp.Sequence < end.Stamp.Sequence
                    || tick is { } t && t == end.LastPhysicsTick);
    }

    private BreakCandidate Candidate(
        GameplayObservation combat, StructureKey key, long? impactTick, double oldest)
    {
        bool collision = combat.Event == "structure_collision";
        bool observerFirst = combat.Structure == key;
        var counterpart = observerFirst ? combat.OtherStructure : combat.Structure;
        // A collision listing the key on both sides has no counterpart.
        if (counterpart == key) counterpart = null;
        BreakImpact impact = null;
        float? speed = null;
        IronBootsBreakEvidence? ironBoots = null;
        IronBootsApproach jump = null;
        HudPlayerBreakContact player = null;
        int? playerDamage = null;
        if (combat.LastPhysicsTick is long tick) {
            if (collision) {
                var registration = MatchRegistration(combat, key, counterpart, tick, oldest);
                if (registration is not null) {
                    impact = StructureImpact(combat, key, tick, registration);
                    // The registration's relative speed is trusted only when neither body's sample
                    // is frozen. Otherwise, or without a unique registration, speed falls back to
                    // the combat band's positional difference.
                    if (registration.Motion.First is not { Sample.Frozen: true }
                        && registration.Motion.Second is not { Sample.Frozen: true })
                        speed = FiniteSpeed(registration.RelativeLinearVelocity);
                }
                speed ??= combat.Combat is { SecondStructure: not null } band
                    ? FiniteSpeed(FlightContactPatches.Vector(band.FirstStructure.Positional)
                        - FlightContactPatches.Vector(band.SecondStructure.Positional))
                    : null;
            } else {
                // Damage is the largest health change recorded for this structure, tick, event and
                // combat timestamp.
                if (combat.CombatTimestamp is long timestamp)
                    playerDamage = history.OfType<CombatHealthObservation>().Where(row =>
                        row.Structure == key && row.Tick == tick && row.Event == combat.Event
                        && row.CombatTimestamp == timestamp)
                        .Select(row => row.Damage).Max();
                // The contact is taken at the combat tick or the tick before; failing that, the
                // newest earlier enter contact with points in the window is used.
                var contact = MatchPlayerContact(key, tick, oldest)
                    ?? history.OfType<ContactObservation>().LastOrDefault(row =>
                        row.Structure == key && row.Stamp.TimeSeconds >= oldest
                        && row.PhysicsTick < tick && row.Phase == "enter" && row.Points.Length > 0);
                var fixedStepNow = history.OfType<PhysicsSample>().LastOrDefault(row => row.Tick == tick);
                if (contact?.PhysicsTick is long contactTick) {
                    impact = PlayerImpact(contact, contactTick);
                    // The combat measurement is passed on only when the contact is on the combat
                    // tick itself, so velocities from different ticks are never mixed.
                    var contactStep = contactTick == tick
                        ? fixedStepNow
                        : history.OfType<PhysicsSample>().LastOrDefault(row => row.Tick == contactTick);
                    player = CapturePlayerBreakContact(key, contactTick, contact, impact,
                        contactStep, contactTick == tick ? combat.Combat : null);
                }
                // The contact's relative velocity is skipped when the structure-side sample is
                // frozen. The fallback subtracts the player's velocity, from the combat body or
                // the fixed-step sample, from the structure's positional velocity.
                if (contact?.Impact is not { Second.Sample.Frozen: true })
                    speed ??= FiniteSpeed(contact?.RelativeLinearVelocity);
                if (combat.Combat is { } measurement
                    && (measurement.PlayerPhysicsBody?.Positional
                        ?? fixedStepNow?.Physics.LinearVelocityWorld) is { } playerVelocity)
                    speed ??= FiniteSpeed(FlightContactPatches.Vector(measurement.FirstStructure.Positional)
                        - FlightContactPatches.Vector(playerVelocity));
                // Iron boots and jump evidence count only for an undamaged jump onto this
                // structure on the impact tick, and only after the last iron boots contact start.
                if (combat.Event == "jump_on_structure" && playerDamage is not > 0
                    && combat.Structure == key && tick == impactTick
                    && combat.Stamp.Sequence > ironBootsContactSequence) {
                    if (combat.IronBoots is { MatchesDirection: true } ironBootsEvidence)
                        ironBoots = ironBootsEvidence;
                    jump = combat.JumpDiagram;
                }
            }
        }

        // Counterpart and name are filled only for collisions. The name is Detail when the key is
        // the row's first structure and StructureName otherwise; player estimates are filled only
        // for non-collisions.
        return new BreakCandidate(combat.Stamp, combat.LastPhysicsTick, combat.Event,
            combat.Actor, collision ? counterpart : null,
            collision ? (observerFirst ? combat.Detail : combat.StructureName) : null,
            combat.CombatTimestamp,
            combat.Combat, impact, speed, null, ironBoots, jump, player,
            collision ? null : combat.PlayerContactEstimate, playerDamage, false,
            combat.HitScore);
    }

    /// <summary>
    /// Candidate contacts on tick or tick minus one are grouped per tick and pair. Each group keeps
    /// its best row, preferring usable motion, then a non-structure-side probe, then the latest
    /// sequence. Across groups, usable motion wins, then enter over stay, then the later tick, then
    /// the deepest penetration (the smallest minimum separation). With no rows the result is null.
    /// </summary>
    private ContactObservation MatchPlayerContact(StructureKey key, long tick, double oldest)
        => history.OfType<ContactObservation>()
            .Where(row => row.Structure == key && row.Stamp.TimeSeconds >= oldest
                && row.PhysicsTick >= tick - 1 && row.PhysicsTick <= tick
                && row.Points.Length > 0 && row.Phase is "enter" or "stay")
            .GroupBy(row => (row.PhysicsTick, row.Pair))
            .Select(pair => pair.MaxBy(row => (UsableObservedContact(row),
                !row.StructureSideProbe, row.Stamp.Sequence))!)
            .MaxBy(row => (UsableObservedContact(row), row.Phase == "enter",
                row.PhysicsTick, -row.Points.Min(point => point.Separation)));

    private static HudPlayerBreakContact CapturePlayerBreakContact(
        StructureKey key, long tick, ContactObservation contact, BreakImpact impact,
        PhysicsSample fixedStep, CombatMeasurement combat)
    {
        var measuredImpact = impact?.DisplayPoint;
        // The SDK point is the one at the measured display point. Without a measured point, it is
        // the finite point with the smallest separation.
        var sdkPoint = measuredImpact is not null
            ? contact.Points.FirstOrDefault(point => point.PointWorld == measuredImpact.PointWorld)
            : contact.Points.Where(point => FlightContactPatches.IsFinite(
                FlightContactPatches.Vector(point.PointWorld)))
                .MinBy(point => point.Separation);
        if (sdkPoint is null) return null;
        // A measured normal toward the counterpart is preferred; otherwise the SDK normal toward
        // the player is normalised.
        var normal = measuredImpact?.NormalTowardCounterpart
            ?? UnitContactNormal(FlightContactPatches.Vector(sdkPoint.NormalTowardPlayer));
        var relative = measuredImpact?.RelativeVelocityWorld;
        var closing = measuredImpact?.ClosingMetersPerSecond;
        // The flag starts from the impact's linear-estimate flag and is set whenever a whole-body
        // fallback velocity is used below.
        bool measuredNormals = impact?.LinearEstimate ?? false;
        // First fallback: the structure's relative linear velocity from the contact, with closing
        // speed as its dot product with the normal.
        if (relative is null && FlightContactPatches.StructureRelativeLinearVelocity(contact)
            is { } structureRelative) {
            relative = structureRelative;
            closing = normal is { } contactNormal
                ? Vector3.Dot(structureRelative, contactNormal) : null;
            measuredNormals = true;
        }
        // Second fallback: the combat's structure positional velocity minus the player sample's
        // velocity. It is used only when the other body is the structure collider's reference
        // body, the structure is not frozen and the player sample is usable on this tick.
        if (relative is null && combat is not null
            && contact.OtherBodyId is int otherBodyId
            && contact.Frames?.StructureCollider?.Definition?.Descriptor.ReferenceBodyId == otherBodyId
            && contact.Impact is not { Second.Sample.Frozen: true }
            && UsableImpact(contact.Impact?.First, contact.PlayerBodyId, tick, contact.Stamp, false)) {
            var vector = FlightContactPatches.Vector(combat.FirstStructure.Positional)
                - FlightContactPatches.Vector(contact.Impact.First.Sample.Body.LinearVelocityWorld);
            if (FiniteSpeed(vector) is not null) {
                relative = vector;
                closing = normal is { } unitNormal ? Vector3.Dot(vector, unitNormal) : null;
                measuredNormals = true;
            }
        }
        HudContactPlacement placement = null;
        HudContactPatch patch = null;
        // Placement and patch need a body frame from the fixed-step sample; without one, both stay
        // null.
        if (fixedStep is not null && HudBodyFrame.From(fixedStep.Physics) is { } frame) {
            var structureCollider = contact.Frames is null ? null : HudStructureCollider.Resolve(
                key, contact.Pair, contact.Stamp.Segment, tick, contact.Frames, null, null);
            var playerCollider = HudPlayerCollider.Build(
                contact.Pair, contact.Stamp.Segment, contact.PlayerBodyId, contact.Frames,
                contact.Frames?.PlayerBody?.WorldPose);
            placement = structureCollider?.Place(frame, playerCollider, tick)
                ?? new HudContactPlacement(frame, playerCollider, null, null);
            patch = FlightContactPatches.Build(new ContactGeometry[] { sdkPoint }, frame)[0];
            // Rotating by the conjugate of the yaw takes the world normal into the body's yaw
            // frame.
            if (normal is { } localNormal)
                patch = patch with { BodyNormal = Vector3.Transform(
                    localNormal, Quaternion.Conjugate(frame.Yaw)) };
        }
        // The contact centre is the placed box, then the placed mesh, then the structure's world
        // centre, then the SDK point; a non-finite result falls back to the SDK point.
        var resolved = placement?.Box?.Center
            ?? placement?.Mesh?.Center
            ?? FlightContactPatches.Vector(contact.Frames?.StructureCenterWorld ?? sdkPoint.PointWorld);
        return new HudPlayerBreakContact(
            placement, patch, FlightContactPatches.IsFinite(resolved)
                ? resolved
                : FlightContactPatches.Vector(sdkPoint.PointWorld),
            relative, closing, measuredNormals, false,
            contact.Pair.PlayerColliderId, normal);
    }

    private static BreakImpact PlayerImpact(ContactObservation contact, long tick)
    {
        // Without the other body's id there is nothing to measure against. The structure side
        // (Impact.Second) is measured as the breaking body against the player (Impact.First),
        // whose normals already point toward the player.
        if (contact.OtherBodyId is not int otherId) return null;
        return MeasureImpact(contact.Stamp, tick,
            contact.StructureSideProbe ? "structure_collision_callback" : "collision_callback",
            otherId, contact.PlayerBodyId, false, true, contact.Impact?.Second, contact.Impact?.First,
            contact.ReportedPointCount,
            contact.Points.Select(point => new ImpactPoint(
                point.PointWorld, point.NormalTowardPlayer, point.Separation)),
            false, null, false, FlightContactPatches.StructureRelativeLinearVelocity(contact));
    }

    private StructureImpactObservation MatchRegistration(
        GameplayObservation combat, StructureKey key, StructureKey? counterpart, long tick, double oldest)
    {
        // Only a distinct counterpart can match. Taking two rows separates a unique registration
        // from an ambiguous one, and both ambiguity and absence give null.
        if (counterpart is not { } peer || peer == key) return null;
        var hits = history.OfType<StructureImpactObservation>().Where(row =>
            row.Environment is null && row.Stamp.TimeSeconds >= oldest
            && row.Stamp.Sequence < combat.Stamp.Sequence && row.PhysicsTick == tick
            && (row.First.Structure == key && row.Second.Structure == peer
                || row.Second.Structure == key && row.First.Structure == peer)).Take(2).ToArray();
        return hits.Length == 1 ? hits[0] : null;
    }

    private static BreakImpact StructureImpact(
        GameplayObservation combat, StructureKey key, long tick, StructureImpactObservation registration)
    {
        // The registration is reoriented so the destroyed structure is the observer, and both
        // bodies need ids.
        bool first = registration.First.Structure == key;
        var observer = first ? registration.First : registration.Second;
        var counterpart = first ? registration.Second : registration.First;
        if (observer.BodyId is not int observerBody || counterpart.BodyId is not int counterpartBody)
            return null;
        Vector3? relative = null;
        if (combat.Combat is { SecondStructure: not null } bandPair)
        {
            var vector = FlightContactPatches.Vector(bandPair.FirstStructure.Positional)
                - FlightContactPatches.Vector(bandPair.SecondStructure.Positional);
            // The band difference is first-minus-second of the combat row, so it is negated when
            // the key is the row's second structure.
            relative = combat.Structure == key ? vector : -vector;
        }
        // Normals are known only under the "toward_first" convention. They are negated when the
        // observer is first, so that they point toward the counterpart.
        return MeasureImpact(registration.Stamp, tick, registration.Motion.ObservationPhase,
            observerBody, counterpartBody, true,
            registration.NormalConvention == "toward_first",
            first ? registration.Motion.First : registration.Motion.Second,
            first ? registration.Motion.Second : registration.Motion.First,
            registration.ReportedPointCount, registration.Points, first,
            combat.Combat?.CollisionPoint, false, relative);
    }

    /// <summary>
    /// A hit is a wall when every point's normal is nonzero and its Y part is below 0.5 in
    /// magnitude; for example (0, 0.3, 0.95) qualifies and (0, 0.8, 0.6) does not. A hit with no
    /// points is never a wall.
    /// </summary>
    private static bool IsWall(StructureImpactObservation hit)
        => hit.Points is { Length: > 0 } && hit.Points.All(point =>
            MathF.Abs(point.NormalWorld.Y) < 0.5f
            && FlightContactPatches.Vector(point.NormalWorld).LengthSquared() > 1e-8f);

    private static BreakCandidate EnvironmentCandidate(StructureImpactObservation hit)
    {
        string method = IsWall(hit) ? "map wall" : "map surface";
        BreakImpact impact = null;
        // The environment side is treated as the counterpart. Its static flag decides whether a
        // counterpart sample is needed for point motion.
        if (hit.PhysicsTick is long tick && hit.First.BodyId is int active)
            impact = MeasureImpact(hit.Stamp, tick, hit.Motion.ObservationPhase,
                active, hit.Second.BodyId, false, hit.NormalConvention == "toward_first",
                hit.Motion.First, hit.Motion.Second, hit.ReportedPointCount, hit.Points,
                true, null, hit.Environment.StaticCollider, null);
        // A frozen active body gives no speed.
        float? speed = hit.Motion.First is not { Sample.Frozen: true }
            ? FiniteSpeed(hit.RelativeLinearVelocity) : null;
        return new BreakCandidate(hit.Stamp, hit.PhysicsTick, "environment_collision", null, null,
            hit.Second.Name, null, null, impact, speed, method, null);
    }

    private static Vector3? UnitContactNormal(Vector3 normal)
    {
        float length = normal.LengthSquared();
        // Squared length must exceed 1e-8, so the length must exceed 1e-4; for example (0, 3, 4)
        // becomes (0, 0.6, 0.8).
        return float.IsFinite(length) && length > 1e-8f ? normal / MathF.Sqrt(length) : null;
    }

    private static float? FiniteSpeed(Vec3? velocity)
        => velocity is { } vector
            ? FiniteSpeed(FlightContactPatches.Vector(vector)) : null;

    private static float? FiniteSpeed(Vector3 velocity)
    {
        float speed = velocity.Length();
        // NaN or infinite lengths give null, so callers can chain fallbacks with ??=.
        return float.IsFinite(speed) ? speed : null;
    }

    /// <summary>
    /// Rigid-body point velocity is the linear velocity plus angular velocity crossed with the
    /// offset from the centre of mass. With v = (1,0,0), ω = (0,0,2) and an offset of (1,0,0), this
    /// gives (1,2,0).
    /// </summary>
    private static Vector3 PointVelocity(BodyKinematics body, Vector3 point)
        => FlightContactPatches.Vector(body.LinearVelocityWorld)
            + Vector3.Cross(FlightContactPatches.Vector(body.AngularVelocityWorld),
                point - FlightContactPatches.Vector(body.WorldCenterOfMass));

    /// <summary>
    /// Measures a break impact at each reported point. Point motion needs a usable breaking sample
    /// and, unless the counterpart is static, a usable counterpart sample; without it the
    /// precomputed relative velocity stands for every point and the impact is a linear estimate.
    /// Normals are turned toward the counterpart when negateNormal is set. With neither point
    /// motion nor a relative velocity, or with no finite point, there is no impact.
    /// </summary>
    private static BreakImpact MeasureImpact(TraceStamp stamp, long tick, string phase,
        int breakingId, int? counterpartId, bool counterpartIsStructure, bool normalKnown,
        AgedMotionSample breaking, AgedMotionSample other, int reportedPointCount,
        IEnumerable<ImpactPoint> points, bool negateNormal, Vec3? gameContactPoint,
        bool staticCounterpart, Vector3? linearRelative)
    {
        // A static counterpart needs no sample; otherwise the counterpart must have an id and a
        // usable sample, with the frozen rule chosen by whether it is a structure.
        bool hasPointMotion = UsableImpact(breaking, breakingId, tick, stamp, true)
            && (staticCounterpart || counterpartId is int otherId
                && UsableImpact(other, otherId, tick, stamp, counterpartIsStructure));
        if (!hasPointMotion && linearRelative is null) return null;
        var measurement = new PointImpactMeasurement
        {
            hasPointMotion = hasPointMotion,
            breaking = breaking,
            staticCounterpart = staticCounterpart,
            other = other,
            linearRelative = linearRelative,
            normalKnown = normalKnown,
            negateNormal = negateNormal,
        };
        var speeds = new List<ImpactSpeed>();
        Vec3? firstNormal = null;
        // Points with non-finite positions or speeds are skipped rather than failing the whole
        // impact.
        foreach (var point in points ?? [])
        {
            firstNormal ??= point.NormalWorld;
            if (PointImpact(point.PointWorld, point.NormalWorld, ref measurement) is { } speed)
                speeds.Add(speed);
        }
        // The game's own contact point takes the normal of the first reported point.
        var gameSpeed = gameContactPoint is { } gamePoint
            ? PointImpact(gamePoint, firstNormal ?? default, ref measurement) : null;
        // Sample ages are reported only when point motion was used, and the counterpart's age only
        // when it is not static; the final flag marks a linear estimate.
        if (speeds.Count == 0 && gameSpeed is null) return null;
        return new BreakImpact(stamp, tick, phase, breakingId, counterpartId, reportedPointCount,
            hasPointMotion ? breaking.AgeSeconds : null,
            hasPointMotion && !staticCounterpart ? other.AgeSeconds : null,
            speeds.ToArray(), gameSpeed, !hasPointMotion);
    }

    private static ImpactSpeed PointImpact(
        Vec3 worldPoint, Vec3 worldNormal, ref PointImpactMeasurement measurement)
    {
        var point = FlightContactPatches.Vector(worldPoint);
        if (!FlightContactPatches.IsFinite(point)) return null;
        // With point motion, the velocity is the breaking body's point velocity minus the
        // counterpart's, or minus zero for a static one; otherwise the shared relative velocity
        // stands in.
        var linear = measurement.hasPointMotion
            ? PointVelocity(measurement.breaking.Sample.Body, point)
                - (measurement.staticCounterpart ? Vector3.Zero
                    : PointVelocity(measurement.other.Sample.Body, point))
            : measurement.linearRelative!.Value;
        if (FiniteSpeed(linear) is not { } speed) return null;
        var normalVector = FlightContactPatches.Vector(worldNormal);
        // The normal speed is present only when the convention is known and the normal has usable
        // length; a zero default normal therefore yields no normal speed.
        var worldNormalVector = measurement.normalKnown
            ? UnitContactNormal(measurement.negateNormal ? -normalVector : normalVector) : null;
        float? normal = worldNormalVector is { } unit ? Vector3.Dot(linear, unit) : null;
        return new ImpactSpeed(worldPoint, speed, normal, linear, worldNormalVector);
    }

    private static bool UsableImpact(AgedMotionSample motion, int id, long tick,
        TraceStamp stamp, bool structure)
        => motion is { SameFixedStep: true, AgeSeconds: >= 0 and <= MaxSampleAgeSeconds }
            && Usable(motion.Sample, id, tick, stamp, structure);

    private static bool Usable(FixedMotionSample sample, int id, long tick,
        TraceStamp stamp, bool structure)
    {
        // Body id, segment, tick and FixedUpdate mode must all match. Structures must be
        // explicitly unfrozen, so an unknown frozen state fails, while other bodies fail only when
        // explicitly frozen.
        if (sample is null || sample.Body.BodyId != id || sample.Segment != stamp.Segment
            || sample.Tick != tick || sample.SimulationMode != "FixedUpdate"
            || (structure ? sample.Frozen != false : sample.Frozen == true)) return false;
        // Age is recomputed against the record's stamp; a sample from the future or older than 0.1
        // s is rejected.
        var age = stamp.TimeSeconds - sample.SampleSeconds;
        return age >= 0 && age <= MaxSampleAgeSeconds;
    }

    internal static bool UsableObservedContact(ContactObservation row)
        => FlightContactPatches.StructureRelativeLinearVelocity(row) is not null
            || row.Impact is { First.SameFixedStep: true, Second.SameFixedStep: true };

    [StructLayout(LayoutKind.Auto)]
    private struct PointImpactMeasurement
    {
        public bool hasPointMotion;
        public AgedMotionSample breaking;
        public bool staticCounterpart;
        public AgedMotionSample other;
        public Vector3? linearRelative;
        public bool normalKnown;
        public bool negateNormal;
    }
}
