/*
 * Describes collider geometry by a Kind string; every other parameter defaults to null, so a shape
 * can be built from Kind and only the fields it needs.
 */
namespace RumbleFlightTrainer;

internal sealed record ColliderShape(
    string Kind,
    Vec3? Center = default,
    Vec3? Size = default,
    float? Radius = default,
    float? Height = default,
    int? Direction = default,
    int? MeshId = default,
    string? MeshName = default,
    bool? Convex = default,
    string? CookingOptions = default,
    MeshLocalBounds? MeshBounds = default,
    Vec3[][]? MeshContours = default,
    MeshEdge[]? MeshEdges = default);
