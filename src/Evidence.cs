/*
 * Immutable records hold physics evidence: ContactFrames capture collider and body frames inside a
 * collision callback, FixedMotionSample captures body kinematics in a fixed update, and
 * ImpactMotion pairs two of those samples, each tagged with its age.
 */
namespace RumbleFlightTrainer {
    internal sealed record ContactBodyFrame(int BodyId, Pose WorldPose, Vec3 WorldCenterOfMass);
    /// <summary>
    /// The structure root frame and center are nullable, so a contact can be recorded without them.
    /// </summary>
    internal sealed record ContactFrames(
        ColliderFrameReference PlayerCollider,
        ColliderFrameReference StructureCollider,
        ContactBodyFrame PlayerBody,
        AffineFrame? StructureRootWorld,
        Vec3? StructureCenterWorld = null) {
        /// <summary>
        /// A fixed label, not a constructor parameter, so every instance reports the same phase.
        /// </summary>
        public string Phase => "collision_callback";
    }
    internal sealed record BodyKinematics(int BodyId, Pose WorldPose, Vec3 WorldCenterOfMass, Vec3 LinearVelocityWorld, Vec3 AngularVelocityWorld);
    internal sealed record FixedMotionSample(BodyKinematics Body, long Tick, int Segment, double SampleSeconds, double FixedGameTimeSeconds, string SimulationMode, bool? Frozen) {
        public string Phase => "melon_fixed_update";
    }
    internal sealed record AgedMotionSample(FixedMotionSample Sample, double AgeSeconds, bool SameFixedStep);
    /// <summary>
    /// Holds exactly two aged samples.
    /// </summary>
    internal sealed record ImpactMotion(AgedMotionSample First, AgedMotionSample Second, string ObservationPhase, double ObservedSeconds, bool AdditionalBodyLimitReached);
}
