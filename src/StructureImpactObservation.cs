/*
 * Immutable records capture one structure impact trace entry, combining contact points, both
 * participants, the callback's collider pair and motion, with the observation passing its stamp to
 * TraceRecord.
 */
namespace RumbleFlightTrainer;

internal sealed record ImpactPoint(Vec3 PointWorld, Vec3 NormalWorld, float Separation);
internal sealed record ImpactParticipant(StructureKey? Structure, string Name, int? ColliderId, int? BodyId, ColliderFrameReference Collider);
internal sealed record ImpactColliderPair(int ReceiverColliderId, int OtherColliderId, int? ReceiverBodyId, int? OtherBodyId);
internal sealed record EnvironmentContact(int Layer, string Phase, bool StaticCollider);

/// <summary>
/// Points and ReportedPointCount are stored independently, so the array length need not match the
/// count. The velocity and environment contact default to null when omitted.
/// </summary>
internal sealed record StructureImpactObservation(
    TraceStamp Stamp,
    long? PhysicsTick,
    double? ObservedFixedGameTimeSeconds,
    ImpactParticipant First,
    ImpactParticipant Second,
    ImpactPoint[] Points,
    int ReportedPointCount,
    string NormalConvention,
    ImpactMotion Motion,
    ImpactColliderPair CallbackPair,
    Vec3? RelativeLinearVelocity = null,
    EnvironmentContact? Environment = null) : TraceRecord(Stamp);
