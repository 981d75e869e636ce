using System;
using System.Collections.Generic;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.Players;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;

namespace RumbleFlightTrainer
{
    internal sealed partial class StructureTelemetry : IDisposable
    {
        /// <summary>
        /// One entry per observed structure. Structure, Key and Name are fixed at construction, and
        /// every other member is settable afterwards.
        /// </summary>
        private sealed partial class Tracked
        {
            public Tracked(Structure structure, StructureKey key, string name, long until)
            {
                Structure = structure;
                Key = key;
                Name = name;
                Until = until;
            }

            public Structure Structure { get; }

            public StructureKey Key { get; }

            public string Name { get; }

            public long Until { get; set; }

            public bool CombatOnly { get; set; }

            public bool LocalModifierObserved { get; set; }

            public HudModifierForce? ModifierForce { get; set; }

            /// <summary>
            /// Nullable so that having no value stays distinct from zero seconds. DestructionTick
            /// and HitScore use null the same way.
            /// </summary>
            public double? HeldObservedSeconds { get; set; }

            public ModifierDrive? HoldDrive { get; set; }

            public ModifierDrive? FlickDrive { get; set; }

            public double HoldDriveFixedTime { get; set; }

            public double FlickDriveFixedTime { get; set; }

            public double HoldDriveSeconds { get; set; }

            public double FlickDriveSeconds { get; set; }

            public (int Segment, int Timestamp, PlayerHitScore Score)? HitScore { get; set; }

            public bool Destroyed { get; set; }

            public long? DestructionTick { get; set; }

            /// <summary>
            /// UnityEvent.RemoveListener only detaches the same delegate instance that was added,
            /// so the listener is kept here beside the event it was added to.
            /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
            public UnityEvent DestroyedEvent { get; set; }
#endif

#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
            public UnityAction DestroyedListener { get; set; }
#endif

            /// <summary>
            /// Unlike HoldDrive, which holds a single drive, this keeps one hold entry per key.
            /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
            public Dictionary<nint, (ModifierDrive Hold, double HoldFixedTime, double HoldSeconds)> HoldDrives { get; } = new();
#endif
        }

#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
        internal sealed partial record EnvironmentCollision
        {
        }
#endif

#if REPEATED_COPY // built from StructureTelemetry.SlipBall.cs
        private sealed record ActiveContact(Collider PlayerCollider, Collider OtherCollider, ContactObservation Last);
#endif

        /// <summary>
        /// Previous links each registration to another one, so registrations can form a chain.
        /// Score is the only member that can change after creation.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.StateTypes.cs
        internal sealed record PlayerHitRegistration(
            StructureTelemetry Owner,
            Structure Structure,
            PlayerHitRegistration Previous)
        {
            public PlayerHitScore Score { get; set; }
        }
#endif

        /// <summary>
        /// Outer lets one sample refer to an enclosing sample of the same type.
        /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.StateTypes.cs
        internal sealed record CombatHealthSample(
            Player Player,
            StructureKey Structure,
            string Event,
            int CombatTimestamp,
            short HealthBefore,
            int Segment,
            CombatHealthSample Outer)
        {
            public HudPlayerBreakContact ContactEstimate { get; set; }
        }
#endif

        /// <summary>
        /// Value equality compares all four members, so the same collider captured at two different
        /// poses gives unequal values.
        /// </summary>
        private readonly partial record struct HudPlayerHitbox : IEquatable<HudPlayerHitbox>
        {
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
            public HudPlayerHitbox(
                Collider Collider,
                Bounds Bounds,
                Vector3 Position,
                Quaternion Rotation)
            {
                this.Collider = Collider;
                this.Bounds = Bounds;
                this.Position = Position;
                this.Rotation = Rotation;
            }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
            public Collider Collider { get; init; }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
            public Bounds Bounds { get; init; }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
            public Vector3 Position { get; init; }
#endif

#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
            public Quaternion Rotation { get; init; }
#endif

            public void Deconstruct(out Collider Collider, out Bounds Bounds, out Vector3 Position, out Quaternion Rotation)
            {
                Collider = this.Collider;
                Bounds = this.Bounds;
                Position = this.Position;
                Rotation = this.Rotation;
            }
        }

        /// <summary>
        /// Gathers the inputs of one hit-warning evaluation into a single immutable value. A copy
        /// made with `with` leaves the original unchanged.
        /// </summary>
        private readonly record struct HudHitWarningContext
        {
            public HudHitWarningContext(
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
                this.Manager = Manager;
                this.Player = Player;
                this.CollisionMask = CollisionMask;
                this.VrVelocity = VrVelocity;
                this.BodyVelocity = BodyVelocity;
                this.BodyAcceleration = BodyAcceleration;
                this.MinimumSpeed = MinimumSpeed;
                this.ScoreThreshold = ScoreThreshold;
                this.PlayerCenter = PlayerCenter;
                this.PullForce = PullForce;
            }

            public CombatManager Manager { get; init; }

            public Player Player { get; init; }

            public int CollisionMask { get; init; }

            public Vector3 VrVelocity { get; init; }

            public Vector3 BodyVelocity { get; init; }

            public Vector3 BodyAcceleration { get; init; }

            public float MinimumSpeed { get; init; }

            public float ScoreThreshold { get; init; }

            public Vector3 PlayerCenter { get; init; }

            public float PullForce { get; init; }
        }
    }
}
