namespace RumbleFlightTrainer;

/// <summary>
/// Small helpers that FlightPhysics2 imports statically.
/// </summary>
internal static class FlightUtil
{
}
