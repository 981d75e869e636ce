/*
 * Turns each frame's hand positions and a target rotation into display data: the unit line between
 * the hands with a reference tick carried along it, the same axis pair carried by the target,
 * effective and body rotations, a running twist total and an axis-drift vector. The first valid
 * sample fixes the reference and stores it in the target's local frame. That state persists across
 * calls until Reset. Invalid input, a large hand jump or a near-reversed line clears it, and the
 * next good sample starts a new reference.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal readonly record struct FlickDisplayFrame(
        StructureKey Structure,
        Vector3 Left,
        Vector3 Right,
        Vector3 Center,
        Vector3 PositionTarget,
        Vector3 EffectivePositionTarget,
        Vector3 PositionShift,
        bool HasEffectivePosition,
        FlickAxis Hand,
        FlickAxis Target,
        FlickAxis Body,
        float? Cycle,
        Vector3 AxisDriftDegrees);

    internal sealed class FlickDisplay
    {
        private const float MinimumSeparation = 0.02f;
        /// <summary>
        /// Dot-product threshold for a hand line about 174° or more away from the initial line,
        /// where the rotation between the two lines has no well-defined axis.
        /// </summary>
        private const float Antipodal = -0.995f;
        private const float MinimumProjectedTick = 0.15f;
        /// <summary>
        /// Largest allowed per-sample movement of either hand; it is compared squared against each
        /// hand's squared displacement.
        /// </summary>
        private const float MaximumHandJump = 0.4f;

        private Vector3 initialLine;
        private Vector3 initialTick;
        /// <summary>
        /// The initial line and tick in the target's local frame, so Axis(rotation) carries them
        /// with any rotation; on the reference sample, Axis(target) returns exactly initialLine and
        /// initialTick.
        /// </summary>
        private Vector3 axisLocal;
        private Vector3 tickLocal;
        private Vector3 lastLeft;
        private Vector3 lastRight;
        private bool hasReference;
        private Twist targetTwist;

        public void Reset()
        {
            hasReference = false;
            targetTwist = default;
        }

        public FlickDisplayFrame? Sample(
            StructureKey structure,
            Vector3 left,
            Vector3 right,
            Quaternion target,
            Quaternion effectiveRotation,
            Quaternion body,
            Vector3 center,
            Vector3 positionTarget,
            Vector3 effectivePositionTarget,
            Vector3 positionShift,
            bool hasEffectivePosition)
        {
            var separation = right - left;
            var span = separation.magnitude;
            // Drops the sample when the hands are under 0.02 apart, when any checked vector has a
            // NaN or infinity, or when the target or body quaternion's squared norm is off from 1
            // by 0.01 or more.
            var valid = float.IsFinite(span)
                && span >= MinimumSeparation
                && Finite(center) && Finite(positionTarget)
                && (!hasEffectivePosition
                    || (Finite(effectivePositionTarget) && Finite(positionShift)))
                && ValidRotation(target) && ValidRotation(body);
            if (!valid)
            {
                Reset();
                return null;
            }

            var line = separation / span;
            if (hasReference && ((left - lastLeft).sqrMagnitude > MaximumHandJump * MaximumHandJump
                || (right - lastRight).sqrMagnitude > MaximumHandJump * MaximumHandJump))
            {
                Reset();
                return null;
            }

            if (!hasReference)
            {
                initialLine = line;
                // Seeds the tick from world up unless the line is within about 26° of vertical; a
                // line of (0,1,0) gives a dot of 1 and uses right, so the projection never
                // collapses to zero length.
                var global = Mathf.Abs(Vector3.Dot(line, Vector3.up)) < 0.9f
                    ? Vector3.up : Vector3.right;
                initialTick = Vector3.ProjectOnPlane(global, line).normalized;
                var inverse = Quaternion.Inverse(target);
                axisLocal = inverse * initialLine;
                tickLocal = inverse * initialTick;
                hasReference = true;
            }

            lastLeft = left;
            lastRight = right;

            // Near reversal, the reference tick is projected onto the plane of the current line
            // instead of being rotated from the initial line.
            var antipodal = Vector3.Dot(initialLine, line) <= Antipodal;
            var reference = antipodal
                ? Vector3.ProjectOnPlane(initialTick, line).normalized
                : Quaternion.FromToRotation(initialLine, line) * initialTick;
            var measureTarget = Axis(target);
            var cycle = MeasureCycle(measureTarget.Tick, line, reference, antipodal);
            var drift = RotationVector(Quaternion.FromToRotation(line, measureTarget.Direction));
            // The frame is still returned, but the reversed line is not kept as a baseline, so the
            // next sample builds a fresh reference.
            if (antipodal)
            {
                Reset();
            }

            return new FlickDisplayFrame(
                structure,
                left,
                right,
                center,
                positionTarget,
                effectivePositionTarget,
                positionShift,
                hasEffectivePosition,
                new FlickAxis(line, reference),
                Axis(effectiveRotation),
                Axis(body),
                cycle,
                drift);
        }

        private FlickAxis Axis(Quaternion rotation) =>
            new FlickAxis(rotation * axisLocal, rotation * tickLocal);

        private float? MeasureCycle(
            Vector3 tick,
            Vector3 line,
            Vector3 reference,
            bool antipodal)
        {
            var projected = Vector3.ProjectOnPlane(tick, line);
            // For a unit tick, a squared projection under 0.15² means the tick lies within about
            // 8.6° of the hand line, where its twist angle is unstable. Accumulation restarts.
            if (antipodal || projected.sqrMagnitude < MinimumProjectedTick * MinimumProjectedTick)
            {
                targetTwist = default;
                return null;
            }

            // Signed angle from the reference to the projected tick around the hand line, in the
            // range -180 to 180 degrees.
            var signed = Mathf.Atan2(
                Vector3.Dot(line, Vector3.Cross(reference, projected)),
                Vector3.Dot(reference, projected))
                * Mathf.Rad2Deg;
            return targetTwist.Append(signed);
        }

        private static Vector3 RotationVector(Quaternion rotation)
        {
            var vector = new Vector3(rotation.x, rotation.y, rotation.z);
            var magnitude = vector.magnitude;
            if (magnitude < 1e-6f)
            {
                return Vector3.zero;
            }

            // Gives an axis-angle vector in degrees. For example, 90° about y is (0, 0.707, 0,
            // 0.707): the magnitude is 0.707, 2·atan2(0.707, 0.707) gives 90, and the result is
            // (0, 90, 0).
            var degrees = 2 * Mathf.Atan2(magnitude, Mathf.Max(0, rotation.w)) * Mathf.Rad2Deg;
            return vector * (degrees / magnitude);
        }

        private static bool Finite(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        internal static bool ValidRotation(Quaternion value)
        {
            var magnitude = value.x * value.x
                + value.y * value.y
                + value.z * value.z
                + value.w * value.w;
            return Mathf.Abs(magnitude - 1) < 0.01f;
        }

        private struct Twist
        {
            private float? previous;
            private float total;

            public float Append(float signed)
            {
                // Unwraps the wrapped angle: the first call adds 0, and going from 170 to -170
                // adds DeltaAngle = 20, so the total keeps counting past ±180.
                total += Mathf.DeltaAngle(previous ?? signed, signed);
                previous = signed;
                return total;
            }
        }
    }
}
