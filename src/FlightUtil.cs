namespace RumbleFlightTrainer;

/// <summary>
/// Small helpers that PathStructure2AndMatrix3.cs imports statically.
/// </summary>
internal static class FlightUtil
{
}
