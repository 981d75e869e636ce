/*
 * Refers to a descriptor by sequence number, with two optional frames and an optional definition
 * that defaults to null.
 */
namespace RumbleFlightTrainer;

internal sealed record ColliderFrameReference(
    long DescriptorSequence,
    AffineFrame? ColliderToRootOverride,
    AffineFrame? RootToReferenceBodyOverride,
    ColliderDescriptorObservation? Definition = null);
