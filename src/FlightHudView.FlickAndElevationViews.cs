/*
 * Declares the private nested data holders the heads-up display keeps for its gauge,
 * flick-training and collision views. The aliases make Vector3 and Quaternion mean the
 * System.Numerics types, so the impact and projection records carry plain numeric values, while
 * Transform, GameObject, HudLine and TextMeshPro members point at scene objects.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Il2CppTMPro;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.ProjectionAndBoxRecords.cs
	private readonly record struct SceneImpact(float Seconds, bool Player, Vector3 StructureOffset, Quaternion StructureRotation, Vector3 PlayerOffset);
#endif

	private sealed record ElevationPanel(Transform Root, HudLine Bar, HudLine UpperCap, HudLine LowerCap, HudLine Ground, HudLine Pointer)
	{
		/// <summary>
		/// Unlike the positional members this property is settable, and it starts as null.
		/// </summary>
		public ElevationHeights? Shown { get; set; }
	}

	private sealed class FlickDisplayView(
		GameObject root,
		Transform goal,
		HudLine handSegment,
		FlickAxisView hand,
		Transform readoutRoot,
		TextMeshPro cycle,
		TextMeshPro axisDrift,
		TextMeshPro plasticShift)
	{
		public GameObject Root { get; } = root;
		public Transform Goal { get; } = goal;
		public HudLine HandSegment { get; } = handSegment;
		public FlickAxisView Hand { get; } = hand;
		/// <summary>
		/// Not a constructor parameter: the list starts empty, and only its contents can change
		/// later.
		/// </summary>
		public List<FlickStructureView> Structures { get; } = [];
		public Transform ReadoutRoot { get; } = readoutRoot;
		public TextMeshPro Cycle { get; } = cycle;
		public TextMeshPro AxisDrift { get; } = axisDrift;
		public TextMeshPro PlasticShift { get; } = plasticShift;
	}

	private sealed record FlickAxisView(HudLine Axis, HudLine Tick);

	private sealed record FlickStructureView(GameObject Root, Transform BodyCenter, Transform Goal, Transform EffectiveGoal, HudLine PositionConnector, FlickAxisView Target, FlickAxisView Body);

	/// <summary>
	/// The contact and lifetime fields default to zero or false, so only key, shape, wire and
	/// rotation are needed. Equality compares the Wire array by reference, not by contents.
	/// </summary>
#if REPEATED_COPY // built from FlightHudView.ProjectionAndBoxRecords.cs
	private readonly record struct ProjectionBody(
		StructureKey Key,
		Vector3 Center,
		Vector3 HalfExtents,
		bool Sphere,
		Vector3[][] Wire,
		Quaternion Rotation,
		float ContactExtent = 0,
		bool InContact = false,
		bool Released = false,
		float Age = 0,
		float Retain = 0);
#endif
}
