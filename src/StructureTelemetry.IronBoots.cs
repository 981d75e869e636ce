using System.Linq;
using UnityEngine;
using static RumbleFlightTrainer.FlightRuntime;
namespace RumbleFlightTrainer;
internal sealed partial class StructureTelemetry : IDisposable
{
    private void AddHudOutline(StructureKey key, Collider collider, HudBodyFrame origin)
    {
        // Structures already destroyed get no outline.
        if (destroyedHudKeys.Contains(key))
            return;
        if (!hudNearby.TryGetValue(key, out var entries))
            hudNearby[key] = entries = [];
        HudContactPlacement placement = ReadHudOutlinePlacement(key, collider, origin);
        // Placements with no box and no mesh are not stored.
        if (placement.Box is not null || placement.Mesh is not null)
            entries.Add(new(collider.GetInstanceID(), placement));
    }

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private HudContactPlacement ReadHudOutlinePlacement(StructureKey key, Collider collider, HudBodyFrame origin)
    {
        int colliderId = collider.GetInstanceID();
        Rigidbody? ownership = collider.attachedRigidbody;
        HudColliderFrame ownFrame = HudColliderFrame.From(Frame(ColliderPhysicsFrame(collider, ownership)));
        ColliderShape? shape = ReadShape(collider);
        // Only convex mesh colliders with bounds are cached, keyed by structure and collider. The
        // outline is rebuilt when the shape or world scale changes.
        if (shape?.Kind == "mesh" && shape.Convex is true && shape.MeshBounds is { } meshBounds)
        {
            (StructureKey Structure, int ColliderId) meshKey = (key, colliderId);
            Vec3 scale = ToVec3(collider.transform.lossyScale);
            if (!hudMeshes.TryGetValue(meshKey, out HudMeshShape? meshShape) ||
                meshShape.Base != shape ||
                !Near(meshShape.Scale, scale))
            {
                MeshEdge[]? baked = FlightBakedWireframes.Match(shape, session.GameVersion, scale);
                // A baked wireframe is used when one matches. Otherwise contours are captured from
                // the live collider.
                ColliderShape projected = baked is null
                    ? shape with { MeshContours = CaptureMeshContours(collider, ownership, meshBounds) }
                    : shape with { MeshEdges = baked };
                hudMeshes[meshKey] = meshShape = new(shape, scale, projected);
            }
            shape = meshShape.Outline;
        }
        HudStructureCollider outline = new(shape, ownFrame);
        HudContactPlacement placement = outline.Place(origin);
        // When placement gives neither a box nor a mesh, a box preview is shown instead if the
        // outline allows it.
        if (placement is not null && placement.Box is null && placement.Mesh is null && outline.AllowsBoundsPreview)
        {
            HudBoxPreview? preview = null;
            if (shape.MeshBounds is { } previewBounds)
            {
                MeshLocalBounds localBounds = previewBounds;
                preview = FlightBoxPreview.Build((long?)null, new("box", localBounds.Center, localBounds.Size), ownFrame);
            }
            // Collider bounds are a world-space box, so they are paired with an identity frame.
            preview ??= FlightBoxPreview.Build((long?)null, new("box", ToVec3(collider.bounds.center), ToVec3(collider.bounds.size)),
                HudColliderFrame.From(Frame(Matrix4x4.identity)));
            placement = placement with { Box = preview };
        }
        return placement;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private IronBootsBreakEvidence? MeasureIronBootsBreak(Tracked entry, CombatMeasurement motion,
        out IronBootsApproach? jumpDiagram)
    {
        jumpDiagram = null;
        if (session.LastPhysicsTick is not { } physicsTick)
            return null;
        // An observed jump starts a new contact the same way a new foot contact does.
        if (ironBootsGate.ObserveJump(entry.Key, physicsTick))
            StartIronBootsContact();
        if (!ironBootsGate.Allows(entry.Key, motion.PlayerVrBody?.Positional.Y))
            return null;
        var vrBody = controller.PlayerVR;
        var combat = Il2CppRUMBLE.Utilities.SceneSingleton<Il2CppRUMBLE.MoveSystem.CombatManager>.instance;
        if (vrBody == null || combat == null)
            return null;
        System.Numerics.Vector3 feet = FlightContactPatches.Vector(ToVec3(vrBody.GetFeetPosition()));
        System.Numerics.Vector3 structure = FlightContactPatches.Vector(ToVec3(entry.Structure.transform.position));
        IronBootsBreakEvidence? evidence = IronBootsBreakEvidence.Measure(motion, feet, structure,
            combat.playerJumpEventDotFactorPlayerVelocity, combat.minDotForJumpEvent);
        // The diagram needs finite positions and an active box collider. If building it fails, the
        // evidence is still returned.
        if (ironBootsEnabled && motion.PlayerVrBody is { } transitionBody &&
            FlightContactPatches.IsFinite(feet) && FlightContactPatches.IsFinite(structure))
            try
            {
                Collider broken = entry.Structure.Collider;
                if (ColliderActive(broken) &&
                    broken.TryCast<BoxCollider>() is { } box)
                    jumpDiagram = new(physicsTick, session.Segment, session.ElapsedSeconds, entry.Key, feet,
                        structure,
                        FlightContactPatches.Vector(transitionBody.Positional), ReadIronBootsBox(box),
                        evidence?.Alignment,
                        ReadHudPlayerCollider(controller.PlayerPhysics?.pillBodyCollider), null,
                        ReadHudPlayerCollider(controller.PlayerPhysics?.FootCollider), true);
            }
            catch (Exception exception)
            {
                ReportFailure("iron_boots_jump_diagram", exception);
            }
        return evidence;
    }
#endif

#if REPEATED_COPY // built from StructureTelemetry.BreakAndOutlines.cs
    private static HudStructureCollider ReadIronBootsBox(BoxCollider box)
    {
        Rigidbody? ownership = box.attachedRigidbody;
        HudColliderFrame frame = HudColliderFrame.From(Frame(ColliderPhysicsFrame(box, ownership)));
        return new(new("box", ToVec3(box.center), ToVec3(box.size)), frame);
    }
#endif

    private void SampleIronBoots(long tick, double observedAt, ContactObservation contact, Tracked entry,
        Collider playerCollider, Collider structureCollider)
    {
        try
        {
            if (!ColliderActive(playerCollider) || !IronBootsApproach.HasLoadedContact(contact))
                return;

            var physics = controller.PlayerPhysics;
            var vrBody = controller.PlayerVR;
            var vrRigidbody = physics?.VRrigidbody;
            bool feetOwned = vrBody != null &&
                contact.PlayerHitbox is "foot" or "capsule";
            System.Numerics.Vector3? feet = feetOwned ? FlightContactPatches.Vector(ToVec3(vrBody!.GetFeetPosition())) : null;
            ContactGeometry? footContact = feet is { } footNow
                ? IronBootsApproach.FindFootContact(contact, body.worldCenterOfMass.y, footNow)
                : null;
            // A new contact clears the current target before anything else is decided.
            if (ironBootsGate.ObserveContact(contact.Pair, entry.Key, tick, footContact is not null))
                StartIronBootsContact();
            if (!ironBootsEnabled || !ironBootsGate.IsCurrentFootContact(entry.Key) ||
                footContact is null || feet is not { } placedFeet ||
                structureCollider.TryCast<BoxCollider>() is not { } box)
                return;
            bool footContactOwned = contact.PlayerHitbox == "foot";
            // Another pair's approach that is still current and active keeps the target. The only
            // exception is a foot contact replacing a non-foot one, so foot contacts take
            // precedence.
            if (ironBootsTarget is { } prior &&
                prior.Pair != contact.Pair &&
                prior.Approach.IsCurrent(tick, session.Segment, observedAt) &&
                IsIronBootsContactActive(prior) &&
                (prior.FootContact || !footContactOwned))
                return;
            var trackingOrigin = vrBody?.Origin;
            if (trackingOrigin == null)
                return;
            var combat = Il2CppRUMBLE.Utilities.SceneSingleton<Il2CppRUMBLE.MoveSystem.CombatManager>.instance;
            System.Numerics.Vector3 structurePosition =
                FlightContactPatches.Vector(ToVec3(entry.Structure.transform.position));
            System.Numerics.Vector3 vrVelocity = vrRigidbody == null
                ? System.Numerics.Vector3.Zero
                : FlightContactPatches.Vector(ToVec3(vrRigidbody.linearVelocity));
            IronBootsAlignment? alignment = combat == null
                ? null
                : IronBootsAlignment.Evaluate(vrVelocity, placedFeet, structurePosition,
                    combat.playerJumpEventDotFactorPlayerVelocity, combat.minDotForJumpEvent);
            // When the foot owns the contact, the body shape comes from the pill collider and the
            // foot collider is passed on separately.
            HudPlayerCollider? playerShape = ReadHudPlayerCollider(
                footContactOwned ? physics?.pillBodyCollider : playerCollider);
            HudPlayerCollider? footShape = footContactOwned ? ReadHudPlayerCollider(playerCollider) : null;
            var approach = new IronBootsApproach(tick, session.Segment, observedAt, entry.Key,
                placedFeet, structurePosition, vrVelocity, ReadIronBootsBox(box), alignment, playerShape,
                footContact, footShape, false);
            bool holdAfterFeet = ironBootsGate.Allows(entry.Key, ReadIronBootsVerticalVelocity(vrRigidbody, tick, vrVelocity.Y));
            ironBootsTarget = new(entry.Structure, contact.Pair, footContactOwned, vrRigidbody, trackingOrigin,
                approach, holdAfterFeet, null);
        }
        catch (Exception exception)
        { ReportFailure("iron_boots_contact", exception); }
    }

    private void SampleIronBootsVelocity(long tick)
    {
        // Cleared first so that a failed or missing read leaves no sample from an earlier tick.
        ironBootsPreSolve = null;
        try
        {
            Rigidbody? body = controller.PlayerPhysics?.VRrigidbody;
            if (body != null)
                ironBootsPreSolve = (tick, body, body.linearVelocity.y);
        }
        catch (Exception exception)
        { ReportFailure("iron_boots_vertical_velocity", exception); }
    }

    private float? ReadIronBootsVerticalVelocity(Rigidbody? vrBody, long? tick, float? fallback = null)
    {
        if (vrBody == null)
            return null;
        // The pre-solve sample is used only if it was taken on this tick for this same body.
        // Otherwise the caller's fallback is used, and then the live velocity.
        return ironBootsPreSolve is (var preSolveTick, var preSolveBody, var preSolveVelocity) &&
               preSolveTick == tick && preSolveBody == vrBody
            ? preSolveVelocity
            : fallback ?? vrBody.linearVelocity.y;
    }

    private void StartIronBootsContact()
    {
        ironBootsTarget = null;
        session.StartIronBootsContact(Time.frameCount);
    }

    public IronBootsDisplay? ReadIronBoots(Transform? trackingOrigin, double now, double holdSeconds)
    {
        try
        {
            // A target captured under a different tracking origin or rigidbody is never shown.
            if (ironBootsTarget is not { } observation || trackingOrigin == null ||
                trackingOrigin != observation.TrackingOrigin)
                return null;
            var physics = controller.PlayerPhysics;
            if (physics == null || physics.VRrigidbody != observation.VrBody)
                return null;
            if (IsIronBootsContactActive(observation))
            {
                bool hold = ironBootsGate.Allows(observation.Approach.Structure,
                    ReadIronBootsVerticalVelocity(observation.VrBody, session.LastPhysicsTick));
                // The record is rebuilt only when the hold decision changes or a lost contact
                // comes back.
                if (hold != observation.ShowOnLoss || observation.ContactEndedAt is not null)
                    observation = ironBootsTarget = observation with
                    { ShowOnLoss = hold, ContactEndedAt = null };
            }
            else
                observation = ironBootsTarget = observation with
                { ContactEndedAt = observation.ContactEndedAt ?? now };
            return observation.ShowOnLoss
                ? IronBootsDisplay.Read(observation.Approach, session.Segment, now,
                    observation.ContactEndedAt, holdSeconds)
                : null;
        }
        catch (Exception exception)
        {
            ReportFailure("iron_boots_read", exception);
            return null;
        }
    }

    public void RetainIronBootsBreak(GameplayObservation destruction)
    {
        if (!ironBootsEnabled)
            return;
        var observation = ironBootsTarget;
        IronBootsApproach? prior = observation?.Approach;
        IronBootsApproach? retained = IronBootsDisplay.AfterBreak(destruction, prior);
        // Getting back the same instance means the break changes nothing, and the target is left
        // as it was.
        if (ReferenceEquals(retained, prior))
            return;
        // Cleared first so that a missing tracking origin leaves no target behind.
        ironBootsTarget = null;
        var trackingOrigin = controller.PlayerVR?.Origin;
        if (retained is not null && trackingOrigin != null)
            ironBootsTarget = new(null, null, false, controller.PlayerPhysics?.VRrigidbody,
                trackingOrigin, retained, true,
                (prior?.Structure == retained.Structure ? observation?.ContactEndedAt : null) ?? destruction.Stamp.TimeSeconds);
    }

    private bool IsIronBootsContactActive(IronBootsTarget target)
    {
        if (target.Pair is not { } pair ||
            !contacts.TryGetValue(pair, out var active) ||
            active.Last.Structure != target.Approach.Structure ||
            !ColliderActive(active.PlayerCollider) || !ColliderActive(active.OtherCollider) ||
            target.Structure == null || !target.Structure.gameObject.activeInHierarchy)
            return false;
        var physics = controller.PlayerPhysics;
        // The stored contact must still belong to the same player collider it started on: the foot
        // collider for foot contacts, the pill body otherwise.
        UnityEngine.Object? feetOwner = target.FootContact ? physics?.FootCollider : physics?.pillBodyCollider;
        return feetOwner == active.PlayerCollider &&
            IronBootsApproach.FindFootContact(active.Last, body.worldCenterOfMass.y, target.Approach.Feet) is not null;
    }

    public bool ObserveHudModifierSteps { get; private set; }

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public HudModifierStep? BeginHudModifierStep(nint routine, string modifier,
        Il2CppRUMBLE.MoveSystem.IProcessor? processor,
        Il2CppRUMBLE.MoveSystem.StackConfiguration? configuration,
        Il2CppRUMBLE.MoveSystem.Structure? structure, Rigidbody? target,
        Func<ModifierDrive?>? readDrive = null)
    {
        // Forces are compared across one fixed step, so nothing is measured unless physics runs in
        // FixedUpdate and the processor is local.
        if (Physics.simulationMode != SimulationMode.FixedUpdate ||
            (!IsLocalProcessor(processor) && !IsLocalProcessor(configuration?.Processor)))
            return null;
        if (structure == null)
            structure = ModifierStructure(configuration);
        if (structure == null || Promote(structure) is not { Destroyed: false } entry)
            return null;
        if (target == null)
            target = structure.Rigidbody;
        float fixedDelta = Time.fixedDeltaTime;
        // Kinematic bodies ignore forces, and the step length is later used to scale the force, so
        // it must be finite and positive.
        if (target == null || target.isKinematic || !float.IsFinite(fixedDelta) || fixedDelta <= 0f)
            return null;
        return new HudModifierStep(this, entry.Key, target, routine, modifier,
            Time.fixedTimeAsDouble, fixedDelta, target.GetAccumulatedForce(fixedDelta),
            target.GetAccumulatedTorque(fixedDelta), readDrive?.Invoke());
    }
#endif

    public void EndHudModifierStep(HudModifierStep step, bool continues)
    {
        if (!tracked.TryGetValue(step.Key, out var entry) || entry.Destroyed || step.Body == null)
            return;
        // Set before StoreDrive, which copies this time into the stored drive.
        entry.HeldObservedSeconds = session.ElapsedSeconds;
        if (step.Drive is { } drive)
            StoreDrive(entry, drive, step.FixedTime, step.Routine);
        float mass = step.Body.mass;
        // Mass is the divisor for the impulse, so zero, negative or non-finite mass stops here.
        if (!float.IsFinite(mass) || mass <= 0f)
            return;
        int bodyId = step.Body.GetInstanceID();
        // The accumulated force already holds whatever was applied earlier in this step, so the
        // force read at the start is subtracted to keep only what this routine added, then turned
        // into a velocity change (force × step ÷ mass). Example: 10 N added over a 0.02 s step on
        // a 2 kg body gives 0.1 m/s.
        var impulse = (step.Body.GetAccumulatedForce(step.StepSeconds) - step.ForceBefore) *
            (step.StepSeconds / mass);
        var prior = entry.ModifierForce is { Routine: var priorRoutine, BodyId: var priorBody } prev &&
            priorRoutine == step.Routine && priorBody == bodyId
            ? (HudModifierForce?)prev : null;
        if (!float.IsFinite(impulse.sqrMagnitude) || impulse.sqrMagnitude <= FrameToleranceSquared)
        {
            // Below tolerance nothing new is stored. The prior force is marked as ended only if
            // this routine stops or a later step has begun, so a quiet second call in the same
            // step does not end it.
            if (prior is { } active &&
                (!continues || step.FixedTime > active.FixedTime))
                entry.ModifierForce = active with { Continues = false };
            return;
        }
        bool repeated = false;
        if (prior is { } samePass)
        {
            double dt = step.FixedTime - samePass.FixedTime;
            // Several calls within one fixed step add up into a single impulse instead of
            // replacing each other.
            if (dt == 0)
                impulse += samePass.VelocityChange;
            // Calls at the same fixed time keep the earlier flag. Otherwise the step counts as
            // repeated only if the last one was about one step earlier (0.01 to 0.03 s for a 0.02
            // s step) and was still continuing.
            repeated =  dt == 0 ? samePass.Repeated : dt >= step.StepSeconds * .5 &&
                dt <= step.StepSeconds * 1.5 && samePass.Continues;
        }
        entry.ModifierForce = new(step.Routine, step.Modifier, bodyId, step.FixedTime,
            session.ElapsedSeconds, step.StepSeconds, impulse, repeated, continues);
    }

    private static Vector3 RenderedCenterOfMass(Rigidbody rigidbody)
    {
        // With interpolation the transform can differ from the physics position, so that offset is
        // added to place the centre of mass where the body is drawn.
        return rigidbody.worldCenterOfMass + (rigidbody.transform.position - rigidbody.position);
    }

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    public Vector3? ReadPlayerCenter()
        => body == null ? null : RenderedCenterOfMass(body);
#endif

#if REPEATED_COPY // built from StructureTelemetry.HeldStructures.cs
    private static void StoreDrive(Tracked entry, ModifierDrive drive, double fixedTime, nint routine)
    {
        bool hold = drive.Kind == ModifierKind.Hold;
        ModifierDrive? prior = hold && entry.HoldDrives.TryGetValue(routine, out var priorHold)
            ? priorHold.Drive : hold ? null : entry.FlickDrive;
        double priorAt = hold
            ? entry.HoldDrives.TryGetValue(routine, out priorHold) ? priorHold.FixedTime : 0
            : entry.FlickDriveFixedTime;
        double frameGap = fixedTime - priorAt;
        // Very small gaps are skipped to avoid dividing by almost zero, and gaps longer than
        // RestSeconds are skipped so an old sample does not produce a velocity.
        if (prior is { } previous && frameGap > 0.0001 && frameGap <= RestSeconds)
        {
            // Velocity is half the previous estimate and half the finite difference. Example: a
            // gap of 0.02 s gives a rate of 50, so a 0.1 m hand move contributes 5 m/s before
            // averaging.
            float rate = (float)(1 / frameGap);
            drive = drive with
            {
                HandVelocity = 0.5f * previous.HandVelocity + 0.5f * (drive.Hand - previous.Hand) * rate,
                HeadVelocity = 0.5f * previous.HeadVelocity + 0.5f * (drive.Head - previous.Head) * rate
            };
        }
        if (hold)
        {
            entry.HoldDrive = drive;
            entry.HoldDriveFixedTime = fixedTime;
            entry.HoldDriveSeconds = entry.HeldObservedSeconds ?? default;
            entry.HoldDrives[routine] = (drive, fixedTime, entry.HeldObservedSeconds ?? default);
            // Hold routines not seen within 0.25 s of this sample are dropped. The keys are copied
            // first so the dictionary is not changed while it is being enumerated.
            foreach (nint stale in entry.HoldDrives.Where(pair => fixedTime - pair.Value.FixedTime > .25)
                         .Select(pair => pair.Key).ToArray())
                entry.HoldDrives.Remove(stale);
        }
        else
        {
            entry.FlickDrive = drive;
            entry.FlickDriveFixedTime = fixedTime;
            entry.FlickDriveSeconds = entry.HeldObservedSeconds ?? default;
        }
    }
#endif
}
