/*
 * Declares the nested state types that StructureTelemetry holds: per-body controller estimates
 * with a list of fixed-step samples, per-structure cast state for display, a snapshot of a
 * boundary's transform and grid cell, and two records that link back to earlier instances. Each
 * type only carries data, and its lifetime and updates are decided by the enclosing class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Combat.DamageSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Scaling;
using Il2CppInterop.Runtime;
using Il2CppRUMBLE.Poses;
using UnityEngine.Rendering;
using TMPro;

namespace RumbleFlightTrainer
{
    internal sealed partial class StructureTelemetry : IDisposable
    {
#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
        private sealed partial record ActiveContact;
#endif

        /// <summary>
        /// Snapshot of one boundary: its native pointer, transform values and integer X/Z cell.
        /// Lower and Upper are nullable, so either bound can be absent on its own.
        /// </summary>
        private readonly record struct BoundaryProbe(
            IntPtr Boundary,
            Vector3 Position,
            Quaternion Rotation,
            Vector3 Scale,
            (int X, int Z) Cell,
            float? Lower,
            float? Upper);

        /// <summary>
        /// Estimator state tied to one Rigidbody. Known starts from the constructor's startsCast
        /// flag and can be changed later. Samples has no setter, so the list made here lasts as
        /// long as the controller.
        /// </summary>
        private sealed class FlickController
        {
            public FlickController(Rigidbody body, bool startsCast) { Body = body; Known = startsCast; }
            public Rigidbody Body { get; }
            public bool Known { get; set; }
            public Vector3 PositionIntegral { get; set; }
            public Vector3 AngularIntegral { get; set; }
            public List<FlickSample> Samples { get; } = new();
            public double FixedTime { get; set; }
            public Vector3 Line { get; set; }
            public Vector3 LineRate { get; set; }
            public float Yaw { get; set; }
            public float YawRate { get; set; }
            public bool HasHistory { get; set; }
        }

        /// <summary>
        /// Stored with System.Numerics types rather than Unity ones. Each sample keeps its own Dt
        /// next to FixedTime, so step lengths can differ between samples.
        /// </summary>
        private readonly record struct FlickSample(double FixedTime,
            float Dt,
            System.Numerics.Vector3 Velocity,
            System.Numerics.Vector3 Spin,
            System.Numerics.Vector3 Command,
            System.Numerics.Vector3 TorqueLocal,
            System.Numerics.Quaternion Rotation,
            System.Numerics.Quaternion InertiaRotation,
            System.Numerics.Vector3 Inertia);

        private sealed class FlickCast
        {
            public FlickCast(Il2CppRUMBLE.MoveSystem.Structure structure, Rigidbody body,
                StructureKey key, long order, bool startsCast)
            {
                Structure = structure; Body = body; Key = key; Order = order;
                // Only the angular estimate depends on startsCast, because PositionEstimateValid
                // starts as true for every cast.
                AngularEstimateValid = startsCast;
            }
            public Il2CppRUMBLE.MoveSystem.Structure Structure { get; }
            public Rigidbody Body { get; }
            /// <summary>
            /// Each cast gets its own FlickDisplay when it is built, and it cannot be swapped
            /// later.
            /// </summary>
            public FlickDisplay Display { get; } = new();
            public StructureKey Key { get; }
            public long Order { get; }
            public FlickDisplayFrame? Frame { get; set; }
            public Vector3 PositionErrorIntegral { get; set; }
            public Vector3 PreviousPositionError { get; set; }
            public float PreviousPositionDeltaTime { get; set; }
            public bool HasPreviousPositionError { get; set; }
            public Vector3 AngularErrorIntegral { get; set; }
            public bool PositionEstimateValid { get; set; } = true;
            public bool AngularEstimateValid { get; set; }
            public double FixedTime { get; set; }
            public double UpdatedAt { get; set; }
        }

        /// <summary>
        /// Previous points to an earlier registration, so registrations form a chain. Score is the
        /// only member that can change after construction.
        /// </summary>
        internal sealed record PlayerHitRegistration(
            StructureTelemetry Owner,
            Il2CppRUMBLE.MoveSystem.Structure Structure,
            PlayerHitRegistration Previous)
        {
            public PlayerHitScore Score { get; set; }
        }

        /// <summary>
        /// Outer links to an enclosing sample. ContactEstimate is the only member that can be set
        /// after construction.
        /// </summary>
        internal sealed record CombatHealthSample(
            Il2CppRUMBLE.Players.Player Player,
            StructureKey Structure,
            string Event,
            int CombatTimestamp,
            short HealthBefore,
            int Segment,
            CombatHealthSample Outer)
        {
            public HudPlayerBreakContact ContactEstimate { get; set; }
        }
    }
}
