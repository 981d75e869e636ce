/*
 * Predicts, over a short look-ahead, whether a moving box will overlap another. It sweeps the
 * exact relative linear motion and widens the box extents by bounds on every other kind of motion.
 * HitWarningMotion combines constant velocity and acceleration with two extras. A HitWarningDrive
 * is a velocity change spread over a short time. A HitWarningTurn is a constant-speed turn toward
 * the player. RelativeTo moves the motion into the other body's frame before TryOverlapWindow
 * clips per-axis slabs, and SampleCount sizes sampling over the resulting window. HudColliderFrame
 * builds origin-plus-axes frames from poses and affine frames.
 */
using System;
using System.Numerics;
using Il2CppRUMBLE.Player.Muscle;
using Il2CppRUMBLE.Players.Subsystems;

namespace RumbleFlightTrainer {
	internal static class FlightHitWarningSweep {
		public const float LookAheadSeconds = 0.35f;
		public const float DefaultPullForce = 300f;
		public const float SupportNormalY = 0.65f;

		/// <summary>
		/// True only when the normal points mostly up (Y at least 0.65), the relative speed is at
		/// most 1.75 and the speed along the normal is at most 1.1.
		/// </summary>
		public static bool IsGentleSupport(Vector3 normalTowardPlayer, Vector3 relativePointVelocity) {
			return normalTowardPlayer.Y >= SupportNormalY && relativePointVelocity.LengthSquared() <= 1.75f * 1.75f && Vector3.Dot(relativePointVelocity, normalTowardPlayer) <= 1.1f;
		}

		/// <summary>
		/// Slab test that starts from [0, horizon] and narrows it per axis to the times when offset
		/// + relativeVelocity·t lies within ±extent. Non-finite input or an emptied interval
		/// returns false, and enter and exit only mean something when it returns true.
		/// </summary>
		public static bool TryOverlapWindow(
			Vector3 offset,
			Vector3 combinedExtents,
			Vector3 relativeVelocity,
			out float enter,
			out float exit,
			float horizon = LookAheadSeconds) {
			exit = horizon;
			enter = 0f;
			return FlightContactPatches.IsFinite(offset)
			       && FlightContactPatches.IsFinite(combinedExtents)
			       && FlightContactPatches.IsFinite(relativeVelocity)
			       && ClipAxis(offset.X, combinedExtents.X, relativeVelocity.X, ref enter, ref exit)
			       && ClipAxis(offset.Y, combinedExtents.Y, relativeVelocity.Y, ref enter, ref exit)
			       && ClipAxis(offset.Z, combinedExtents.Z, relativeVelocity.Z, ref enter, ref exit);
		}

