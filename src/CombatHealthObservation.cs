namespace RumbleFlightTrainer;

// Combat-HP movement correlated with a declared structure.
internal sealed record CombatHealthObservation(
    TraceStamp Stamp,
    long? Tick,
    StructureKey Structure,
    string Event,
    long CombatTimestamp,
    short Before,
    short After)
    : TraceRecord(Stamp)
{
    /// <summary>
    /// Null when health rose, so healing never counts as negative damage.
    /// </summary>
    public int? Damage => After <= Before ? Before - After : null;
}
