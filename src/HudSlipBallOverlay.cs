/*
 * Describes the indicator's data: a box built from a preview's center and scaled frame axes, a
 * face with four corners, acceleration triples, and timed contact samples. A sample is fresh on
 * its segment for up to 0.15 seconds. The display wrapper keeps a sample shown until a hold period
 * after contact ends.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

internal readonly record struct SlipBallBox(Vector3 Center, Vector3 HalfX, Vector3 HalfY, Vector3 HalfZ)
{
    /// <summary>
    /// Each half vector is a frame axis scaled by that axis's half-size.
    /// </summary>
    public static SlipBallBox From(HudBoxPreview box) =>
        new(box.Center, box.Frame.X * box.HalfSize.X, box.Frame.Y * box.HalfSize.Y, box.Frame.Z * box.HalfSize.Z);
}

internal readonly record struct SlipBallFace(Vector3 Normal, Vector3 Center, Vector3 HalfU, Vector3 HalfV)
{
    /// <summary>
    /// Corners run -U-V, +U-V, +U+V, -U+V, going around the face in order.
    /// </summary>
    public Vector3[] Corners() => new[] { Center - HalfU - HalfV, Center + HalfU - HalfV, Center + HalfU + HalfV, Center - HalfU + HalfV };
}

internal readonly record struct SlipBallAccelerations(Vector3 Structure, Vector3 Angular, Vector3 Player);

internal sealed record SlipBallSample(
    long Tick,
    int Segment,
    double SampleSeconds,
    StructureKey Structure,
    SlipBallBox Box,
    Vector3 ContactNormal,
    Vector3 Feet,
    Vector3 PlayerVelocity,
    Vector3 StructureVelocity,
    Vector3 AngularVelocity,
    Vector3 CenterOfMass,
    Vector3? HoldTarget,
    SlipBallAccelerations? Accelerations = null)
{
    private const double MaxSampleAgeSeconds = 0.15;

    public bool IsCurrent(long? tick, int segment, double now)
    {
        // A null tick never equals the non-null Tick, so it always fails.
        if (Tick != tick || Segment != segment) return false;
        var age = now - SampleSeconds;
        // A negative age counts as stale; sampled at 10.00, now 10.15 passes, 10.16 fails.
        return age >= 0 && age <= MaxSampleAgeSeconds;
    }

    public bool IsRecent(int segment, double now)
    {
        // Same age window as IsCurrent, without the tick match.
        if (Segment != segment) return false;
        var age = now - SampleSeconds;
        return age >= 0 && age <= MaxSampleAgeSeconds;
    }
}

internal readonly record struct SlipBallDisplay(SlipBallSample Sample, bool Retained)
{
    public const float DefaultLastContactHoldSeconds = 1f;

    public static SlipBallDisplay? Read(SlipBallSample sample, int segment, double now, double? contactEndedAt, double holdSeconds = DefaultLastContactHoldSeconds)
    {
        if (sample.Segment != segment) return null;
        // Contact ended at 5.0 with a 1-second hold shows until now reaches 6.0; a null end means
        // contact is ongoing, so Retained is false.
        if (contactEndedAt is { } endedAt && now >= endedAt + holdSeconds) return null;
        return new SlipBallDisplay(sample, contactEndedAt.HasValue);
    }
}
