namespace RumbleFlightTrainer;

/// <summary>Display options for the slip ball.</summary>
/// <param name="ShowHoldTarget">Show the hold-target arrow.</param>
/// <param name="ShowSidewaysBall">Show the sideways overlay ball.</param>
/// <param name="ShowOverrunBall">Show the overrun overlay ball.</param>
/// <param name="FullScaleMps">Speed at which an overlay arrow reaches full scale.</param>
/// <param name="TrendArrowSeconds">Arrow length per m/s of acceleration; pure display.</param>
/// <param name="FaceOrientation">Which direction the face up follows.</param>
internal sealed record SlipBallOptions(
    bool ShowHoldTarget = false,
    bool ShowSidewaysBall = true,
    bool ShowOverrunBall = true,
    float FullScaleMps = SlipBallMath.DefaultFullScaleMps,
    float TrendArrowSeconds = SlipBallMath.DefaultTrendArrowSeconds,
    SlipBallFaceOrientation FaceOrientation = SlipBallFaceOrientation.Travel);
