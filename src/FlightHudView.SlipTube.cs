/*
 * Declares a disposable HUD view's nested state: an ordering enum and records that group the speed
 * tape's ticks, labels and readout and a slip tube's ball and trend lines. Only a readout's value
 * size and a tape's shown speed can change after construction.
 */
using System;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    /// <summary>
    /// Members number from 0 for Wireframe to 10 for Text in declared order, so inserting or moving
    /// one renumbers those after it.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedReadoutAndDrawOrder.cs
    private enum DrawOrder
    {
        Wireframe,
        StructureVelocity,
        StructureNormalSpeed,
        NetPush,
        StructurePush,
        LossFace,
        LossRim,
        LiveFace,
        LiveRim,
        InstrumentLines,
        Text
    }
#endif

#if REPEATED_COPY // built from FlightHudView.SpeedReadoutAndDrawOrder.cs
    private sealed record SpeedReadout(HudLine Border, TextMeshPro Value, TextMeshPro Unit,
        Vector2 CompactValueSize, Vector2 UnitSize)
    {
        public Vector2 ValueSize { get; set; }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.LineStylingAndSpeedTapePanel.cs
    private sealed record SpeedTapePanel(
        Transform Root,
        HudLine[] Ticks,
        TextMeshPro[] Labels,
        SpeedReadout Readout)
    {
        public double? ShownSpeed { get; set; }
    }
#endif

    private sealed record SlipTube(
        GameObject Root,
        HudLine Ball,
        Material BallMaterial,
        HudLine Trend,
        HudLine TrendHead,
        Vector3 Center,
        Vector3 Axis);

    private sealed partial record SlipBallPanel;
}
