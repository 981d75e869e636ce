using System.Numerics;
using RumbleFlightTrainer.Probe;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudState
{
    /// <summary>
    /// Impulses are kept for the last 4 physics ticks and every sum is divided by 4, giving a
    /// per-tick average. A sample is dropped once its tick is at or below the current tick minus 4,
    /// so at tick 100 only ticks 97 to 100 count.
    /// </summary>
    private const int ImpulseWindowTicks = 4;
    /// <summary>
    /// Only this share of an upward capsule impulse stays in the per-pair figure. For Y = 8,
    /// diagnosticMs is 8 × 0.75 = 6, so the pair shows 2 while the touching total keeps the full 8.
    /// </summary>
    private const float CapsuleSupportFraction = 0.25f;

    internal const float DefaultContactHoldSeconds = 5f;

    private readonly int physicsBodyId;
    private readonly Dictionary<StructureKey, Structure> structures = new();
    private readonly Dictionary<ContactKey, StructureKey> activePairs = new();
    private readonly Dictionary<int, int> endedGenerations = new();
    private readonly HashSet<(ContactKey Contact, StructureKey Structure, long Tick)> measuredTicks = new();
    private readonly List<HudBreak> breaks = new();
    private readonly Queue<(long Tick, Vector3 Impulse)> gravityImpulses = new(ImpulseWindowTicks);
    private double contactHoldSeconds;
    private HudInstrumentInputs instrumentInputs;
    private PhysicsSample? step;
    private Quaternion bodyYaw = Quaternion.Identity;
    private int? segment;
    private bool observerAvailable = true;
    private int touchingCount;
    private int? instrumentHeadsetId;
    private HudMotionSample? instrumentMotion;

    public FlightHudState(
        int physicsBodyId,
        double contactHoldSeconds = DefaultContactHoldSeconds,
        HudInstrumentInputs instrumentInputs = HudInstrumentInputs.None)
    {
        this.physicsBodyId = physicsBodyId;
        ApplySettings(contactHoldSeconds, instrumentInputs);
    }

    public void ApplySettings(double contactHoldSeconds, HudInstrumentInputs instrumentInputs)
    {
        // A NaN, infinite or negative hold falls back to 5 seconds. A hold of zero is kept, so
        // losses and breaks disappear on the next Read.
        this.contactHoldSeconds = double.IsFinite(contactHoldSeconds) && contactHoldSeconds >= 0
            ? contactHoldSeconds
            : DefaultContactHoldSeconds;
        // Changing the input flags drops the captured motion and headset, so a sample taken under
        // the old flags is never shown.
        if (this.instrumentInputs != instrumentInputs)
        {
            instrumentMotion = null;
            instrumentHeadsetId = null;
        }
        this.instrumentInputs = instrumentInputs;
    }

    /// <summary>
    /// Returns true only when the headset changes. Any change discards the motion sample tied to
    /// the previous one.
    /// </summary>
    public bool ObserveInstrumentHeadset(int? instanceId)
    {
        if (instrumentHeadsetId == instanceId)
        {
            return false;
        }
        instrumentHeadsetId = instanceId;
        instrumentMotion = null;
        return true;
    }

    public void Observe(TraceRecord observation)
    {
        // A new segment clears all live state. Ended generations and the observed headset are not
        // cleared, so a retired structure instance stays blocked across segments.
        if (segment != observation.Stamp.Segment)
        {
            Reset(observation.Stamp.Segment);
        }

        if (observation is PhysicsSample currentStep)
        {
            ObserveGravity(currentStep);
            step = currentStep;
            // Motion is captured only when the flag is set and a headset has been observed.
            if ((instrumentInputs & HudInstrumentInputs.PlayerMotion) != 0 &&
                instrumentHeadsetId is not null)
            {
                instrumentMotion = new HudMotionSample(
                    currentStep.Tick,
                    currentStep.Stamp,
                    currentStep.Physics.BodyWorldPose,
                    currentStep.Physics.LinearVelocityWorld);
            }
            bodyYaw = FlightContactPatches.Yaw(currentStep.Physics.BodyWorldPose.Rotation)
                ?? Quaternion.Identity;
            // Missing telemetry counts as the observer being unavailable.
            observerAvailable = currentStep.StructureTelemetry?.ContactObserverAvailable == true;
            // Uses the same window as the impulse queues, so a repeated report for a tick still
            // inside the window is not counted twice.
            measuredTicks.RemoveWhere(measured => measured.Tick <= currentStep.Tick - ImpulseWindowTicks);
            ConfirmContinuingLife(currentStep);
        }
        else if (observation is ContactObservation { Structure: { } contactStructure } contact &&
                 !contact.StructureSideProbe)
        {
            ObserveContact(contact, contactStructure);
        }
        else if (observation is GameplayObservation
                 {
                     Event: "structure_destroyed" or "structure_pool_return",
                     Structure: { } endedStructure
                 } end)
        {
            EndStructure(endedStructure, end);
        }
    }

    public FlightHudFrame Read(
        double now,
        IReadOnlyDictionary<StructureKey, List<HudNearbyCollider>>? nearby = null)
    {
        var projected = new List<HudStructureFrame>(structures.Count);
        var touchingForce = Vector3.Zero;
        var projectedForce = Vector3.Zero;
        var measuredPatches = 0;
        var diagnosticOnly = false;
        long? latestGeometryTick = null;

        foreach (var (key, record) in structures)
        {
            // Ended structures get no nearby colliders, even if the caller still lists them.
            var nearbyColliders = nearby is not null && !HasEnded(key)
                ? nearby.GetValueOrDefault(key)
                : null;
            // A loss is shown for the hold time and then cleared. A structure with no pairs and no
            // loss is then removed.
            if (record.Loss is { } loss && now >= loss.TimeSeconds + contactHoldSeconds)
            {
                record.Loss = null;
            }
            if (record.Pairs.Count == 0 && record.Loss is null)
            {
                // Removing the current entry while enumerating a Dictionary is permitted from .NET
                // Core 3.0 on. Adding an entry here would throw.
                structures.Remove(key);
                continue;
            }
            var geometry = new HudPairFrame[record.Pairs.Count];
            var index = 0;
            var structureForce = Vector3.Zero;
            var hasMeasured = false;
            var hasDiagnosticOnly = false;
            foreach (var pair in record.Pairs.Values)
            {
                // With no physics sample yet, nothing expires.
                ExpireImpulses(pair, step?.Tick);
                var impulse = Vector3.Zero;
                var observedDiagnosticMs = 0f;
                foreach (var observed in pair.Impulses)
                {
                    impulse += observed.Impulse;
                    observedDiagnosticMs += observed.DiagnosticMs;
                }
                touchingForce += impulse;
                // The touching total above keeps the full impulse. Only the per-pair and
                // per-structure figures lose the diagnostic share.
                impulse.Y -= observedDiagnosticMs;
                var hasImpulses = pair.Impulses.Count > 0;
                // Always divided by the full window, even when fewer ticks are present. A single
                // (0, 8, 0) impulse reads as (0, 2, 0).
                geometry[index++] = new HudPairFrame(pair.Geometry, impulse / ImpulseWindowTicks, hasImpulses);
                structureForce += impulse;
                hasMeasured |= hasImpulses;
                // Set when any pair of this structure has no impulse left in the window.
                hasDiagnosticOnly |= !hasImpulses;
                if (pair.Geometry.Tick is { } tick && (latestGeometryTick is null || tick > latestGeometryTick))
                {
                    latestGeometryTick = tick;
                }
            }
            projectedForce += structureForce;
            measuredPatches += hasMeasured ? 1 : 0;
            diagnosticOnly |= hasDiagnosticOnly;
            projected.Add(new HudStructureFrame(
                key,
                geometry,
                structureForce / ImpulseWindowTicks,
                hasMeasured,
                hasDiagnosticOnly,
                record.Loss is { } currentLoss ? [currentLoss] : [],
                nearbyColliders));
        }

        // Nearby structures with no tracked contact still get a frame, with no geometry and zero
        // force.
        if (nearby is not null)
        {
            foreach (var (key, colliders) in nearby)
            {
                if (!structures.ContainsKey(key) && !HasEnded(key))
                {
                    projected.Add(new HudStructureFrame(
                        key,
                        [],
                        Vector3.Zero,
                        HasImpulse: false,
                        PartialImpulse: false,
                        [],
                        colliders));
                }
            }
        }

        breaks.RemoveAll(broken => now >= broken.TimeSeconds + contactHoldSeconds);
        var gravityForce = Vector3.Zero;
        // Gravity is added only while the latest sample is airborne. With no sample it is left
        // out.
        if (step?.Physics.Grounded == false)
        {
            foreach (var measured in gravityImpulses)
            {
                gravityForce += measured.Impulse;
            }
        }
        return new FlightHudFrame(
            bodyYaw,
            touchingForce / ImpulseWindowTicks,
            projected.ToArray(),
            touchingCount,
            measuredPatches,
            diagnosticOnly,
            observerAvailable,
            latestGeometryTick,
            breaks.ToArray(),
            (projectedForce + gravityForce) / ImpulseWindowTicks,
            gravityForce / ImpulseWindowTicks)
        {
            Motion = instrumentMotion is { } motion && motion.IsFresh(now) ? motion : null,
        };
    }

    private void ObserveGravity(PhysicsSample sample)
    {
        while (gravityImpulses.TryPeek(out var oldest) && oldest.Tick <= sample.Tick - ImpulseWindowTicks)
        {
            gravityImpulses.Dequeue();
        }
        // The LengthSquared check rejects NaN and overflowing components in one test.
        if (sample.Physics is { Grounded: false, GravityImpulseWorld: { } vector } &&
            new Vector3(vector.X, vector.Y, vector.Z) is var impulse &&
            float.IsFinite(impulse.LengthSquared()))
        {
            gravityImpulses.Enqueue((sample.Tick, impulse));
        }
    }

    private void Reset(int newSegment)
    {
        structures.Clear();
        activePairs.Clear();
        measuredTicks.Clear();
        gravityImpulses.Clear();
        step = null;
        instrumentMotion = null;
        bodyYaw = Quaternion.Identity;
        touchingCount = 0;
        breaks.Clear();
        segment = newSegment;
        observerAvailable = true;
    }

    private void ObserveContact(ContactObservation contact, StructureKey key)
    {
        // A contact without its own tick falls back to the latest sample's tick, then to 0.
        var contactTick = contact.PhysicsTick ?? step?.Tick ?? 0;
        var hasActiveStructure = activePairs.TryGetValue(contact.Pair, out var activeStructure);
        // An exit counts only if the pair is still active on this same structure. A late exit for
        // a structure the pair has since moved to is ignored.
        if (contact.Phase is "exit" or "interrupted")
        {
            if (hasActiveStructure && activeStructure == key)
            {
                var lossKind = contact.Phase == "exit" ? HudLossKind.Exited : HudLossKind.SignalLost;
                EndPair(key, contact.Pair, contactTick, contact.Stamp.TimeSeconds, lossKind);
            }
            return;
        }

        if (contact.Phase is not ("enter" or "stay"))
        {
            return;
        }

        // Contacts for an ended or older generation are ignored.
        if (HasEnded(key))
        {
            return;
        }

        if (hasActiveStructure && activeStructure != key)
        {
            // The exit was lost, leaving stale geometry on a recycled row.
            EndPair(activeStructure, contact.Pair, contactTick, contact.Stamp.TimeSeconds, HudLossKind.SignalLost);
        }

        var pair = BeginContact(key, contact.Pair);
        // A report with no points keeps the pair's previous geometry.
        if (contact.Points.Length > 0)
        {
            pair.Geometry = BuildGeometry(
                key,
                contact.Pair,
                contact.Stamp.Segment,
                contact.GeometryTick,
                contact.PlayerBodyId,
                contact.Points,
                contact.Frames,
                SameStep(contact.Impact?.First),
                SameStep(contact.Impact?.Second),
                step);
        }
        if (contact.PhysicsTick is { } physicsTick &&
            FlightContactPatches.PlayerImpulse(contact) is { } playerImpulse)
        {
            var measurement = (contact.Pair, key, physicsTick);
            // The key includes the structure, so the same pair and tick on a recycled structure is
            // measured again.
            if (measuredTicks.Add(measurement))
            {
                // Expiring against the contact's own tick keeps the queue within the window before
                // adding.
                ExpireImpulses(pair, physicsTick);
                // The correction applies only to upward impulses on the tracked body's capsule,
                // measured in the current step, and only when that step asks for it.
                var capsuleSupports = playerImpulse.Y > 0 &&
                    contact.PlayerBodyId == physicsBodyId &&
                    contact.PlayerHitbox == "capsule" &&
                    step?.Tick == physicsTick &&
                    step.Physics.UseCapsuleSupportCorrection;
                var diagnosticMs = capsuleSupports
                    ? playerImpulse.Y * (1f - CapsuleSupportFraction)
                    : 0f;
                pair.Impulses.Enqueue((physicsTick, playerImpulse, diagnosticMs));
            }
        }
    }

    private Pair BeginContact(StructureKey key, ContactKey contact)
    {
        if (!structures.TryGetValue(key, out var record))
        {
            structures[key] = record = new Structure();
        }
        if (record.Pairs.TryGetValue(contact, out var pair))
        {
            return pair;
        }

        // The first pair on a structure counts as a new touch and drops ending state left from an
        // earlier separation.
        if (record.Pairs.Count == 0)
        {
            touchingCount++;
            record.EndTick = null;
            record.EndingContacts.Clear();
        }
        activePairs[contact] = key;
        return record.Pairs[contact] = new Pair(contact);
    }

    private void EndPair(
        StructureKey key,
        ContactKey contact,
        long endTick,
        double now,
        HudLossKind kind)
    {
        var record = structures[key];
        var pair = record.Pairs[contact];
        // Geometry of pairs ending on the same tick is gathered into one loss. If A ends at tick
        // 99 and B at tick 100, the loss shows only B.
        if (record.EndTick != endTick)
        {
            record.EndTick = endTick;
            record.EndingContacts.Clear();
        }
        record.EndingContacts.Add(pair.Geometry);
        record.Pairs.Remove(contact);
        activePairs.Remove(contact);

        if (record.Pairs.Count > 0)
        {
            return;
        }

        // The count and the loss change only when the last pair leaves.
        touchingCount--;
        record.Loss = new HudLossMark(
            record.EndingContacts.ToArray(),
            kind,
            now,
            Break: null);
        record.EndingContacts.Clear();
    }

    private void EndStructure(StructureKey key, GameplayObservation end)
    {
        // The highest ended generation is kept. With generation 3 ended, generations 2 and 3 are
        // rejected and 4 is accepted.
        endedGenerations[key.InstanceId] = Math.Max(
            key.PoolGeneration,
            endedGenerations.GetValueOrDefault(key.InstanceId));
        var destroyed = end.Event == "structure_destroyed";
        var broken = destroyed
            ? new HudBreak(key, end.StructureName, end.Break, end.Stamp.TimeSeconds)
            : null;
        if (broken is not null)
        {
            breaks.Add(broken);
        }

        if (!structures.TryGetValue(key, out var record))
        {
            return;
        }

        // Copied first because EndPair removes entries from Pairs.
        foreach (var contact in record.Pairs.Keys.ToArray())
        {
            EndPair(
                key,
                contact,
                end.LastPhysicsTick ?? step?.Tick ?? 0,
                end.Stamp.TimeSeconds,
                destroyed ? HudLossKind.Destroyed : HudLossKind.SignalLost);
        }
        // A loss still within its hold becomes a break, and its time restarts from the break.
        if (broken is not null &&
            record.Loss is { } loss &&
            end.Stamp.TimeSeconds - loss.TimeSeconds < contactHoldSeconds)
        {
            record.Loss = loss with
            {
                Kind = HudLossKind.Broken,
                Break = broken,
                TimeSeconds = end.Stamp.TimeSeconds,
            };
        }
    }

    private bool HasEnded(StructureKey key)
    {
        return endedGenerations.TryGetValue(key.InstanceId, out var generation) &&
            key.PoolGeneration <= generation;
    }

    private void ConfirmContinuingLife(PhysicsSample sample)
    {
        if (sample.StructureTelemetry is not { } snapshot)
        {
            return;
        }
        foreach (var structure in snapshot.Structures)
        {
            // An exit becomes SeparatedIntact once telemetry lists the structure on a tick after
            // the exit.
            if (!structures.TryGetValue(structure.Key, out var record) ||
                record.Loss is not { } loss ||
                loss.Kind != HudLossKind.Exited ||
                record.EndTick is not { } endTick ||
                sample.Tick <= endTick)
            {
                continue;
            }
            record.Loss = loss with { Kind = HudLossKind.SeparatedIntact };
        }
    }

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
        // MainBodyAt yields a body only for a sample of the same tick and segment, so the sample
        // is non-null below whenever the body is.
        var mainBody = receiverId == physicsBodyId || frames is not null
            ? MainBodyAt(targetSegment, tick, sample)
            : null;
        var patches = FlightContactPatches.Build(points, mainBody);
        HudContactPlacement? placement = null;
        if (mainBody is { } body && tick is not null && points.Length > 0)
        {
            var worldPose = receiverId == physicsBodyId
                ? sample!.Physics.BodyWorldPose as Pose?
                : null;
            // Pose preference is the tracked body's own sample, then a receiver sample from the
            // same step, then the live frame body.
            if (worldPose is null && receiverMotion is not null &&
                receiverMotion.Tick == tick && receiverMotion.Segment == targetSegment &&
                receiverMotion.Body.BodyId == receiverId)
            {
                worldPose = receiverMotion.Body.WorldPose;
            }
            worldPose ??= frames?.PlayerBody is { } liveBody && liveBody.BodyId == receiverId
                ? liveBody.WorldPose
                : null;
            var player = HudPlayerCollider.Build(
                pair,
                targetSegment,
                receiverId,
                frames,
                worldPose);
            var structure = frames is null
                ? null
                : HudStructureCollider.Resolve(
                    key,
                    pair,
                    targetSegment,
                    tick,
                    frames,
                    structureMotion,
                    sample);
            // Without a resolvable structure collider, placement keeps only the body and player.
            placement = structure?.Place(body, player, tick)
                ?? new HudContactPlacement(body, player, null, null);
        }
        return new HudPairGeometry(pair, tick, patches, placement);
    }

    private static FixedMotionSample? SameStep(AgedMotionSample? motion)
    {
        return motion is not null && motion.SameFixedStep ? motion.Sample : null;
    }

    private static HudBodyFrame? MainBodyAt(int targetSegment, long? geometryTick, PhysicsSample? sample)
    {
        return sample is not null && sample.Tick == geometryTick && sample.Stamp.Segment == targetSegment
            ? HudBodyFrame.From(sample.Physics)
            : null;
    }

    private static void ExpireImpulses(Pair pair, long? currentTick)
    {
        if (currentTick is not { } tick)
        {
            return;
        }
        while (pair.Impulses.TryPeek(out var impulse) &&
               impulse.Tick <= tick - ImpulseWindowTicks)
        {
            pair.Impulses.Dequeue();
        }
    }

    private sealed partial class Structure
    {
        public Dictionary<ContactKey, Pair> Pairs { get; } = new();
        public List<HudPairGeometry> EndingContacts { get; } = new();
        public HudLossMark? Loss { get; set; }

        public long? EndTick { get; set; }
    }

    private sealed partial class Pair
    {
        public Queue<(long Tick, Vector3 Impulse, float DiagnosticMs)> Impulses { get; } = new(ImpulseWindowTicks);

        public Pair(ContactKey contact)
        {
            Geometry = new HudPairGeometry(contact, null, [], null);
        }

        public HudPairGeometry Geometry { get; set; }
    }
}

