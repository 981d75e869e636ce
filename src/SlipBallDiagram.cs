using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// One diagram drawn from an already-projected state, so the consumer does no geometry.
/// </summary>
/// <param name="PlaneUp">Overlay plane up.</param>
/// <param name="Face">Points of the face outline.</param>
/// <param name="Feet">Feet direction.</param>
/// <param name="DriftTip">Drift-arrow tip.</param>
/// <param name="Arrowhead">Points of the drift arrowhead.</param>
/// <param name="Ghost">Points of the reference outline.</param>
/// <param name="DriftSpeed">Real tangential speed in m/s.</param>
/// <param name="ShowDrift">Whether the drift arrow is displayed at all.</param>
/// <param name="Sideways">Sideways ball position.</param>
/// <param name="Overrun">Overrun ball position.</param>
/// <param name="SidewaysAcceleration">m/s²; null when not available this step.</param>
/// <param name="OverrunAcceleration">m/s²; null when not available this step.</param>
/// <param name="Attitude">Coarse body attitude, if known.</param>
/// <param name="TravelMarker">Short travel-direction marker; null when not available.</param>
internal sealed record SlipBallDiagram(
    Vector3 PlaneUp,
    Vector2[] Face,
    Vector2 Feet,
    Vector2 DriftTip,
    Vector2[] Arrowhead,
    Vector2[] Ghost,
    float DriftSpeed,
    bool ShowDrift,
    float Sideways = 0f,
    float Overrun = 0f,
    float? SidewaysAcceleration = null,
    float? OverrunAcceleration = null,
    SlipBallAttitude? Attitude = null,
    Vector2? TravelMarker = null);
