/*
 * Holds StructureTelemetry's nested data shapes and an adapter that lets path planning query the
 * Unity scene. MapPathWorld converts System.Numerics vectors into Unity vectors, sends floor
 * lookups back to its owner, and answers blocking checks with Unity overlap tests that ignore
 * triggers. The records carry per-step HUD force details and slip-ball tracking state.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal sealed partial class StructureTelemetry : System.IDisposable
    {
#if REPEATED_COPY // built from StructureTelemetry.HitboxAndModifierStep.cs
        internal readonly partial record struct HudModifierStep;
#endif

        private readonly partial record struct HudModifierForce(
            nint Routine,
            string Modifier,
            int BodyId,
            double FixedTime,
            double ObservedSeconds,
            float StepSeconds,
            Vector3 VelocityChange,
            bool Repeated,
            bool Continues);

        /// <summary>
        /// The owner's terrain layer is read on every call, so no probe reports anything as blocked
        /// until that layer is set.
        /// </summary>
        private sealed partial class MapPathWorld(StructureTelemetry owner) : IPathWorld
        {
            /// <summary>
            /// Returns Unity's global bounce threshold as it stands at the moment of each read.
            /// </summary>
#if REPEATED_COPY // built from StructureTelemetry.BounceThresholdAndVelocity.cs
            public float BounceThreshold => Physics.bounceThreshold;
#endif

            public PathFloor? FloorBelow(System.Numerics.Vector3 origin)
            {
                return owner.ReadFloorAt(new Vector3(origin.X, origin.Y, origin.Z));
            }

            public bool Blocked(
                System.Numerics.Vector3 center,
                System.Numerics.Quaternion rotation,
                System.Numerics.Vector3 halfExtents,
                PathShape shape)
            {
                if (owner.terrainLayer is not { } layer) return false;
                try
                {
                    // Only the terrain layer's bit is set: layer 8 gives a mask of 256.
                    var mask = 1 << layer;
                    var probeCenter = new Vector3(center.X, center.Y, center.Z);
                    // Rotation is used only by the box probe, and the sphere uses X as its radius.
                    // For a capsule with radius 0.3 and half-height 1, the cap centres sit 0.7
                    // above and below the centre. Max clamps a half-height smaller than the radius
                    // to 0, which makes the capsule a sphere.
                    return shape switch
                    {
                        PathShape.Sphere => Physics.CheckSphere(
                            probeCenter,
                            halfExtents.X,
                            mask,
                            QueryTriggerInteraction.Ignore),
                        PathShape.Capsule =>
                            // `halfExtents` carries the contact radius in X and the
                            // complete capsule half-height, including caps, in Y.
                            Physics.CheckCapsule(
                                probeCenter + Vector3.up * Mathf.Max(0f, halfExtents.Y - halfExtents.X),
                                probeCenter - Vector3.up * Mathf.Max(0f, halfExtents.Y - halfExtents.X),
                                halfExtents.X,
                                mask,
                                QueryTriggerInteraction.Ignore),
                        _ => Physics.CheckBox(
                            probeCenter,
                            new Vector3(halfExtents.X, halfExtents.Y, halfExtents.Z),
                            new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W),
                            mask,
                            QueryTriggerInteraction.Ignore),
                    };
                }
                catch
                {
                    // If a physics query throws, the space is reported as open rather than the
                    // error being passed to the planner.
                    return false;
                }
            }
        }

        private sealed record SlipBallTarget(
            ContactKey Pair,
            bool FootContact,
            Transform TrackingOrigin,
            SlipBallSample Sample,
            double? ContactEndedAt = null);

        /// <summary>
        /// Miss is the default value (0), so an unset approach reads as a miss.
        /// </summary>
        private enum HudHitApproach
        {
            Miss,
            GentleSupport,
            Hit,
        }
    }
}