internal static partial class FlightMeshContours
{
    // One sample per 360 / 32 degrees on each orthogonal local contour.
    private const int SamplesPerSection = 32;

    /// <summary>
    /// Each entry is (across, up, normal). The section lies in the across/up plane.
    /// </summary>
#if REPEATED_COPY // built from FlightMeshContours.cs
    private static readonly (Vector3 X, Vector3 Y, Vector3 Z)[] Planes =
    [
        (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ),
        (Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX),
        (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY),
    ];
#endif

    public static Vec3[][] Sample(
        MeshLocalBounds bounds,
        Func<Vector3, Vector3, Vector3?> raycast)
    {
        var center = FlightContactPatches.Vector(bounds.Center);
        var size = FlightContactPatches.Vector(bounds.Size);
        // Non-finite or negative bounds yield no contours. Zero-size axes are allowed.
        if (!FlightContactPatches.IsFinite(center) || !FlightContactPatches.IsFinite(size) ||
            size.X < 0 || size.Y < 0 || size.Z < 0)
        {
            return [];
        }
        // Every ray starts at least a full size away along each axis, outside the bounds, and is
        // cast toward the section centre.
        var reach = size + new Vector3(0.05f);
        // Ties favour X, then Y.
        var shortest = size.X <= size.Y && size.X <= size.Z
            ? Vector3.UnitX
            : size.Y <= size.Z ? Vector3.UnitY : Vector3.UnitZ;
        var thickness = Vector3.Dot(size, shortest);
        // A part is thin when its shortest side is under 35% of its longest. For size (2, 0.4, 1),
        // Y is 0.4 < 0.7, so the offset is 0.12.
        var offset = thickness < 0.35f * MathF.Max(size.X, MathF.Max(size.Y, size.Z))
            ? thickness * 0.3f
            : 0f;
        // Three planes plus one extra when the thin plane is split into two.
        var contours = new List<Vec3[]>(Planes.Length + 1);

        void AddSection(Vector3 section, Vector3 across, Vector3 up)
        {
            // One extra entry repeats the first point to close the loop.
            var contour = new Vec3[SamplesPerSection + 1];
            for (var index = 0; index < SamplesPerSection; index++)
            {
                var angle = index * MathF.Tau / SamplesPerSection;
                var direction = MathF.Cos(angle) * across + MathF.Sin(angle) * up;
                var origin = section + reach * direction;
                // A single miss or non-finite hit drops the whole contour rather than leaving a
                // gap.
                if (raycast(origin, section) is not { } hit || !FlightContactPatches.IsFinite(hit))
                {
                    return;
                }
                contour[index] = new Vec3(hit.X, hit.Y, hit.Z);
            }
            contour[^1] = contour[0];
            contours.Add(contour);
        }

        foreach (var (across, up, normal) in Planes)
        {
            if (normal == shortest && offset > 0)
            {
                AddSection(center + normal * offset, across, up);
                AddSection(center - normal * offset, across, up);
            }
            else
            {
                AddSection(center, across, up);
            }
        }
        return contours.ToArray();
    }
}
