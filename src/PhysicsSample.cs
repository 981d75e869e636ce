using RumbleFlightTrainer.Domain;

namespace RumbleFlightTrainer;

/// <summary>
/// Measured physics state observed at a physics-step tick. GameTimeSincePreviousStepSeconds
/// is null for the first observed tick of a session.
/// </summary>
internal sealed record PhysicsSample(
    TraceStamp Stamp,
    long Tick,
    PhysicsState Physics,
    double? GameTimeSincePreviousStepSeconds,
    string? GroundedTransition,
    StructureFrame? StructureTelemetry)
    : TraceRecord(Stamp);
