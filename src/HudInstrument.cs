/*
 * Defines the built-in HUD instruments and the bounded float settings that configure them. Each
 * definition has a stable id that also names its preference section, a display name, an optional
 * panel anchor and its inputs. A panel position exists only when the instrument is enabled and has
 * an anchor, and it is that anchor shifted by the configured offset.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace RumbleFlightTrainer;

internal sealed record HudInstrumentDefinition(
    string Id,
    string DisplayName,
    Vector3? PanelAnchor,
    HudInstrumentInputs Inputs)
{
    /// <summary>
    /// For Speed this gives RumbleFlightTrainer_Instrument_speed.
    /// </summary>
    public string PreferenceSection => "RumbleFlightTrainer_Instrument_" + Id;

    /// <summary>
    /// The nullable addition keeps a null anchor null even when enabled; Speed with offset (0,
    /// 0.05, 0) gives (-0.42, 0.15, 0).
    /// </summary>
    public Vector3? PanelPosition(HudInstrumentOptions options) =>
        !options.Enabled ? null : PanelAnchor + options.OffsetMeters;
}

internal readonly record struct HudInstrumentOptions(bool Enabled, Vector3 OffsetMeters);

internal readonly record struct HudFloatSetting(float Default, float Minimum, float Maximum)
{
    /// <summary>
    /// Both bounds are inclusive, and NaN is rejected because every comparison with it is false;
    /// Default is not checked against the range.
    /// </summary>
    public bool Accepts(float value) => value >= Minimum && value <= Maximum;
}

/// <summary>
/// Built-in instrument order and stable identities.
/// </summary>
internal static class HudInstrumentCatalog
{
    /// <summary>
    /// Speed and Altitude are mirrored at x -0.42 and 0.42 at the same height.
    /// </summary>
    public static readonly HudInstrumentDefinition Speed = new(
        "speed",
        "Speed",
        new Vector3(-0.420f, 0.100f, 0f),
        HudInstrumentInputs.PlayerMotion);

    public static readonly HudInstrumentDefinition Altitude = new(
        "altitude",
        "Altitude",
        new Vector3(0.420f, 0.100f, 0f),
        HudInstrumentInputs.PlayerMotion);

    public static readonly HudInstrumentDefinition Horizon = new(
        "horizon",
        "Horizon",
        null,
        HudInstrumentInputs.None);

    public static readonly HudInstrumentDefinition PitchLadder = new(
        "pitchLadder",
        "Pitch Ladder",
        null,
        HudInstrumentInputs.None);

    public static readonly HudInstrumentDefinition BankAngle = new(
        "bankAngle",
        "Bank Angle",
        null,
        HudInstrumentInputs.None);

    public static readonly HudInstrumentDefinition ClimbRate = new(
        "climbRate",
        "Climb/Sink",
        new Vector3(0.430f, -0.175f, 0f),
        HudInstrumentInputs.PlayerMotion);

    public static readonly HudInstrumentDefinition XzLocation = new(
        "xzLocation",
        "X/Z Location",
        new Vector3(-0.380f, -0.160f, 0f),
        HudInstrumentInputs.PlayerMotion);

    public static readonly HudInstrumentDefinition Heading = new(
        "heading",
        "Heading",
        null,
        HudInstrumentInputs.None);

    /// <summary>
    /// FlightPath reads player motion but has no anchor, so its PanelPosition is always null.
    /// </summary>
    public static readonly HudInstrumentDefinition FlightPath = new(
        "flightPath",
        "Flight Path",
        null,
        HudInstrumentInputs.PlayerMotion);

    public static readonly HudInstrumentDefinition Velocity = new(
        "velocity",
        "Velocity",
        null,
        HudInstrumentInputs.PlayerMotion);

    /// <summary>
    /// Listing order here is the instrument order. Heading, Horizon, PitchLadder, BankAngle, FlightPath
    /// and Velocity have no fixed panel anchor.
    /// </summary>
    public static IReadOnlyList<HudInstrumentDefinition> Definitions { get; } = Array.AsReadOnly(new[]
    {
        FlightPath,
        Speed,
        Altitude,
        Heading,
        Horizon,
        PitchLadder,
        BankAngle,
        ClimbRate,
        XzLocation,
        Velocity,
    });
}
