namespace RumbleFlightTrainer;

/// <summary>
/// Readonly record struct, so two bundles with identical settings compare equal.
/// </summary>
#if REPEATED_COPY // built from HeldStructureStyle.cs
internal readonly record struct HeldStructureStyle(
    bool Show,
    float LineWidth,
    float LineOutlineWidth,
    float SizeMeters,
    float DistanceMeters,
    bool ShowReticle,
    bool ShowPredictedPath,
    float PredictedPathSeconds,
    float PathWidth,
    float PathOutlineWidth,
    float HoldSeconds,
    bool InPhysicsHud);
#endif