		private static bool ClipAxis(float offset, float extent, float velocity, ref float enter, ref float exit) {
			// An axis with no motion never changes overlap, so it keeps or rejects the whole
			// interval; the strict < means touching faces don't count.
			if (velocity == 0f)
				return MathF.Abs(offset) < extent;
			// Example: offset 3, extent 1, velocity -2 give a=2 and b=1, so this axis overlaps for
			// t in [1,2]. Negative velocity reverses the order, hence Min/Max.
			float a = (-extent - offset) / velocity;
			float b = (extent - offset) / velocity;
			enter = MathF.Max(enter, MathF.Min(a, b));
			exit = MathF.Min(exit, MathF.Max(a, b));
			return exit > enter;
		}
	}
	/// <summary>
	/// Velocity of fixed Speed rotating from Forward toward Sideways at Rate radians per second
	/// until AngleLimit. The default value has Rate 0, so every change is zero.
	/// </summary>
	internal readonly record struct HitWarningTurn(
		Vector3 Forward,
		Vector3 Sideways,
		float Speed,
		float Rate,
		float AngleLimit) {
		private const float MinimumSpeed = 0.5f;

		public bool IsActive => Rate > 0f;

		/// <summary>
		/// Rate is force/mass/speed, the angular rate a perpendicular force of that size gives.
		/// When grounded, both vectors lose Y so the turn stays horizontal. Returns default for bad
		/// force or mass, speed under 0.5, or a player dead ahead.
		/// </summary>
		public static HitWarningTurn TowardPlayer(Vector3 velocity, Vector3 toPlayer, float force, float mass, bool grounded) {
			if (force <= 0f || mass <= 0f || !float.IsFinite(force) || !float.IsFinite(mass))
				return default;
			if (grounded) {
				velocity.Y = 0f;
				toPlayer.Y = 0f;
			}
			float speed = velocity.Length();
			if (speed < MinimumSpeed || !float.IsFinite(speed))
				return default;
			Vector3 forward = velocity / speed;
			float along = Vector3.Dot(toPlayer, forward);
			Vector3 side = toPlayer - along * forward;
			float sine = side.Length();
			float rate = force / mass / speed;
			if (sine <= 0.0001f || !float.IsFinite(sine) || rate <= 0f || !float.IsFinite(rate))
				return default;
			// Example: velocity (2,0,0) and toPlayer (1,1,0) give along 1, side length 1 and limit
			// π/4. A player behind clamps along to 0, so the limit is at most π/2.
			return new HitWarningTurn(forward, side / sine, speed, rate, MathF.Atan2(sine, MathF.Max(0f, along)));
		}
		public Vector3 VelocityChange(float seconds) {
			if (!IsActive)
				return Vector3.Zero;
			float angle = MathF.Min(seconds * Rate, AngleLimit);
			float halfSine = MathF.Sin(angle * 0.5f);
			// Speed·(sinθ·Sideways − (1−cosθ)·Forward), with 1−cosθ written as 2sin²(θ/2) to keep
			// precision at small angles.
			return Speed * (MathF.Sin(angle) * Sideways - 2f * halfSine * halfSine * Forward);
		}
		public Vector3 Displacement(float seconds) {
			var (forwardTravel, sideTravel) = DisplacementComponents(seconds);
			return forwardTravel * Forward + sideTravel * Sideways;
		}
		/// <summary>
		/// Per-axis bound by the triangle inequality. sideTravel needs no Abs because AngleLimit is
		/// at most π/2.
		/// </summary>
		public Vector3 DisplacementBound(float seconds) {
			var (forwardTravel, sideTravel) = DisplacementComponents(seconds);
			return MathF.Abs(forwardTravel) * Vector3.Abs(Forward) + sideTravel * Vector3.Abs(Sideways);
		}

		/// <summary>
		/// Offset from straight travel at the starting velocity. During the turn this is
		/// Speed·t·(sinθ/θ − 1) forward and Speed·t·2sin²(θ/2)/θ sideways. Time after the limit
		/// adds the final velocity change times that time, so the forward part is never positive.
		/// </summary>
		private (float Forward, float Sideways) DisplacementComponents(float seconds) {
			if (!IsActive || seconds <= 0f)
				return default;
			float turningSeconds = MathF.Min(seconds, AngleLimit / Rate);
			float angle = turningSeconds * Rate;
			if (angle <= 0f)
				return default;
			float sine = MathF.Sin(angle);
			float sineOverAngle = sine / angle;
			float remainingSeconds = seconds - turningSeconds;
			float turnedSpeed = Speed * turningSeconds;
			float remainingSpeed = Speed * remainingSeconds;
			float forwardTravel = turnedSpeed * (sineOverAngle - 1f);
			float halfSine = MathF.Sin(angle * 0.5f);
			forwardTravel -= remainingSpeed * (2f * halfSine * halfSine);
			return (forwardTravel, turnedSpeed * (2f * halfSine * (halfSine / angle)) + remainingSpeed * sine);
		}
	}

	internal readonly record struct HitWarningDrive(Vector3 Acceleration, float Duration) {
		public static HitWarningDrive Forecast(Vector3 changePerStep, float step, bool queued, bool repeating) {
			if (!FlightContactPatches.IsFinite(changePerStep) || changePerStep.LengthSquared() <= 1e-8f || !float.IsFinite(step) || step <= 0f || (!queued && !repeating))
				return default;
			// A queued change acts for one step. A repeating one acts for three steps, capped at
			// 0.075 s but never under one step: step 0.02 gives 0.06, step 0.05 gives 0.075.
			float duration = repeating ? MathF.Max(step, MathF.Min(step * 3f, 0.075f)) : step;
			return new HitWarningDrive(changePerStep / step, duration);
		}

		public Vector3 VelocityChange(float seconds) {
			return Acceleration * MathF.Min(seconds, Duration);
		}
		public Vector3 Displacement(float seconds) {
			float active = MathF.Min(seconds, Duration);
			// Constant acceleration while active, then coasting: a·active²/2 + a·active·(seconds −
			// active).
			return Acceleration * (active * (seconds - .5f * active));
		}
	}

