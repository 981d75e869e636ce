/*
 * Estimates how a player's collider struck a structure, finds outlines for nearby structures on
 * the heads-up display, and tracks foot contact with box structures for the jump diagram. Break
 * estimates take the closest points between the two colliders, reject gaps over 0.25 m, and derive
 * a relative velocity and a contact normal. Outline reads share per-collider caches: owner
 * lookups, collider shapes and mesh outlines. Foot-contact sampling keeps one current
 * `ironBootsTarget`, and `ReadIronBoots` and `RetainIronBootsBreak` later read or replace it.
 * `SampleIronBootsVelocity` stores a vertical velocity stamped with its tick, and later reads use
 * it only when the tick and body still match.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using UnityEngine;
using UnityEngine.UI;
using Il2CppRUMBLE.Environment;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Utilities;
using Il2CppRUMBLE.MoveSystem.UI;
using Il2CppRUMBLE.MoveSystem.UserSettings;
using Il2CppRUMBLE.Pauses;
using Il2CppTMPro;
namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable {
	private HudPlayerBreakContact? ReadHudBreakEstimate(
			StructureKey key, CombatMeasurement combat, Collider hitbox,
			Collider structure, HudPlayerCollider player) {
		(Vector3 surfacePoint, Vector3 patchPoint) = ClosestHudSurfaces(structure, hitbox);
		Vector3 gap = patchPoint - surfacePoint;
		// 0.0625 is 0.25 squared, so gaps longer than 0.25 m are rejected. Writing it as `!(x <=
		// ...)` also rejects a NaN gap, because every comparison with NaN is false.
		if (!(gap.sqrMagnitude <= 0.0625f))
			return null;
		// The frame is centred on the body's centre of mass and keeps only its yaw. When no yaw
		// can be taken from the rotation, it falls back to the identity rotation.
		System.Numerics.Vector3 pivot = FlightContactPatches.Vector(
			FlightRuntime.ToVec3(body.worldCenterOfMass));
		var frame = new HudBodyFrame(pivot, FlightContactPatches.Yaw(
			FlightRuntime.ToQuat(body.rotation)) ?? System.Numerics.Quaternion.Identity);
		HudContactPlacement sourceBox = ReadHudOutlinePlacement(key, structure, frame) with {
			Player = player
		};
		System.Numerics.Vector3 contactPoint = FlightContactPatches.Vector(FlightRuntime.ToVec3(patchPoint));
		// If the player collider gives no surface point, the hitbox-side patch point is used
		// for the player as well.
		System.Numerics.Vector3 playerPoint = player.PointOnSurface(contactPoint) ?? contactPoint;
		HudBoxPreview? sourcePreview = sourceBox.Box;
		// The centre is taken from the box preview first, then from the mesh outline, and last
		// from the world bounds of the structure collider.
		System.Numerics.Vector3 sourceCenter = sourcePreview?.Center
			?? sourceBox.Mesh?.Center
			?? FlightContactPatches.Vector(FlightRuntime.ToVec3(structure.bounds.center));
		Rigidbody hitboxBody = hitbox.attachedRigidbody;
		bool onPlayerBody = hitboxBody == body;
		// A recorded fixed-step velocity is used only if it belongs to the current segment and the
		// last physics tick, so a stale reading from an earlier step is never mixed in.
		Vec3? recordedVelocity = hitboxBody != null
			&& fixedBodies.TryGetValue(hitboxBody.GetInstanceID(), out var fixedMotion)
			&& fixedMotion.Motion.Segment == session.Segment
			&& fixedMotion.Motion.Tick == session.LastPhysicsTick
			? fixedMotion.Motion.Body.LinearVelocityWorld
			: null;
		// When the hitbox is on the player's own body, the combat measurement's player velocity
		// wins. Otherwise the fixed-step record comes first, then the live rigidbody velocity. A
		// hitbox with no rigidbody falls back to the player body's velocity.
		Vec3 playerVelocity = onPlayerBody
			? combat.PlayerPhysicsBody?.Positional
				?? recordedVelocity
				?? FlightRuntime.ToVec3(hitboxBody == null ? body.linearVelocity : hitboxBody.linearVelocity)
			: recordedVelocity
				?? FlightRuntime.ToVec3(hitboxBody == null ? body.linearVelocity : hitboxBody.linearVelocity);
		// Structure velocity minus player velocity. For example, a structure at (0,0,-3) and a
		// player at (0,0,2) give (0,0,-5).
		System.Numerics.Vector3 relativeVelocity = FlightContactPatches.Vector(combat.FirstStructure.Positional)
			- FlightContactPatches.Vector(playerVelocity);
		// Unity's `normalized` returns the zero vector for near-zero input, so an unresolved
		// normal stays zero rather than becoming NaN.
		Vector3 normal = EstimateBreakNormal(
			hitbox, structure, patchPoint, gap)
			.normalized;
		float? projectedSpeed = ProjectHudSpeed(
			new Vector3(relativeVelocity.X, relativeVelocity.Y, relativeVelocity.Z), normal);
		var sourcePatch = new HudContactPatch(
			[], null, null, playerPoint);
		// A non-finite relative velocity is reported as null. The normal is attached only when a
		// projected speed could be computed.
		return new HudPlayerBreakContact(sourceBox, sourcePatch, sourceCenter,
			FlightContactPatches.IsFinite(relativeVelocity)
				? relativeVelocity
				: null,
			projectedSpeed, true, true, hitbox.GetInstanceID(),
			projectedSpeed.HasValue
				? FlightContactPatches.Vector(FlightRuntime.ToVec3(normal))
				: null);
	}

	/// <summary>
	/// There are three ways to get the normal. Overlapping colliders use penetration depenetration.
	/// Separated ones raycast back onto the structure surface. Failing both, the raw gap vector is
	/// returned unnormalised, and the caller normalises it.
	/// </summary>
	private Vector3 EstimateBreakNormal(
			Collider hitbox, Collider structure, Vector3 playerPoint,
			Vector3 gap) {
		float distance = gap.magnitude;
		// A gap of 1e-4 m or less, or NaN, is treated as the colliders touching or overlapping.
		// Then the surface points give no direction, so the penetration test supplies one.
		if (!(distance > 1e-4f)) {
			try {
				Transform hitboxTransform = hitbox.transform;
				Transform structureTransform = structure.transform;
				if (Physics.ComputePenetration(hitbox,
					hitboxTransform.position, hitboxTransform.rotation,
					structure, structureTransform.position, structureTransform.rotation,
					out Vector3 overlapNormal, out float overlapDistance))
					return overlapNormal;
			} catch (Exception ex) { ReportFailure("hud_break_overlap_normal", ex); }
			// Returns zero when the colliders are not actually overlapping or the query threw. The
			// caller then gets no projected speed direction from it.
			return Vector3.zero;
		}
		try {
			// The ray starts at the patch point and runs back toward the structure's surface
			// point. Its length is the gap plus 1 cm, so it still reaches the surface. A hit
			// normal counts only if it points the same way as the gap, away from the structure
			// toward the patch.
			if (structure.Raycast(
				new Ray(playerPoint, -gap / distance),
				out var hit, distance + 1e-2f)
				&& Vector3.Dot(hit.normal, gap) > 0f)
				return hit.normal;
		} catch (Exception ex) {
			ReportFailure("hud_break_surface_normal", ex);
		}
		return gap;
	}

	/// <summary>
	/// Gives the player capsule as a nearby-collider entry. Its frame sits at the centre of mass
	/// with no rotation, so the capsule is placed relative to the body itself.
	/// </summary>
	public HudNearbyCollider? ReadHudPlayerReference() {
		CapsuleCollider? capsule = controller.PlayerPhysics.pillBodyCollider;
		HudPlayerCollider? player = capsule == null ? null : ReadHudPlayerCollider(capsule);
		if (capsule == null || player == null) return null;
		var frame = new HudBodyFrame(FlightContactPatches.Vector(FlightRuntime.ToVec3(body.worldCenterOfMass)), System.Numerics.Quaternion.Identity);
		return new HudNearbyCollider(capsule.GetInstanceID(), new HudContactPlacement(frame, player, null, null));
	}

	/// <summary>
	/// Resolves the structure that owns a collider, keeping both hits and misses keyed by instance
	/// ID so the search runs once per collider. A cached owner that Unity reports as destroyed
	/// compares equal to null and is looked up again.
	/// </summary>
	private Structure? FindHudStructure(Collider collider) {
		int id = collider.GetInstanceID();
		if (hudNonStructures.Contains(id)) return null;
		if (hudOwners.TryGetValue(id, out Structure? known) && known != null)
			return known;
		Structure? owner = FindStructure(collider);
		// Both caches are cleared together once their combined size reaches the limit, before the
		// new entry is added. This bounds memory without tracking per-entry age.
		if (hudOwners.Count + hudNonStructures.Count >= HudOwnerCacheLimit) {
			hudOwners.Clear();
			hudNonStructures.Clear();
		}
		if (owner == null) hudNonStructures.Add(id);
		else hudOwners[id] = owner;
		return owner;
	}

	/// <summary>
	/// Returns null for a missing or inactive collider. Callers pass possibly-null physics
	/// colliders straight in.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.PlayerBreakContact.cs
	private HudPlayerCollider? ReadHudPlayerCollider(Collider? collider) {
		if (collider == null || !ColliderActive(collider)) return null;
		HudColliderFrame frame = HudColliderFrame.From(Frame(
			ColliderPhysicsFrame(collider, collider.attachedRigidbody)));
		return HudPlayerCollider.Build(ReadShape(collider), frame);
	}
#endif

	/// <summary>
	/// Fills `hudOverlap` with the colliders within `HudRangeMetres` and returns how many there
	/// are. Triggers are skipped and all layers are included.
	/// </summary>
	private int QueryHudColliders(Vector3 center) {
		try {
			hudOverlap ??= new Il2CppReferenceArray<Collider>(32);
			while (true) {
				int count = Physics.OverlapSphereNonAlloc(center,
					HudRangeMetres, hudOverlap, -1,
					QueryTriggerInteraction.Ignore);
				// A result that fills the whole buffer may be truncated. So the buffer is doubled
				// and the query repeated until the count is strictly smaller; 32 hits in a 32-slot
				// buffer triggers a retry with 64 slots.
				if (count < hudOverlap.Length) return count;
				hudOverlap = new Il2CppReferenceArray<Collider>((long)checked(count * 2));
			}
		} catch (Exception ex) {
			// An overflow in `checked` or any query exception sets the failure flag and reports
			// zero colliders.
			hudOverlapFailed = true;
			ReportFailure("hud_proximity_query", ex);
			return 0;
		}
	}

	/// <summary>
	/// Outlines are skipped for structures already marked destroyed. The list for a key is created
	/// even when this collider yields no box or mesh to add.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private void AddHudOutline(StructureKey key, Collider collider, HudBodyFrame origin) {
		if (destroyedHudKeys.Contains(key)) return;
		if (!hudNearby.TryGetValue(key, out List<HudNearbyCollider>? nearby))
			hudNearby[key] = nearby = new List<HudNearbyCollider>();
		HudContactPlacement placement = ReadHudOutlinePlacement(key, collider, origin);
		if (placement.Box != null || placement.Mesh != null)
			nearby.Add(new HudNearbyCollider(collider.GetInstanceID(), placement));
	}
#endif

	/// <summary>
	/// Places a structure collider's outline in the given body frame. Collider shapes are cached
	/// per structure and collider ID, and convex mesh outlines are cached with the scale they were
	/// built for.
	/// </summary>
	private HudContactPlacement ReadHudOutlinePlacement(StructureKey key, Collider collider, HudBodyFrame origin) {
		int id = collider.GetInstanceID();
		Rigidbody rigidbody = collider.attachedRigidbody!;
		HudColliderFrame frame = HudColliderFrame.From(Frame(
			ColliderPhysicsFrame(collider, rigidbody)));
		if (!hudShapes.TryGetValue((key, id), out ColliderShape? shape))
			hudShapes[(key, id)] = shape = ReadShape(collider);
		if (shape?.Kind == "mesh" && shape.Convex == true && shape.MeshBounds.HasValue) {
			MeshLocalBounds localBounds = shape.MeshBounds.Value;
			var cacheKey = (key, id);
			Vec3 scale = FlightRuntime.ToVec3(collider.transform.lossyScale);
			// The outline is rebuilt when the cached shape changed or the scale drifted. A baked
			// wireframe matching the shape, game version and scale is preferred; otherwise
			// contours are captured from the live collider.
			if (!hudMeshes.TryGetValue(cacheKey, out HudMeshShape? cached)
				|| cached.Base != shape || !Near(cached.Scale, scale)) {
				MeshEdge[]? baked = FlightBakedWireframes.Match(
					shape, session.GameVersion, scale);
				ColliderShape adapted = baked == null
					? shape with { MeshContours = CaptureMeshContours(
						collider, rigidbody, localBounds) }
					: shape with { MeshEdges = baked };
				hudMeshes[cacheKey] = cached = new HudMeshShape(
					shape, scale, adapted);
			}
			shape = cached.Outline;
		}
		var structureCollider = new HudStructureCollider(shape, frame);
		HudContactPlacement placement = structureCollider.Place(origin, null, null);
		// When neither a box nor a mesh could be placed, a box preview is built from the mesh's
		// local bounds in the collider frame. Without those bounds it uses the world-space bounds
		// under an identity frame, so the box is axis-aligned in world space.
		if (placement.Box == null && placement.Mesh == null
			&& structureCollider.AllowsBoundsPreview) {
			HudBoxPreview? preview = null;
			if (shape.MeshBounds is MeshLocalBounds modelBounds) {
				preview = FlightBoxPreview.Build(
					null, new ColliderShape("box",
						new Vec3(modelBounds.Center.X,
							modelBounds.Center.Y,
							modelBounds.Center.Z),
						new Vec3(modelBounds.Size.X,
							modelBounds.Size.Y,
							modelBounds.Size.Z),
						null, null, null, null,
						null, null, null, null,
						null, null), frame);
			}
			if (preview == null) {
				Bounds bounds = collider.bounds;
				preview = FlightBoxPreview.Build(
					null, new ColliderShape("box", FlightRuntime.ToVec3(bounds.center),
						FlightRuntime.ToVec3(bounds.size), null, null, null, null,
						null, null, null),
					HudColliderFrame.From(Frame(Matrix4x4.identity)));
			}
			placement = placement with { Box = preview };
		}
		return placement;
	}

	/// <summary>
	/// Needs a physics tick. A jump seen by the gate for this structure starts a fresh contact and
	/// drops the current target. The break evidence uses the combat manager's jump-event factors.
	/// </summary>
	private IronBootsBreakEvidence? MeasureIronBootsBreak(
			Tracked entry, CombatMeasurement motion,
			out IronBootsApproach? jumpDiagram) {
		jumpDiagram = null;
		if (session.LastPhysicsTick is not long tick) return null;
		if (ironBootsGate.ObserveJump(entry.Key, tick))
			StartIronBootsContact();
		if (!ironBootsGate.Allows(entry.Key, motion.PlayerVrBody?.Positional.Y))
			return null;
		Il2CppRUMBLE.Players.Subsystems.PlayerVR? vr = controller.PlayerVR;
		CombatManager? combat = SceneSingleton<CombatManager>.instance;
		if (vr == null || combat == null) return null;
		System.Numerics.Vector3 foot = FlightContactPatches.Vector(FlightRuntime.ToVec3(vr.GetFeetPosition()));
		System.Numerics.Vector3 structure = FlightContactPatches.Vector(FlightRuntime.ToVec3(entry.Structure.transform.position));
		IronBootsBreakEvidence? evidence = IronBootsBreakEvidence.Measure(
			motion, foot, structure, combat.playerJumpEventDotFactorPlayerVelocity,
			combat.minDotForJumpEvent);
		// The jump diagram is built only when enabled, when the player VR velocity and both points
		// are finite, and when the structure's collider is an active box. Failures are reported
		// and leave the diagram null.
		if (ironBootsEnabled && motion.PlayerVrBody is { } playerBody
			&& FlightContactPatches.IsFinite(foot) && FlightContactPatches.IsFinite(structure)) {
			try {
				Collider collider = entry.Structure.Collider;
				if (ColliderActive(collider) && collider.TryCast<BoxCollider>() is { } box) {
					PlayerPhysics? physics = controller.PlayerPhysics;
					int segment = session.Segment;
					double observedAt = session.ElapsedSeconds;
					StructureKey structureKey = entry.Key;
					System.Numerics.Vector3 velocity = FlightContactPatches.Vector(playerBody.Positional);
					HudStructureCollider jumpBox = ReadIronBootsBox(box);
					IronBootsAlignment? jumpAlignment = evidence?.Alignment;
					HudPlayerCollider? jumpPill = ReadHudPlayerCollider(physics?.pillBodyCollider);
					HudPlayerCollider? jumpFeet = ReadHudPlayerCollider(physics?.FootCollider);
					jumpDiagram = new IronBootsApproach(tick, segment, observedAt, structureKey,
						foot, structure, velocity, jumpBox,
						jumpAlignment, jumpPill, null, jumpFeet, true);
				}
			} catch (Exception ex) { ReportFailure("iron_boots_jump_diagram", ex); }
		}
		return evidence;
	}

	/// <summary>
	/// Describes the box in its own physics frame, using the collider's local centre and size.
	/// </summary>
	private static HudStructureCollider ReadIronBootsBox(BoxCollider box) {
		HudColliderFrame frame = HudColliderFrame.From(Frame(
			ColliderPhysicsFrame(box, box.attachedRigidbody)));
		var shape = new ColliderShape("box", FlightRuntime.ToVec3(box.center),
			FlightRuntime.ToVec3(box.size), null, null, null, null,
			null, null, null);
		return new HudStructureCollider(shape, frame);
	}

	/// <summary>
	/// Records foot or capsule contact with a box structure as the current jump-diagram target. It
	/// returns early whenever the contact is not loaded, not the gate's current foot contact, or
	/// not against a box.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private void SampleIronBoots(long tick, double observedAt, ContactObservation contact,
			Tracked entry, Collider playerCollider, Collider structureCollider) {
		try {
			if (!ColliderActive(playerCollider) || !IronBootsApproach.HasLoadedContact(contact)) return;
			PlayerPhysics? physics = controller.PlayerPhysics;
			Il2CppRUMBLE.Players.Subsystems.PlayerVR? playerVr = controller.PlayerVR;
			Rigidbody? playerRigidbody = physics?.VRrigidbody;
			// Only foot and capsule hitboxes carry a feet position, so hand or other contacts
			// never produce a foot contact.
			System.Numerics.Vector3? actualFeet = playerVr != null
				&& (contact.PlayerHitbox == "foot" || contact.PlayerHitbox == "capsule")
				? FlightContactPatches.Vector(FlightRuntime.ToVec3(playerVr.GetFeetPosition()))
				: null;
			ContactGeometry? feet = actualFeet is { } feetPoint
				? IronBootsApproach.FindFootContact(
					contact, body.worldCenterOfMass.y, feetPoint)
				: null;
			if (ironBootsGate.ObserveContact(contact.Pair, entry.Key, tick, feet != null))
				StartIronBootsContact();
			if (!ironBootsEnabled || !ironBootsGate.IsCurrentFootContact(entry.Key) || feet == null
				|| actualFeet is not { } footApproach
				|| structureCollider.TryCast<BoxCollider>() is not { } box)
				return;
			// A different contact pair that is still current and active keeps the target, unless
			// it was capsule contact and this one is a foot. So foot contact can replace capsule
			// contact, but not the other way round.
			if (ironBootsTarget is { } existing && existing.Pair != contact.Pair
				&& existing.Approach.IsCurrent(tick, session.Segment, observedAt)
				&& IsIronBootsContactActive(existing)
				&& (existing.FootContact || contact.PlayerHitbox != "foot"))
				return;
			Transform? playerOrigin = playerVr?.Origin;
			if (playerOrigin == null) return;
			var partOwner = SceneSingleton<CombatManager>.instance;
			System.Numerics.Vector3 structure = FlightContactPatches.Vector(FlightRuntime.ToVec3(entry.Structure.transform.position));
			System.Numerics.Vector3 playerVelocity = playerRigidbody == null
				? System.Numerics.Vector3.Zero
				: FlightContactPatches.Vector(FlightRuntime.ToVec3(playerRigidbody.linearVelocity));
			IronBootsAlignment? alignment = partOwner == null ? null
				: IronBootsAlignment.Evaluate(playerVelocity, footApproach, structure,
					partOwner.playerJumpEventDotFactorPlayerVelocity,
					partOwner.minDotForJumpEvent);
			// For foot contact, the pill comes from the body capsule and the feet from the
			// contacting collider. For capsule contact, the contacting collider is the pill and
			// there are no feet.
			HudPlayerCollider? pill = ReadHudPlayerCollider(contact.PlayerHitbox == "foot"
				? physics?.pillBodyCollider : playerCollider);
			HudPlayerCollider? feetPlayer = contact.PlayerHitbox == "foot"
				? ReadHudPlayerCollider(playerCollider) : null;
			IronBootsApproach geometry = new IronBootsApproach(tick, session.Segment,
				observedAt, entry.Key, footApproach, structure, playerVelocity,
				ReadIronBootsBox(box), alignment, pill, feet, feetPlayer, false);
			// Whether to keep showing the diagram after contact ends depends on the gate and the
			// vertical velocity. That velocity comes from the pre-solve sample when it matches
			// this tick.
			bool showOnLoss = ironBootsGate.Allows(entry.Key,
				ReadIronBootsVerticalVelocity(playerRigidbody, tick,
					playerVelocity.Y));
			ironBootsTarget = new IronBootsTarget(entry.Structure,
				contact.Pair, contact.PlayerHitbox == "foot", playerRigidbody,
				playerOrigin, geometry, showOnLoss, null);
		} catch (Exception ex) { ReportFailure("iron_boots_contact", ex); }
	}
#endif

#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private void SampleIronBootsVelocity(long tick) {
		// Cleared first, so a missing body or a failed read leaves no sample from an earlier tick.
		ironBootsPreSolve = null;
		try {
			Rigidbody? vr = controller.PlayerPhysics?.VRrigidbody;
			if (vr != null) ironBootsPreSolve = (tick, vr, vr.linearVelocity.y);
		} catch (Exception ex) { ReportFailure("iron_boots_vertical_velocity", ex); }
	}
#endif

	/// <summary>
	/// Uses the stored pre-solve value only for the same tick and body. For example, a sample (100,
	/// body, -2.5) gives -2.5 at tick 100, but at tick 101 the fallback or live velocity is used.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private float? ReadIronBootsVerticalVelocity(Rigidbody? vrBody, long? tick,
			float? fallback = null) {
		if (vrBody == null) return null;
		return ironBootsPreSolve is { } presolve
			&& presolve.Item1 == tick && presolve.Item2 == vrBody
				? presolve.Item3
				: fallback ?? vrBody.linearVelocity.y;
	}
#endif

	/// <summary>
	/// Drops the current target and tells the session a new contact began at this frame.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private void StartIronBootsContact() {
		ironBootsTarget = null;
		session.StartIronBootsContact(Time.frameCount);
	}
#endif

	/// <summary>
	/// The target is shown only to the same tracking origin and VR body it was recorded with. While
	/// contact holds, its show flag is refreshed and any end time cleared. The end time is stamped
	/// once, at first loss, so the hold period counts from then.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	public IronBootsDisplay? ReadIronBoots(Transform? trackingOrigin, double now, double holdSeconds) {
		try {
			IronBootsTarget? target = ironBootsTarget;
			if (target == null || trackingOrigin == null || trackingOrigin != target.TrackingOrigin)
				return null;
			PlayerPhysics? physics = controller.PlayerPhysics;
			if (physics == null || physics.VRrigidbody != target.VrBody) return null;
			if (IsIronBootsContactActive(target)) {
				bool showOnLoss = ironBootsGate.Allows(target.Approach.Structure,
					ReadIronBootsVerticalVelocity(
						target.VrBody, session.LastPhysicsTick));
				if (showOnLoss != target.ShowOnLoss || target.ContactEndedAt != null)
					ironBootsTarget = target = target with { ShowOnLoss = showOnLoss, ContactEndedAt = null };
			} else if (target.ContactEndedAt == null)
				ironBootsTarget = target = target with { ContactEndedAt = now };
			return target.ShowOnLoss
				? IronBootsDisplay.Read(target.Approach, session.Segment, now,
					target.ContactEndedAt, holdSeconds)
				: null;
		} catch (Exception ex) { ReportFailure("iron_boots_read", ex); return null; }
	}
#endif

	/// <summary>
	/// `AfterBreak` returns the same instance when the break changes nothing, and the target is
	/// then left alone. Otherwise the target is replaced by one with no contact pair, so it counts
	/// as ended and is always shown.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	public void RetainIronBootsBreak(GameplayObservation destruction) {
		if (!ironBootsEnabled) return;
		IronBootsTarget? target = ironBootsTarget;
		IronBootsApproach? geometry = target?.Approach;
		IronBootsApproach? updated = IronBootsDisplay.AfterBreak(destruction, geometry);
		if (ReferenceEquals(updated, geometry)) return;
		ironBootsTarget = null;
		Transform? trackingOrigin = controller.PlayerVR?.Origin;
		if (updated != null && trackingOrigin != null)
			ironBootsTarget = new IronBootsTarget(null, null, false,
				controller.PlayerPhysics?.VRrigidbody, trackingOrigin, updated,
				true, (target?.Approach.Structure == updated.Structure
					? target?.ContactEndedAt
					: null) ?? destruction.Stamp.TimeSeconds);
	}
#endif

	/// <summary>
	/// The contact counts as active only if its pair is still tracked on the same structure with
	/// both colliders active. The structure object must also be live, the player's current foot or
	/// capsule collider must match, and a foot contact must still be found near the recorded feet.
	/// </summary>
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	private bool IsIronBootsContactActive(IronBootsTarget target) {
		if (target.Pair is not ContactKey pair || !contacts.TryGetValue(pair, out ActiveContact? active)
			|| active.Last.Structure != target.Approach.Structure
			|| !ColliderActive(active.PlayerCollider) || !ColliderActive(active.OtherCollider)
			|| target.Structure == null || !target.Structure.gameObject.activeInHierarchy) return false;
		PlayerPhysics? physics = controller.PlayerPhysics;
		Collider? current = target.FootContact ? physics?.FootCollider : physics?.pillBodyCollider;
		return current == active.PlayerCollider
			&& IronBootsApproach.FindFootContact(active.Last,
				body.worldCenterOfMass.y,
				target.Approach.Feet) != null;
	}
#endif
#if REPEATED_COPY // built from StructureTelemetry.IronBoots.cs
	public bool ObserveHudModifierSteps { get; private set; }
#endif
}
