/*
 * Declares the value records that StructureTelemetry keeps: a collider snapshot with its bounds
 * and pose, the inputs of one hit-warning check, a mesh shape pair with a scale, one modifier
 * physics step and a boots target. Being records, they compare by the values of their members.
 * Their properties are init-only, so a changed copy is made with a with-expression rather than by
 * assignment.
 */
using System;
using System.Text.Json;
using MelonLoader;
using Il2CppBucketheadEntertainment.Plugins.LightAnimationMarker;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Utilities;
using Il2CppSystem.Reflection;
using Il2CppTMPro;
using Il2CppUI.Builder;
using Il2CppUI.CosmeticsMenu;
using Il2CppUI.UIElements.MenuPanels;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
    private readonly partial record struct HudPlayerHitbox(Collider Collider, Bounds Bounds, Vector3 Position, Quaternion Rotation)
    {
        /// <summary>
        /// Declaring the property explicitly, initialised from the same-named parameter, replaces
        /// the generated one, while deconstruction and equality still go through it.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
        public Collider Collider { get; init; } = Collider;
#endif
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
        public Bounds Bounds { get; init; } = Bounds;
#endif
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
        public Vector3 Position { get; init; } = Position;
#endif
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
        public Quaternion Rotation { get; init; } = Rotation;
#endif
    }

    /// <summary>
    /// Gathers every input of a single hit-warning evaluation into one readonly value, so it can be
    /// passed around as a unit without later changes leaking back.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.TrackedAndWarningContext.cs
    private readonly record struct HudHitWarningContext(
        CombatManager Manager,
        Player Player,
        int CollisionMask,
        Vector3 VrVelocity,
        Vector3 BodyVelocity,
        Vector3 BodyAcceleration,
        float MinimumSpeed,
        float ScoreThreshold,
        Vector3 PlayerCenter,
        float PullForce)
    {
        public CombatManager Manager { get; init; } = Manager;
        public Player Player { get; init; } = Player;
        public int CollisionMask { get; init; } = CollisionMask;
        public Vector3 VrVelocity { get; init; } = VrVelocity;
        public Vector3 BodyVelocity { get; init; } = BodyVelocity;
        public Vector3 BodyAcceleration { get; init; } = BodyAcceleration;
        public float MinimumSpeed { get; init; } = MinimumSpeed;
        public float ScoreThreshold { get; init; } = ScoreThreshold;
        public Vector3 PlayerCenter { get; init; } = PlayerCenter;
        public float PullForce { get; init; } = PullForce;
    }
#endif

    /// <summary>
    /// A class record, so copies share one instance by reference while equality still compares
    /// Base, Scale and Outline.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.MeshShapeAndBootsTarget.cs
    private sealed record HudMeshShape(ColliderShape Base, Vec3 Scale, ColliderShape Outline);
#endif

    internal readonly partial record struct HudModifierStep(
        StructureTelemetry Owner,
        StructureKey Key,
        Rigidbody Body,
        nint Routine,
        string Modifier,
        double FixedTime,
        float StepSeconds,
        Vector3 ForceBefore,
        Vector3 TorqueBefore = default,
        ModifierDrive? Drive = null);

    /// <summary>
    /// Pair is nullable and ContactEndedAt defaults to null when omitted, so readers must handle
    /// both being absent.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.MeshShapeAndBootsTarget.cs
    private sealed record IronBootsTarget(
        Structure Structure,
        ContactKey? Pair,
        bool FootContact,
        Rigidbody VrBody,
        Transform TrackingOrigin,
        IronBootsApproach Approach,
        bool ShowOnLoss,
        double? ContactEndedAt = null);
#endif
}
