/*
 * Samples the player's contacts with movable structures to keep a slip-ball marker and a
 * per-physics-step support total, and reads both back for the HUD. SampleSlipBall first passes
 * each contact to AccumulateSlipBallSupport, which sums player impulses for the current tick and
 * closes the previous tick through FinishSlipBallSupportStep. ReadSlipBallSupport closes a step
 * once the session's last physics tick has reached it. SampleSlipBall stores its chosen contact in
 * slipBallTarget, which ReadSlipBall checks against the live contacts and clears once the display
 * expires. The hit-warning helpers project a structure's motion relative to the player and add its
 * key to hudHitWarnings only on a projected hit that also passes the score check.
 */
using System;
using System.Collections.Generic;
using Il2CppRUMBLE.MoveSystem;
using UnityEngine;
using UnityEngine.Events;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    /// <summary>
    /// Mutable per-structure state beside a fixed structure, key and name; ReadHoldTarget reads
    /// HoldDrives, FlickDrive and FlickDriveSeconds from it.
    /// </summary>
    private sealed partial class Tracked
    {
        /// <summary>
        /// StepElapsed is compared with the caller's current time in ReadHoldTarget, so it holds a
        /// timestamp on the same clock; FixedTime is not used there.
        /// </summary>
        public Dictionary<nint, (ModifierDrive Drive, double FixedTime, double StepElapsed)> HoldDrives { get; } = [];

#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public Tracked(Structure structure, StructureKey key, string name, long until)
        {
            Structure = structure;
            Key = key;
            Name = name;
            Until = until;
        }
#endif

#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public Structure Structure { get; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public StructureKey Key { get; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public string Name { get; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public long Until { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public bool CombatOnly { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public bool LocalModifierObserved { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public HudModifierForce? ModifierForce { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public double? HeldObservedSeconds { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public ModifierDrive? HoldDrive { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public ModifierDrive? FlickDrive { get; set; }
#endif
        public (FlickState State, Quaternion Orientation, double Time)? FlickController { get; set; }
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public double HoldDriveFixedTime { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public double FlickDriveFixedTime { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public double HoldDriveSeconds { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public double FlickDriveSeconds { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public (int Damage, int Combo, PlayerHitScore Score)? HitScore { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public bool Destroyed { get; set; }
#endif
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
        public long? DestructionTick { get; set; }
#endif
        public UnityEvent? DestroyedEvent { get; set; }
        public UnityAction? DestroyedListener { get; set; }
    }

    private sealed partial record ActiveContact(Collider PlayerCollider, Collider OtherCollider, ContactObservation Last);

#if REPEATED_COPY // built from StructureTelemetry.WireAndFloorReads.cs
    private sealed record BodyRequest(Rigidbody Body, Structure Structure, StructureKey Key, long Until);
#endif

    internal sealed record EnvironmentCollision(
        StructureKey Key,
        string Name,
        Collision Collision,
        Collider Surface,
        string Phase)
    {
        /// <summary>
        /// Unlike the positional members this can be set after construction, and it stays null
        /// until then.
        /// </summary>
        public long? Sequence { get; set; }
    }

    private void SampleSlipBall(long tick, double observedAt, ContactObservation contact, Tracked entry, Collider playerCollider, Collider structureCollider)
    {
        // When disabled, neither the marker nor the support sum is updated.
        if (!SlipBallEnabled)
        {
            return;
        }

        // Support is summed before the box, rig and foot filters below, so contacts those filters
        // reject still count toward the step's support.
        AccumulateSlipBallSupport(tick, observedAt, contact, entry);

        try
        {
            // Only box colliders can produce a marker, because the preview is built from box shape
            // and frame.
            if (!ColliderActive(playerCollider) || structureCollider.TryCast<BoxCollider>() is not { } boxCollider)
                return;

            var vrSystem = controller.PlayerVR;
            var playerOrigin = vrSystem?.Origin;
            if (vrSystem == null || playerOrigin == null ||
                contact.PlayerHitbox is not ("foot" or "capsule"))
            {
                return;
            }

            // This turns the wider unfiltered collider into the surface occupied by the foot.
            var feet = FlightContactPatches.Vector(FlightRuntime.ToVec3(vrSystem.GetFeetPosition()));
            // Without a foot contact on this structure, the previous target is left in place.
            if (IronBootsApproach.FindFootContact(contact, body.worldCenterOfMass.y, feet) is not { } footContact)
                return;

            var isFoot = contact.PlayerHitbox == "foot";
            // An existing target for another pair that is still current wins if it is a foot or
            // the new contact is a capsule. A foot therefore replaces a capsule, the same pair
            // always refreshes, and a stale target is always replaced.
            if (slipBallTarget is { } current && current.Pair != contact.Pair &&
                current.Sample.IsCurrent(tick, session.Segment, observedAt) &&
                (current.FootContact || !isFoot))
            {
                // A foot is better than a capsule; a later capsule must not displace the live foot marker.
                return;
            }

            var rigidbody = entry.Structure.Rigidbody;
            var box = ReadIronBootsBox(boxCollider);
            var preview = FlightBoxPreview.Build(tick, box.Shape, box.Frame);
            if (preview is null)
                return;

            var playerRigidbody = controller.PlayerPhysics?.VRrigidbody;
            var playerVelocity = playerRigidbody == null
                ? Vector3.Zero
                : FlightContactPatches.Vector(FlightRuntime.ToVec3(playerRigidbody.linearVelocity));
            // Without a rigidbody, both structure velocities stay zero and the centre falls back
            // to the preview box centre.
            var structureVelocity = Vector3.Zero;
            var angularVelocity = Vector3.Zero;
            var center = preview.Center;
            if (rigidbody != null)
            {
                structureVelocity = FlightContactPatches.Vector(FlightRuntime.ToVec3(rigidbody.linearVelocity));
                angularVelocity = FlightContactPatches.Vector(FlightRuntime.ToVec3(rigidbody.angularVelocity));
                center = FlightContactPatches.Vector(FlightRuntime.ToVec3(rigidbody.worldCenterOfMass));
            }
            // Observe runs before the finite check below, so a sample rejected there has still
            // been fed to the acceleration tracker.
            var accelerations = slipBallAccelerations.Observe(
                tick,
                entry.Key,
                Time.fixedDeltaTime,
                structureVelocity,
                angularVelocity,
                playerVelocity);
            var sample = new SlipBallSample(
                tick, session.Segment, observedAt, entry.Key, SlipBallBox.From(preview),
                FlightContactPatches.Vector(footContact.NormalTowardPlayer), feet,
                playerVelocity, structureVelocity, angularVelocity, center,
                ReadHoldTarget(entry, observedAt), accelerations);
            // Any non-finite vector discards this sample and keeps the previous target.
            if (!FlightContactPatches.IsFinite(sample.Feet)
                || !FlightContactPatches.IsFinite(sample.PlayerVelocity)
                || !FlightContactPatches.IsFinite(sample.StructureVelocity)
                || !FlightContactPatches.IsFinite(sample.AngularVelocity)
                || !FlightContactPatches.IsFinite(sample.CenterOfMass))
            {
                return;
            }
            // A new target starts with no contact-end time, i.e. as still touching.
            slipBallTarget = new SlipBallTarget(
                contact.Pair, isFoot, playerOrigin, sample, null);
        }
        catch (Exception exception)
        {
            ReportFailure("slip_ball_contact", exception);
        }
    }

    private void AccumulateSlipBallSupport(
        long tick,
        double observedAt,
        ContactObservation contact,
        Tracked entry)
    {
        if (!SlipBallSupportEnabled || contact.Phase is not ("enter" or "stay") ||
            contact.PlayerHitbox is not ("foot" or "capsule"))
        {
            return;
        }

        try
        {
            // The first contact of a new tick closes the previous step before resetting. For
            // example, contacts at ticks 10, 10 and 11 sum the two tick-10 impulses, and that sum
            // is finished when tick 11 arrives.
            if (slipBallSupportTick != tick)
            {
                FinishSlipBallSupportStep();
                slipBallSupportTick = tick;
                slipBallSupportTime = observedAt;
                slipBallSupportSum = Vector3.Zero;
                slipBallSupportStructures.Clear();
                slipBallSupportCounted = false;
            }
            // Impulses with squared length up to 1e-6 (length about 0.001) neither add to the sum
            // nor count their structure.
            if (FlightContactPatches.PlayerImpulse(contact) is { } impulse && impulse.LengthSquared() > 1e-6f)
            {
                slipBallSupportSum += impulse;
                slipBallSupportStructures.Add(entry.Key);
            }
        }
        catch (Exception exception)
        {
            ReportFailure("slip_ball_support", exception);
        }
    }

    private void FinishSlipBallSupportStep()
    {
        // The counted flag makes this idempotent, so the calls from AccumulateSlipBallSupport and
        // ReadSlipBallSupport for the same step observe it only once.
        if (slipBallSupportCounted || slipBallSupportTick is null)
            return;

        slipBallSupportCounted = true;
        var deltaTime = Time.fixedDeltaTime;
        // The threshold depends on body mass, taken as 0 when body is null, and on the fixed step.
        var threshold = SlipBallSupportNormal.MinimumImpulse(
            body == null ? 0f : body.mass,
            deltaTime);
        slipBallSupport.Observe(slipBallSupportSum, threshold, slipBallSupportTime, deltaTime);
        // The structure count changes only on steps that reach the threshold; weaker steps keep
        // the previous count.
        if (slipBallSupportSum.Length() >= threshold)
            slipBallSupportStructureCount = slipBallSupportStructures.Count;
    }

    public SlipBallSupport? ReadSlipBallSupport(double now)
    {
        if (!SlipBallEnabled || !SlipBallSupportEnabled)
            return null;

        try
        {
            // A step is closed here only once the session's last physics tick has reached it, so a
            // tick that may still receive contacts is not finished early.
            if (slipBallSupportTick is { } step &&
                step <= session.LastPhysicsTick)
            {
                FinishSlipBallSupportStep();
            }

            if (slipBallSupport.Read(now) is not { } normal)
                return null;
            var playerRigidbody = controller.PlayerPhysics?.VRrigidbody;
            var playerVelocity = playerRigidbody == null
                ? Vector3.Zero
                : FlightContactPatches.Vector(FlightRuntime.ToVec3(playerRigidbody.linearVelocity));
            // A non-finite player velocity yields no support reading rather than a partial one.
            return FlightContactPatches.IsFinite(playerVelocity)
                ? new SlipBallSupport(normal, playerVelocity, slipBallSupportStructureCount)
                : null;
        }
        catch (Exception exception)
        {
            ReportFailure("slip_ball_support_read", exception);
            return null;
        }
    }

    /// <summary>
    /// Averages the target forces of hold and flick drives stepped within the last 0.1 s, or
    /// returns null when none qualify.
    /// </summary>
    private static Vector3? ReadHoldTarget(Tracked entry, double now)
    {
        var sum = Vector3.Zero;
        var count = 0;

        void Add(ModifierDrive drive, double stepped)
        {
            var elapsed = now - stepped;
            // Future stamps and stale ones are skipped: with now 5.00, a drive stepped at 4.95
            // (0.05 s) counts, while one at 4.85 (0.15 s) does not.
            if (elapsed is < 0.0 or > 0.1)
                return;

            var force = ModifierPathModel.Target(drive, 0f);
            if (!FlightContactPatches.IsFinite(force))
                return;
            sum += force;
            count++;
        }

        foreach (var hold in entry.HoldDrives.Values)
        {
            Add(hold.Drive, hold.StepElapsed);
        }

        if (entry.FlickDrive is { } flick)
        {
            Add(flick, entry.FlickDriveSeconds);
        }

        // For example, hold forces (2,0,0) and (0,2,0) average to (1,1,0).
        return count > 0 ? sum / count : null;
    }

    public SlipBallDisplay? ReadSlipBall(Transform? trackingOrigin, double now, double holdSeconds)
    {
        try
        {
            // A target is shown only for the tracking origin it was recorded with.
            if (!SlipBallEnabled || slipBallTarget is not { } target ||
                trackingOrigin == null || trackingOrigin != target.TrackingOrigin)
            {
                return null;
            }

            // Contact counts as ongoing only while the sample is recent, the pair is still tracked
            // on the same structure and both colliders are active.
            var stillInContact = target.Sample.IsRecent(session.Segment, now) &&
                contacts.TryGetValue(target.Pair, out var contact) &&
                contact.Last.Structure == target.Sample.Structure &&
                ColliderActive(contact.PlayerCollider) &&
                ColliderActive(contact.OtherCollider);
            // The end time is stamped once, when contact is first lost, and cleared if contact
            // returns, so holdSeconds runs from the latest loss.
            if (stillInContact && target.ContactEndedAt is not null)
            {
                target = target with { ContactEndedAt = null };
                slipBallTarget = target;
            }
            else if (!stillInContact && target.ContactEndedAt is null)
            {
                target = target with { ContactEndedAt = now };
                slipBallTarget = target;
            }

            var display = SlipBallDisplay.Read(
                target.Sample,
                session.Segment,
                now,
                target.ContactEndedAt,
                holdSeconds);
            // Once the display expires the target is dropped, and later reads return null until a
            // new sample is stored.
            if (display is null)
                slipBallTarget = null;
            return display;
        }
        catch (Exception exception)
        {
            ReportFailure("slip_ball_read", exception);
            return null;
        }
    }

    internal static bool SameHeight(float? left, float? right)
    {
        if (left.HasValue != right.HasValue)
            return false;
        // Two nulls match; two values match when less than 0.05 apart, so 1.00 and 1.04 match and
        // 1.00 and 1.06 do not.
        return left is not { } value || MathF.Abs(value - right!.Value) < 0.05f;
    }

    internal static string FormatHeight(float? y)
    {
        if (y is not { } value)
            return "not found";
        // Uses the invariant culture with two decimals, so 1.234 becomes "y 1.23" whatever the
        // locale.
        return FormattableString.Invariant($"y {value:0.00}");
    }

    private bool TrySeparateHudHitWarning(
        HitWarningMotion candidate,
        out HudHitApproach projected,
        StructureKey key,
        Structure structure,
        Collider collider,
        HudHitWarningContext context,
        Bounds bounds,
        UnityEngine.Vector3 position,
        UnityEngine.Quaternion rotation,
        UnityEngine.Vector3 centerOfMass,
        UnityEngine.Vector3 angularVelocity)
    {
        // Makes the candidate's motion relative to the player body's velocity and acceleration
        // before projecting.
        var relative = candidate.RelativeTo(
            Numerics(context.BodyVelocity),
            Numerics(context.BodyAcceleration));
        projected = ProjectHudHitApproach(
            collider, bounds, position, rotation,
            centerOfMass, angularVelocity, relative, 0.35f,
            out var impactSeconds);
        // The impact velocity is taken at the time the projection reports through impactSeconds.
        var impactVelocity = UnityVector(candidate.VelocityAt(impactSeconds));
        // A warning needs both a projected hit and a passing score check.
        if (projected != HudHitApproach.Hit ||
            !TryStaticHudHitWarning(impactVelocity, structure, context))
        {
            return false;
        }
        // The result of Add is discarded, so this returns true even when the key was already
        // warned.
        _ = hudHitWarnings.Add(key);
        return true;
    }

    private bool TryStaticHudHitWarning(UnityEngine.Vector3 impactVelocity, Structure structure, HudHitWarningContext context)
    {
        return PassesHudHitScore(structure, context, impactVelocity);
    }

    private void CaptureHudHitWarning(
        StructureKey key, Structure structure, Collider collider,
        bool showHitWarning)
    {
        // Nothing is captured when warnings are off or the structure is already touching the
        // player.
        if (!showHitWarning || hudTouchingKeys.Contains(key))
            return;

        // Without a warning context, no warning is added.
        var context = EnsureHudWarningContext();
        if (context is { } value)
            AddHudHitWarning(key, structure, collider, value);
    }

    private HudPlayerBreakContact ReadBreakContact(
        Collider hitbox, Collider structureCollider, ref Tracked entry, CombatMeasurement combat)
    {
        // Returns null when the hitbox is inactive or no player collider can be read for it.
        if (!ColliderActive(hitbox) ||
            ReadHudPlayerCollider(hitbox) is not { } playerCollider)
            return null;
        return ReadHudBreakEstimate(entry.Key, combat, hitbox, structureCollider, playerCollider);
    }
}
