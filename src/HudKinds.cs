/*
 * Enums for Iron Boots warning stages, slip ball facing, HUD loss causes and modifier kinds.
 */
namespace RumbleFlightTrainer;

internal enum IronBootsWarningKind { Rising, Approaching, Breaking, Broke }

internal enum SlipBallFaceOrientation { Travel, View }

internal enum HudLossKind { Separated, SeparatedIntact, Broken, SignalLost, Exited, Destroyed }

#if REPEATED_COPY // built from ModifierPathModel.cs
internal enum ModifierKind { Hold, Flick }
#endif
