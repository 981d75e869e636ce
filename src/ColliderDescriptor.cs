/*
 * Describes one collider by its shape and ids, with a collider-to-root frame and an optional
 * root-to-reference-body frame.
 */
namespace RumbleFlightTrainer;

internal sealed record ColliderDescriptor(
    int ColliderId,
    int? AttachedBodyId,
    StructureKey? Structure,
    int RootId,
    int? ReferenceBodyId,
    int? ParentTransformId,
    ColliderShape Shape,
    AffineFrame ColliderToRoot,
    AffineFrame? RootToReferenceBody);
