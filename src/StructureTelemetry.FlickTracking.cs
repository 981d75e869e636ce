/*
 * Follows the local player's flick moves on a structure each fixed step and turns them into two
 * outputs: a physics snapshot of the flick controller kept on the tracked entry, and a per-cast
 * display frame of the commanded and predicted pose for the overlay. Both keep per-routine state
 * keyed by the native routine pointer. That state is dropped when the routine stops or loses its
 * structure, body, hands or head, and its history restarts after a skipped or repeated fixed step.
 * ReadFlickDisplays prunes stale casts and returns the newest frame per structure. Player hit
 * scores are captured through a stack of registrations opened by BeginPlayerHitRegistration and
 * closed by EndPlayerHitRegistration, then matched to a hit event by structure, segment and
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    /// <summary>
    /// Every bit is set here. TryVectorGains, TryAngularControllerGains and TryAngularGains accept
    /// a controller only when activeControlModes equals this exact value, so a controller with any
    /// mode switched off yields no gains.
    /// </summary>
    private const Il2CppRUMBLE.Utilities.PIDController<Vector3>.ControlModes AllControlModes =
        (Il2CppRUMBLE.Utilities.PIDController<Vector3>.ControlModes)(-1);

    public bool ObserveFlickDisplay { get; init; }
    public bool ObserveModifierSteps { get; init; }

    /// <summary>
    /// Rebuilds a per-routine model of the flick PID controller each fixed step and stores it on
    /// the structure's tracked entry, with the target rotation and the fixed time. Only local
    /// routines on tracked, live, non-kinematic bodies are modelled; anything else drops the
    /// routine's state.
    /// </summary>
    public void ObserveFlickController(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine,
        ModifierRoutineBindings bindings, bool continues, bool startsCast)
    {
        if (!continues)
        {
            flickControllers.Remove(routine.Pointer);
            return;
        }
        var configuration = bindings.Configuration(routine);
        // Either the routine's own processor or its configuration's processor must be local.
        // Remote routines are ignored but keep any state they already had.
        if (!IsLocalProcessor(bindings.Processor(routine)) &&
            !IsLocalProcessor(configuration?.Processor))
            return;
        var display = bindings.Display(routine);
        var structure = bindings.Structure(display);
        var body = bindings.Body(display);
        var leftHand = bindings.LeftHand(display);
        var rightHand = bindings.RightHand(display);
        var head = bindings.Head(routine);
        // A missing part, a kinematic body, an untracked structure or a destroyed entry drops the
        // state for this pointer.
        if (structure == null || body == null || leftHand == null || rightHand == null || head == null ||
            body.isKinematic || !tracked.TryGetValue(KeyFor(structure), out var entry) || entry.Destroyed)
        {
            flickControllers.Remove(routine.Pointer);
            return;
        }
        var now = Time.fixedTimeAsDouble;
        var dt = Time.fixedDeltaTime;
        // A new body under the same routine starts a new controller state. A gap of more than one
        // and a half fixed steps (over 0.03 s for dt 0.02), or a clock that has not advanced,
        // marks the integrals unknown and empties the sample window, because the differences below
        // assume consecutive steps.
        if (!flickControllers.TryGetValue(routine.Pointer, out var state) || state.Body != body)
            flickControllers[routine.Pointer] = state = new FlickController(body, startsCast);
        else if (now - state.FixedTime > dt * 1.5 || now <= state.FixedTime)
        {
            state.Known = false;
            state.Samples.Clear();
        }
        var modifier = bindings.Modifier<Il2CppRUMBLE.MoveSystem.FlickModifier>(routine);
        var positionPid = bindings.VelocityPid(routine);
        var angularPid = bindings.AngularPid(routine);
        var reach = bindings.Reach(display);
        var reachOffset = bindings.ReachOffset(display);
        var headOffset = Convert.ToSingle(modifier.headOffset, System.Globalization.CultureInfo.InvariantCulture);
        var torqueMultiplier = Convert.ToSingle(modifier.TorqueMultiplier, System.Globalization.CultureInfo.InvariantCulture);
        var left = leftHand.position;
        var right = rightHand.position;
        // The commanded position is built from the head, the midpoint of both hands, the
        // modifier's head offset and the reach values; positionError is the remaining error toward
        // it.
        var inputPosition = ModifierPathModel.ConstructPosition(Numerics(head.position), Numerics((left + right) * 0.5f),
            headOffset, reach, reachOffset);
        var commandedTarget = new Vector3(inputPosition.X, inputPosition.Y, inputPosition.Z);
        var positionError = commandedTarget - body.transform.position;
        var target = bindings.Target(routine);
        var rotation = body.transform.rotation;
        var orientationError = FlickControl.ErrorDegrees(Numerics(rotation), Numerics(target));
        // The integrals accumulate error times dt. Once either becomes non-finite, the state is
        // flagged unknown.
        state.PositionIntegral += positionError * dt;
        state.AngularIntegral += new Vector3(orientationError.X, orientationError.Y, orientationError.Z) * dt;
        if (!Finite(state.PositionIntegral) || !Finite(state.AngularIntegral)) state.Known = false;
        var handLine = right - left;
        // When the hands are closer than the frame tolerance, the hand line has no usable
        // direction, so the previous direction is reused and no rate is updated.
        var hasLine = handLine.sqrMagnitude > FrameToleranceSquared;
        var direction = hasLine ? handLine.normalized : state.Line;
        // Yaw falls back from the root yaw to the chest's euler yaw, then to the last stored yaw.
        var yaw = bindings.RootYaw(routine) ?? (bindings.Chest(display) is { } chest ? chest.eulerAngles.y : state.Yaw);
        if (state.HasHistory && hasLine)
        {
            var deltaTime = (float)(now - state.FixedTime);
            // Rates update only for steps between 0.0001 s and 0.1 s, and each new rate is an even
            // blend of the old rate and the fresh one. For example, an old yaw rate of 40 and a 1
            // degree turn over 0.02 s give 0.5*40 + 0.5*50 = 45 degrees per second.
            if (deltaTime > 0.0001f && deltaTime <= 0.1f)
            {
                var lineRate = FlickControl.LineRate(Numerics(state.Line), Numerics(direction), deltaTime);
                state.LineRate = 0.5f * state.LineRate + 0.5f *
                    new Vector3(lineRate.X, lineRate.Y, lineRate.Z);
                state.YawRate = 0.5f * state.YawRate + 0.5f * FlickControl.DeltaAngle(state.Yaw, yaw) / deltaTime;
            }
        }
        // History is saved after the rate step so the next step differences against this one.
        // HasHistory follows hasLine, so a step without a hand line blocks the next rate update.
        state.Line = direction; state.Yaw = yaw; state.HasHistory = hasLine; state.FixedTime = now;
        // Angular gains count as valid only with a finite, positive torque multiplier. Invalid
        // gains make the matching command below zero.
        var validPosition = TryVectorGains(positionPid, out var positionKp, out var positionKi, out var positionKd);
        var validAngular = TryAngularControllerGains(angularPid, out var angularKp, out var angularKi,
            out var angularKd) && float.IsFinite(torqueMultiplier) && torqueMultiplier > 0f;
        // The body's position relative to its centre of mass, expressed in body-local axes.
        var offset = Quaternion.Inverse(body.rotation) * (body.position - body.worldCenterOfMass);
        var requestedHoldForce = Convert.ToSingle(modifier.holdForceScalar, System.Globalization.CultureInfo.InvariantCulture);
        var velocity = Numerics(body.linearVelocity);
        var angularVelocity = Numerics(body.angularVelocity);
        // Rotates the body's angular velocity by the inverse of its rotation before it enters the
        // torque model.
        var localSpin = System.Numerics.Vector3.Transform(angularVelocity, System.Numerics.Quaternion.Conjugate(Numerics(rotation)));
        var commandedAcceleration = validPosition
            ? FlickControl.PositionAcceleration(Numerics(positionError), velocity, Numerics(state.PositionIntegral), Numerics(positionKp),
                Numerics(positionKi), Numerics(positionKd), requestedHoldForce, dt)
            : System.Numerics.Vector3.Zero;
        var commandedTorque = validAngular
            ? FlickControl.TorqueLocal(orientationError, Numerics(state.AngularIntegral), localSpin, Numerics(angularKp),
                Numerics(angularKi), Numerics(angularKd), body.mass, torqueMultiplier, dt)
            : System.Numerics.Vector3.Zero;
        // Each sample pairs the measured velocities with the acceleration and torque the model
        // says were commanded this step, plus the inertia data needed to turn that torque into
        // angular acceleration.
        state.Samples.Add(new FlickSample(now, dt, velocity, angularVelocity,
            commandedAcceleration, commandedTorque, Numerics(body.rotation), Numerics(body.inertiaTensorRotation),
            Numerics(body.inertiaTensor)));
        // The window holds at most 11 samples, which is 10 intervals.
        if (state.Samples.Count > 11) state.Samples.RemoveAt(0);
        var acceleration = System.Numerics.Vector3.Zero;
        var angularAcceleration = System.Numerics.Vector3.Zero;
        // Residuals are computed only over a full window with both gain sets valid.
        var valid = state.Samples.Count == 11 && validPosition && validAngular;
        if (valid)
        {
            var expected = System.Numerics.Vector3.Zero; var expectedSpin = System.Numerics.Vector3.Zero;
            // Each interval credits the previous sample's command over the current sample's dt, so
            // expected is the velocity change that the commands alone explain.
            for (var index = 1; index < state.Samples.Count; index++)
            { var previous = state.Samples[index - 1]; var sample = state.Samples[index];
              expected += previous.Command * sample.Dt;
              expectedSpin += FlickControl.AngularAcceleration(previous.TorqueLocal, sample.Rotation,
                  sample.InertiaRotation, sample.Inertia) * sample.Dt; }
            var span = (float)(state.Samples[^1].FixedTime - state.Samples[0].FixedTime);
            // The unexplained velocity change divided by the window span gives the average
            // residual acceleration. For example, with dt 0.02 the span is 0.2 s, and a measured
            // change of (0,-1,0) against an expected zero gives (0,-5,0).
            acceleration = (state.Samples[^1].Velocity - state.Samples[0].Velocity - expected) / span;
            angularAcceleration = (state.Samples[^1].Spin - state.Samples[0].Spin - expectedSpin) / span;
            // A zero span or a non-finite result marks the residuals invalid, and they are then
            // published as zero.
            valid = span > 0f && float.IsFinite(acceleration.LengthSquared()) && float.IsFinite(angularAcceleration.LengthSquared());
        }
        // Each integral is reported as known only while the state is known and the matching gains
        // are valid.
        var flickState = new FlickState(Numerics(positionKp), Numerics(positionKi), Numerics(positionKd),
            Numerics(state.PositionIntegral), state.Known && validPosition, Numerics(angularKp), Numerics(angularKi),
            Numerics(angularKd), Numerics(state.AngularIntegral), state.Known && validAngular, torqueMultiplier,
            Numerics(direction), Numerics(state.LineRate), state.Yaw, state.YawRate, hasLine,
            Numerics(offset), valid ? acceleration : System.Numerics.Vector3.Zero, valid ? angularAcceleration : System.Numerics.Vector3.Zero, valid);
        // Each call overwrites the entry's previous snapshot.
        entry.FlickController = (flickState, Numerics(target), now);
    }

    public void ResetFlickControllers() => flickControllers.Clear();

    /// <summary>
    /// Reads the position PID gains. A missing controller, modes other than all-active, a
    /// non-finite gain or any exception from the native object returns false with zeroed outputs.
    /// </summary>
    private static bool TryVectorGains(Il2CppRUMBLE.Utilities.PIDControllerVelocity? controller, out Vector3 kp, out Vector3 ki, out Vector3 kd)
    {
        kp = ki = kd = Vector3.zero;
        try
        {
            if (controller == null || controller.activeControlModes != AllControlModes)
                return false;
            kp = controller.proportionalGain; ki = controller.integralGain; kd = controller.derivativeGain;
            return Finite(kp) && Finite(ki) && Finite(kd);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the angular PID gains under the same rules as TryVectorGains.
    /// </summary>
    private static bool TryAngularControllerGains(Il2CppRUMBLE.Utilities.PIDControllerAngularVelocity? controller,
        out Vector3 kp, out Vector3 ki, out Vector3 kd)
    {
        kp = ki = kd = Vector3.zero;
        try
        {
            if (controller == null || controller.activeControlModes != AllControlModes)
                return false;
            kp = controller.proportionalGain; ki = controller.integralGain; kd = controller.derivativeGain;
            return Finite(kp) && Finite(ki) && Finite(kd);
        }
        catch { return false; }
    }

    private static System.Numerics.Quaternion Numerics(Quaternion value) => new(value.x, value.y, value.z, value.w);

    /// <summary>
    /// A cast starts when the routine has no display cast yet and its target rotation is still the
    /// all-zero quaternion, which is the only way its dot product with itself can be zero.
    /// </summary>
    public bool IsFlickCastStart(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine,
        ModifierRoutineBindings bindings) =>
        bindings.HasTarget && !flickCasts.ContainsKey(routine.Pointer) &&
        bindings.Target(routine) is var target && Quaternion.Dot(target, target) == 0f;

    /// <summary>
    /// Updates the overlay state for one flick routine each fixed step. It rebuilds the commanded
    /// position, estimates where the controller's integral terms will actually carry the body, and
    /// samples a display frame. Unlike ObserveFlickController, it needs no tracked entry.
    /// </summary>
    public void ObserveFlickStep(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine,
        ModifierRoutineBindings bindings, bool continues, bool startsCast)
    {
        if (!continues) { flickCasts.Remove(routine.Pointer); return; }
        var configuration = bindings.Configuration(routine);
        if (!IsLocalProcessor(bindings.Processor(routine)) && !IsLocalProcessor(configuration?.Processor))
            return;
        var display = bindings.Display(routine);
        var structure = bindings.Structure(display);
        var body = bindings.Body(display);
        var leftHand = bindings.LeftHand(display);
        var rightHand = bindings.RightHand(display);
        var head = bindings.Head(routine);
        if (structure == null || body == null || leftHand == null || rightHand == null || head == null ||
            body.isKinematic)
        {
            flickCasts.Remove(routine.Pointer);
            return;
        }
        var fixedTime = Time.fixedTimeAsDouble;
        var dt = Time.fixedDeltaTime;
        var reach = bindings.Reach(display);
        var reachOffset = bindings.ReachOffset(display);
        var headOffset = bindings.Modifier<Il2CppRUMBLE.MoveSystem.FlickModifier>(routine).headOffset;
        // A non-finite or non-positive step, or a non-finite reach or offset, drops the cast
        // rather than producing a broken frame.
        if (!float.IsFinite(dt) || dt <= 0f || !float.IsFinite(reach) || !float.IsFinite(reachOffset) ||
            !float.IsFinite(headOffset))
        {
            flickCasts.Remove(routine.Pointer);
            return;
        }
        // Staleness is also judged in real time, so a stall longer than 0.12 s resets the display
        // even when fixed time looks continuous.
        var now = Time.realtimeSinceStartupAsDouble;
        // A new body or structure gives a new cast with the next order number. ReadFlickDisplays
        // uses that number to prefer the newest cast per structure.
        if (!flickCasts.TryGetValue(routine.Pointer, out var cast) || cast.Body != body || cast.Structure != structure)
            flickCasts[routine.Pointer] = cast = new FlickCast(structure, body, KeyFor(structure), ++nextFlickCast, startsCast);
        else if (fixedTime - cast.FixedTime > dt * 1.5 || fixedTime < cast.FixedTime ||
                 now - cast.UpdatedAt > 0.12)
        {
            cast.Display.Reset(); cast.PositionEstimateValid = false; cast.AngularEstimateValid = false;
        }
        else if (fixedTime - cast.FixedTime < dt * 0.5)
            cast.AngularEstimateValid = false;
        var left = leftHand.position; var right = rightHand.position;
        var inputPosition = ModifierPathModel.ConstructPosition(ToNumerics(head.position),
            ToNumerics((left + right) * 0.5f), headOffset, reach, reachOffset);
        var commandedTarget = new Vector3(inputPosition.X, inputPosition.Y, inputPosition.Z);
        var error = commandedTarget - body.transform.position;
        var shift = Vector3.zero;
        var validPosition = cast.PositionEstimateValid;
        var predictedTarget = commandedTarget;
        if (validPosition)
        {
            if (!TryPositionGains(routine, bindings, out var kp, out var ki, out var kd)) cast.PositionEstimateValid = validPosition = false;
            else
            {
                // The integral lags one step: the previous error times the previous dt is added
                // before this step's error is stored below.
                if (cast.HasPreviousPositionError)
                    cast.PositionErrorIntegral += cast.PreviousPositionError * cast.PreviousPositionDeltaTime;
                // If the shift cannot be computed, the position estimate is switched off and
                // predictedTarget stays at the commanded target.
                if (TryEffectivePositionShift(cast.PositionErrorIntegral, kp, ki, kd, dt, out shift))
                    predictedTarget += shift;
                else cast.PositionEstimateValid = validPosition = false;
            }
        }
        // The error is stored every step, so the next step always has a previous error to
        // integrate.
        cast.PreviousPositionError = error;
        cast.PreviousPositionDeltaTime = dt;
        cast.HasPreviousPositionError = true;
        var targetRotation = bindings.Target(routine);
        var allowedRotation = EstimateFlickRotation(cast, routine, bindings, targetRotation,
            body.transform.rotation, dt);
        // The frame receives the commanded and predicted targets, the shift between them and both
        // rotations; validPosition tells it whether the prediction holds.
        cast.Frame = cast.Display.Sample(cast.Key, left, right, targetRotation, allowedRotation,
            body.rotation, body.worldCenterOfMass, commandedTarget, predictedTarget, shift, validPosition);
        cast.FixedTime = fixedTime;
        cast.UpdatedAt = now;
    }

    /// <summary>
    /// Drops casts that are stale in real time (over 0.12 s) or in fixed time (over 2.5 steps), or
    /// whose structure or body is gone or inactive. It then returns one frame per structure, taken
    /// from the cast with the highest order, listed oldest first. For example, casts ordered 3 and
    /// 5 on one structure and 4 on another yield the frames of 4, then 5.
    /// </summary>
    public IReadOnlyList<FlickDisplayFrame> ReadFlickDisplays()
    {
        if (flickCasts.Count == 0) return [];
        var now = Time.realtimeSinceStartupAsDouble;
        var fixedNow = Time.fixedTimeAsDouble;
        var horizon = Time.fixedDeltaTime * 2.5;
        // ToArray snapshots the entries so that removing during the loop is allowed.
        foreach (var entry in flickCasts.ToArray())
            if (now - entry.Value.UpdatedAt > 0.12 || fixedNow - entry.Value.FixedTime > horizon ||
                entry.Value.Structure == null || entry.Value.Body == null ||
                !entry.Value.Structure.gameObject.activeInHierarchy)
                flickCasts.Remove(entry.Key);
        var latest = new Dictionary<StructureKey, (long Order, FlickDisplayFrame Frame)>();
        foreach (var cast in flickCasts.Values)
            if (cast.Frame is { } frame && (!latest.TryGetValue(cast.Key, out var current) || current.Order < cast.Order))
                latest[cast.Key] = (cast.Order, frame);
        return [.. latest.Values.OrderBy(item => item.Order).Select(item => item.Frame)];
    }

    /// <summary>
    /// Removes every cast on the given structure, so a fetched, returned or killed structure leaves
    /// no overlay behind.
    /// </summary>
    private void ClearFlickDisplay(Il2CppRUMBLE.MoveSystem.Structure structure)
    {
        if (flickCasts.Count == 0) return;
        foreach (var entry in flickCasts.ToArray())
            if (entry.Value.Structure == structure) flickCasts.Remove(entry.Key);
    }

    public void ResetFlickDisplay() => flickCasts.Clear();

    private static bool Finite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Predicts the rotation the angular PID will settle at instead of returning the raw target.
    /// The signed euler error is integrated, and the integral term divided by the proportional gain
    /// gives a per-axis offset in degrees that is removed from the target. For example, kp 4, ki 1
    /// and an integral of 8 on y give a shift of -2 degrees on y. Any invalid input disables the
    /// estimate and returns the target.
    /// </summary>
    private static Quaternion EstimateFlickRotation(FlickCast cast,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine, ModifierRoutineBindings bindings,
        Quaternion target, Quaternion body, float dt)
    {
        if (!cast.AngularEstimateValid) return target;
        if (!FlickDisplay.ValidRotation(target) || !FlickDisplay.ValidRotation(body) ||
            !TryAngularGains(routine, bindings, out var kp, out var ki))
        { cast.AngularEstimateValid = false; return target; }
        var error = SignedEuler(Quaternion.Inverse(body) * target);
        cast.AngularErrorIntegral += error * dt;
        if (!Finite(cast.AngularErrorIntegral)) { cast.AngularEstimateValid = false; return target; }
        var integral = Vector3.Scale(ki, cast.AngularErrorIntegral);
        var shift = new Vector3(-integral.x / kp.x, -integral.y / kp.y, -integral.z / kp.z);
        // Shifts beyond the euler ranges (90 on x, 180 on y and z) cannot be represented, so the
        // target is returned unchanged, but the estimate stays valid.
        if (!Finite(shift) || Mathf.Abs(shift.x) > 90f || Mathf.Abs(shift.y) > 180f || Mathf.Abs(shift.z) > 180f)
            return target;
        var localShift = Quaternion.Euler(shift);
        // Euler equality cannot distinguish yaw 179deg from yaw -181deg. Accept
        // the estimate only when our representation of each saturated axis
        // exactly equals the shift supplied by Unity; otherwise retain the
        // closed-valued target instead of creating a half-turn surface break.
        if ((SignedEuler(localShift) - shift).sqrMagnitude > 0.0025f) return target;
        return target * Quaternion.Inverse(localShift);
    }

    /// <summary>
    /// Maps Unity's 0 to 360 euler angles into -180 to 180 on each axis; for example, 350 becomes
    /// -10.
    /// </summary>
    private static Vector3 SignedEuler(Quaternion rotation)
    {
        var euler = rotation.eulerAngles;
        return new Vector3(Mathf.DeltaAngle(0f, euler.x), Mathf.DeltaAngle(0f, euler.y), Mathf.DeltaAngle(0f, euler.z));
    }

    private static bool TryAngularGains(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine,
        ModifierRoutineBindings bindings, out Vector3 kp, out Vector3 ki)
    {
        kp = ki = Vector3.zero;
        try
        {
            var controller = bindings.AngularPid(routine);
            if (controller == null || controller.activeControlModes != AllControlModes)
                return false;
            kp = controller.proportionalGain; ki = controller.integralGain;
            // The proportional gains must be non-zero on every axis because EstimateFlickRotation
            // divides by them.
            return Finite(kp) && Finite(ki) && kp.x != 0f && kp.y != 0f && kp.z != 0f;
        }
        catch { return false; }
    }

    /// <summary>
    /// Unlike the other gain readers, this one does not check the active control modes.
    /// </summary>
    private static bool TryPositionGains(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase routine,
        ModifierRoutineBindings bindings, out Vector3 kp, out Vector3 ki, out Vector3 kd)
    {
        kp = ki = kd = Vector3.zero;
        try
        { var controller = bindings.VelocityPid(routine); if (controller == null) return false;
          kp = controller.proportionalGain; ki = controller.integralGain; kd = controller.derivativeGain;
          return Finite(kp) && Finite(ki) && Finite(kd); }
        catch { return false; }
    }

    /// <summary>
    /// Solves, per axis, for the offset the integral term adds to the settled position, with d =
    /// kd*dt and shift = ki*I*(1-d) / (kp*(1-d) + d). For example, kp 10, ki 2, kd 0.5, dt 0.02 and
    /// I 0.5 give d 0.01, a denominator of 9.91, a numerator of 0.99 and a shift of about 0.1.
    /// </summary>
    private static bool TryEffectivePositionShift(Vector3 errorIntegral, Vector3 kp, Vector3 ki, Vector3 kd, float dt,
        out Vector3 shift)
    {
        shift = Vector3.zero;
        if (!Finite(errorIntegral) || !Finite(kp) || !Finite(ki) || !Finite(kd) || !float.IsFinite(dt) || dt <= 0f) return false;
        for (var axis = 0; axis < 3; axis++)
        {
            var proportional = kp[axis]; var integral = ki[axis]; var derivative = kd[axis] * dt;
            var denominator = proportional * (1f - derivative) + derivative;
            var numerator = integral * errorIntegral[axis] * (1f - derivative);
            // A vanishing denominator is accepted only with a vanishing numerator, which gives a
            // zero shift; otherwise the shift is unbounded and the method fails.
            if (Mathf.Abs(denominator) < 0.000001f)
            { if (Mathf.Abs(numerator) > 0.000001f) return false; shift[axis] = 0f; }
            else shift[axis] = numerator / denominator;
        }
        return Finite(shift);
    }

    private static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);

    /// <summary>
    /// True while the innermost registration targets a structure. A masking registration with a
    /// null structure makes it false.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public bool PlayerHitRegistrationActive => activeHitRegistration?.Structure is not null;
#endif

    /// <summary>
    /// Opens a registration for a hit attempt. Only the local player's controller hitting a real
    /// structure while not disposed gets a target. Otherwise, if a registration is already open, a
    /// null-target one is pushed, so the outer one does not receive this hit's score; if none is
    /// open, nothing is pushed and null is returned.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public PlayerHitRegistration? BeginPlayerHitRegistration(Il2CppRUMBLE.MoveSystem.Structure structure,
        Il2CppRUMBLE.Players.Player player)
    {
        var target = !disposed && player?.Controller == controller && structure != null ? structure : null;
        if (target == null && activeHitRegistration == null) return null;
        return activeHitRegistration = new PlayerHitRegistration(this, target, activeHitRegistration);
    }
#endif

    /// <summary>
    /// Restores the registration that was active before this one, so registrations must end in the
    /// reverse order of beginning.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public void EndPlayerHitRegistration(PlayerHitRegistration registration) =>
        activeHitRegistration = registration.Previous;
#endif

    public void ReadPlayerHitScore(Il2CppRUMBLE.MoveSystem.CombatManager manager, Vector3 playerVelocity,
        Vector3 structureVelocity, int tier, float score)
    {
        if (activeHitRegistration?.Structure is not { } structure) return;
        var threshold = manager.playerStructureVelocityFactorTreshold;
        // The manager's velocity-factor threshold is passed only when it is finite and the
        // structure has a positive base tier; otherwise null is passed.
        activeHitRegistration.Score = PlayerHitScore.Measure(FlightContactPatches.Vector(FlightRuntime.ToVec3(playerVelocity)),
            FlightContactPatches.Vector(FlightRuntime.ToVec3(structureVelocity)), tier, score,
            structure.BaseStructureTier <= 0 || !float.IsFinite(threshold) ? null : threshold);
    }

    /// <summary>
    /// Attaches the pending score to the tracked entry only when the combat event is a hit by the
    /// local player on the registered structure, and Promote returns an entry that is not
    /// destroyed. The score is stamped with the session segment and the hit timestamp.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public void MatchPlayerHitScore(Il2CppRUMBLE.MoveSystem.ICombatEvent combat)
    {
        if (activeHitRegistration is not { Structure: { } structure, Score: { } score } ||
            combat.TryCast<Il2CppRUMBLE.MoveSystem.PlayerHitEvent>() is not { } hit ||
            hit.Player?.Controller != controller || hit.StructureSnapshot?.Structure != structure ||
            Promote(structure, false) is not { Destroyed: false } entry)
            return;
        entry.HitScore = (session.Segment, hit.Timestamp, score);
    }
#endif

    /// <summary>
    /// Returns the stored score only when it was recorded in the current session segment with the
    /// same hit timestamp. A null entry, a score from an earlier segment or one from another hit
    /// yields null.
    /// </summary>
    private PlayerHitScore? ReadStoredHitScore(Tracked entry, int? timestamp)
    {
        var record = entry?.HitScore;
        return record is { Segment: var segment, Timestamp: var hitTimestamp } &&
            segment == session.Segment && hitTimestamp == timestamp
            ? record.Value.Score
            : null;
    }

    /// <summary>
    /// A fetched structure starts a new pool lifetime: the key from its previous lifetime is closed
    /// and forgotten, and its instance id leaves the cage and returned sets. A structure with no
    /// prior key only has those two sets cleared.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public void OnFetch(Il2CppRUMBLE.MoveSystem.Structure structure)
    {
        ClearFlickDisplay(structure);
        var identity = structure.GetInstanceID();
        if (keys.Remove(identity, out var key))
        {
            destroyedHudKeys.Remove(key);
            CloseContacts(key, "new_pool_lifetime");
            Forget(key);
            InvalidateImpactCapture(key);
            nearby.Remove(key);
            sampledKeys.Remove(key);
        }
        cages.Remove(identity);
        returned.Remove(identity);
    }
#endif

    /// <summary>
    /// Marks the instance as returned, records the return and closes its contacts. A live entry is
    /// forgotten and its impact capture invalidated, while a destroyed one keeps both; either way,
    /// the key loses its nearby and sampled marks.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public void OnReturn(Il2CppRUMBLE.MoveSystem.Structure structure)
    {
        ClearFlickDisplay(structure);
        var identity = structure.GetInstanceID();
        returned.Add(identity);
        if (!keys.TryGetValue(identity, out var key)) return;
        destroyedHudKeys.Remove(key);
        StructureTelemetry.Tracked? entry = null;
        if (tracked.TryGetValue(key, out entry))
            Record("structure_pool_return", "Structure.OnReturnToPool", entry);
        CloseContacts(key, "structure_returned");
        if (entry?.Destroyed != true)
        {
            Forget(key);
            InvalidateImpactCapture(key);
        }
        nearby.Remove(key);
        sampledKeys.Remove(key);
    }
#endif

    /// <summary>
    /// Records a kill request together with any direct environment impact for the key. The entry
    /// itself is left in place.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PoolLifecycle.cs
    public void OnKill(Il2CppRUMBLE.MoveSystem.Structure structure)
    {
        ClearFlickDisplay(structure);
        if (TryTracked(structure, out var entry))
            Record("structure_kill_requested", "Structure.Kill", entry,
                environmentImpactBytes: entry is null ? null : DirectEnvironmentImpact(entry.Key));
    }
#endif
}
