using System.IO.Compression;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppBucketheadEntertainment.Behaviours.Movement.Physics;
using Il2CppTMPro;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.SDK;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BucketheadBehaviour = Il2CppBucketheadEntertainment.Behaviours.Movement.Physics.Behaviour;
using GameObject = UnityEngine.GameObject;
using Cursor = UnityEngine.Cursor;
using Object = UnityEngine.Object;
using UnityRenderer = UnityEngine.Renderer;
using Image = UnityEngine.UI.Image;
using Outline = UnityEngine.UI.Outline;
using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;
using Text = UnityEngine.UI.Text;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{

    /// <summary>
    /// Record equality compares Base, Scale and Outline member by member, so two instances built
    /// from equal parts are equal.
    /// </summary>
    private sealed record HudMeshShape(
        ColliderShape Base,
        Vec3 Scale,
        ColliderShape Outline);

    /// <summary>
    /// Bundles the inputs of one hit-warning check. As a readonly struct it is copied when passed,
    /// so no callee can change the caller's values.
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
        float PullForce);
#endif


#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
    private readonly record struct HudModifierForce(
        nint Routine,
        string Modifier,
        int BodyId,
        double FixedTime,
        double ObservedSeconds,
        float StepSeconds,
        Vector3 VelocityChange,
        bool Repeated,
        bool Continues)
    {
    }
#endif

    /// <summary>
    /// ContactEndedAt may be left out and then stays null.
    /// </summary>
    private sealed record IronBootsTarget(
        Structure Structure,
        ContactKey? Pair,
        bool FootContact,
        Rigidbody VrBody,
        Transform TrackingOrigin,
        IronBootsApproach Approach,
        bool ShowOnLoss,
        double? ContactEndedAt = null);

    /// <summary>
    /// TorqueBefore falls back to Vector3.zero and Drive to null when the caller omits them.
    /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
    internal readonly record struct HudModifierStep(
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
#endif
}
