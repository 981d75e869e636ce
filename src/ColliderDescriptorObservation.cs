/*
 * Ties a collider descriptor to the trace stamp at which it was recorded.
 */
namespace RumbleFlightTrainer;

internal sealed record ColliderDescriptorObservation(
    TraceStamp Stamp,
    ColliderDescriptor Descriptor)
    : TraceRecord(Stamp);
