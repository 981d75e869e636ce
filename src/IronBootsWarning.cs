namespace RumbleFlightTrainer;

/// <summary>
/// The warning stage of an Iron Boots sample and, while approaching, how far the fall has come
/// toward both cutoffs (0 to 1).
/// </summary>
internal readonly record struct IronBootsWarning(IronBootsWarningKind Kind, float Progress)
{
    /// <summary>
    /// Without an alignment or while the feet move up, the stage is Rising. Meeting both the down
    /// and the origin cutoff is Breaking, or Broke once the sample holds a contact. Otherwise the
    /// progress of each dot runs from -1 to its threshold, and the smaller of the two counts:
    /// down 0.5 of threshold 0.9 and origin 0.8 of threshold 0.7 give (0.5 + 1) / 1.9, about 0.79.
    /// </summary>
    public static IronBootsWarning Evaluate(IronBootsApproach sample)
    {
        if (sample.Alignment is not { } alignment || sample.VrVelocity.Y > 0f)
            return new(IronBootsWarningKind.Rising, 0f);
        if (alignment.MeetsDownCutoff && alignment.MeetsOriginCutoff)
            return new(sample.Contact is null ? IronBootsWarningKind.Breaking : IronBootsWarningKind.Broke, 1f);
        return new(IronBootsWarningKind.Approaching, MathF.Min(
            Toward(alignment.DownDot, alignment.DownThreshold), Toward(alignment.OriginDot, alignment.OriginThreshold)));
    }

    private static float Toward(float dot, float threshold)
        => threshold <= -1f ? 1f : Math.Clamp((dot + 1f) / (threshold + 1f), 0f, 1f);
}
