/*
 * Enums for the HUD panel kinds and, as flags, the inputs an instrument reads.
 */
namespace RumbleFlightTrainer;

internal enum HudPanelKind { Physics, IronBoots, SlipBall }

[Flags]
internal enum HudInstrumentInputs { None = 0, PlayerMotion = 1, PlayerVelocity = 2 }
