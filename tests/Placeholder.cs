namespace RumbleFlightTrainer.Tests;