	internal readonly record struct HitWarningMotion(
		Vector3 Velocity,
		Vector3 Acceleration,
		Vector3 AngularVelocity,
		float RotationRadius,
		HitWarningDrive Drive = default,
		HitWarningTurn Turn = default,
		bool NoMovementInput = false) {
		public Vector3 Displacement(float seconds) {
			return seconds * (Velocity + .5f * seconds * Acceleration) + Drive.Displacement(seconds) + Turn.Displacement(seconds);
		}
		public Vector3 VelocityAt(float seconds) {
			return Velocity + seconds * Acceleration + Drive.VelocityChange(seconds) + Turn.VelocityChange(seconds);
		}
		/// <summary>
		/// Only the linear terms change; Drive, Turn and angular motion are kept.
		/// </summary>
		public HitWarningMotion RelativeTo(Vector3 velocity, Vector3 acceleration) {
			return this with {
				Velocity = Velocity - velocity,
				Acceleration = Acceleration - acceleration
			};
		}

		public Quaternion RotationAt(float seconds) {
			float speed = AngularVelocity.Length();
			return speed > 0.0001f ? Quaternion.CreateFromAxisAngle(AngularVelocity / speed, seconds * speed) : Quaternion.Identity;
		}
		/// <summary>
		/// Acceleration, drive, turn and rotation become extra extents taken at horizon. Rotation
		/// adds the chord 2R·sin(θ/2) to every axis, with θ capped at π so it stays within 2R.
		/// </summary>
		public bool TryOverlapWindow(Vector3 offset, Vector3 combinedExtents, float horizon, out float enter, out float exit) {
			float angle = MathF.Min(MathF.PI, AngularVelocity.Length() * horizon);
			float rotatedOffset = 2f * RotationRadius * MathF.Sin(angle * .5f);
			Vector3 displacementBound = Vector3.Abs(.5f * horizon * horizon * Acceleration)
				+ Vector3.Abs(Drive.Displacement(horizon))
				+ Turn.DisplacementBound(horizon)
				+ new Vector3(rotatedOffset);
			if (Velocity.LengthSquared() > 1e-8f || displacementBound.LengthSquared() > 1e-8f)
				return FlightHitWarningSweep.TryOverlapWindow(offset, combinedExtents + displacementBound, Velocity, out enter, out exit, horizon);
			// Nothing moves, so no window is reported and both times are zeroed.
			enter = exit = 0f;
			return false;
		}
		public int SampleCount(float enter, float exit) {
			// Uses the faster endpoint speed plus the tangential speed R·|ω|. The drive's end
			// inside the window is checked too, because the drive's speed gain stops there.
			float speed = MathF.Max(VelocityAt(enter).Length(), VelocityAt(exit).Length()) + RotationRadius * AngularVelocity.Length();
			if (Drive.Duration > enter && Drive.Duration < exit)
				speed = MathF.Max(speed, VelocityAt(Drive.Duration).Length() + RotationRadius * AngularVelocity.Length());
			// About one sample per 0.1 of travel, clamped to 8–16. A 0.2 s window at speed 6 gives
			// 12, and at speed 2 gives 4, which is raised to 8.
			return (int)Math.Clamp(MathF.Ceiling((exit - enter) * speed / 0.1f), 8f, 16f);
		}
	}
	/// <summary>
	/// From(AffineFrame) copies the axes as given, so they may carry scale; From(Pose) yields unit
	/// axes.
	/// </summary>
	internal readonly record struct HudColliderFrame(Vector3 Origin, Vector3 X, Vector3 Y, Vector3 Z) {
		public static HudColliderFrame From(AffineFrame frame) {
			return new HudColliderFrame(
				FlightContactPatches.Vector(frame.Origin),
				FlightContactPatches.Vector(frame.XAxis),
				FlightContactPatches.Vector(frame.YAxis),
				FlightContactPatches.Vector(frame.ZAxis));
		}

		public static HudColliderFrame? From(Pose pose) {
			var rotation = new Quaternion(pose.Rotation.X, pose.Rotation.Y, pose.Rotation.Z, pose.Rotation.W);
			var origin = FlightContactPatches.Vector(pose.Position);
			// A non-finite or near-zero quaternion can't be normalized, so the pose yields null.
			if (!FlightContactPatches.IsFinite(origin) || !float.IsFinite(rotation.LengthSquared()) || rotation.LengthSquared() < 0.000001f)
				return null;
			rotation = Quaternion.Normalize(rotation);
			return new HudColliderFrame(
				origin,
				Vector3.Transform(Vector3.UnitX, rotation),
				Vector3.Transform(Vector3.UnitY, rotation),
				Vector3.Transform(Vector3.UnitZ, rotation));
		}
		private Vector3 Direction(Vector3 local) {
			return local.X * X + local.Y * Y + local.Z * Z;
		}
		public Vector3 Point(Vector3 local) {
			return Origin + Direction(local);
		}
		/// <summary>
		/// Maps a child frame given in this frame's local space into this frame's parent space. The
		/// origin is mapped as a point and the axes as directions, without translation.
		/// </summary>
		public HudColliderFrame Compose(AffineFrame child) {
			return new HudColliderFrame(
				Point(FlightContactPatches.Vector(child.Origin)),
				Direction(FlightContactPatches.Vector(child.XAxis)),
				Direction(FlightContactPatches.Vector(child.YAxis)),
				Direction(FlightContactPatches.Vector(child.ZAxis)));
		}
	}
}
