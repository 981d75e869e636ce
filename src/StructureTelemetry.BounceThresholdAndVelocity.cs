using Physics = UnityEngine.Physics;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class StructureTelemetry : IDisposable
{
#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
    private readonly partial record struct HudModifierForce;
#endif

    private sealed partial class MapPathWorld : IPathWorld
    {
#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
        private readonly StructureTelemetry owner;
#endif

#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
        public MapPathWorld(StructureTelemetry owner)
        {
            this.owner = owner;
        }
#endif

        public float BounceThreshold => Physics.bounceThreshold;

#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
        public PathFloor? FloorBelow(System.Numerics.Vector3 origin) =>
            owner.ReadFloorAt(new Vector3(origin.X, origin.Y, origin.Z));
#endif

#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
        public bool Blocked(System.Numerics.Vector3 center, System.Numerics.Quaternion rotation,
            System.Numerics.Vector3 halfExtents, PathShape shape)
        {
            // With no terrain layer, nothing is reported as blocked.
            if (owner.terrainLayer is not { } layer) return false;
            try
            {
                int mask = 1 << layer;
                var position = new Vector3(center.X, center.Y, center.Z);
                switch (shape)
                {
                    case PathShape.Sphere:
                        // Only X is used, as the radius. Trigger colliders never count.
                        return Physics.CheckSphere(position, halfExtents.X, mask, QueryTriggerInteraction.Ignore);
                    case PathShape.Capsule:
                        // Y is the half-height including the end caps, so the cap centres sit Y
                        // minus the radius from the middle. With Y=1 and X=0.3 they sit 0.7 up and
                        // down. The clamp makes a capsule wider than tall act as a sphere.
                        float half = Mathf.Max(0f, halfExtents.Y - halfExtents.X);
                        return Physics.CheckCapsule(position + Vector3.up * half, position - Vector3.up * half,
                            halfExtents.X, mask, QueryTriggerInteraction.Ignore);
                    // Any other shape is tested as an oriented box.
                    default:
                        return Physics.CheckBox(position, new Vector3(halfExtents.X, halfExtents.Y, halfExtents.Z),
                            new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W), mask,
                            QueryTriggerInteraction.Ignore);
                }
            }
            catch
            {
                // A failed physics query counts as clear, not blocked.
                return false;
            }
        }
#endif
    }

#if REPEATED_COPY // built from StructureTelemetry.MapPathWorld.cs
    private enum HudHitApproach
    {
        Miss = 0,
        GentleSupport = 1,
        Hit = 2,
    }
#endif
}

#if REPEATED_COPY // built from HudNormalSpeed.cs
internal readonly record struct HudNormalSpeed(float Value, float? EstimateGapSquared = null);
#endif
internal readonly record struct HudStructureVelocity(Vector3 CenterOffset, Vector3 RelativeVelocity,
    HudNormalSpeed? Normal = null);
