namespace RumbleFlightTrainer;

/// <summary>
/// The predicted path's step count; path buffers hold Steps + 2 points (24), the size the other
/// copy of these buffers uses.
/// </summary>
internal static class FlightPathPrediction
{
    public const int Steps = 22;
}
