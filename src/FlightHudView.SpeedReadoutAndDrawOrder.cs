using System;
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.LineStylingAndSpeedTapePanel.cs
    private sealed partial record SpeedTapePanel
    {
    }
#endif

    private sealed record SpeedReadout(
        HudLine Border,
        TextMeshPro Value,
        TextMeshPro Unit,
        Vector2 CompactValueSize,
        Vector2 UnitSize
    )
    {
        /// <summary>
        /// Unlike the positional members, this can change after construction.
        /// </summary>
        public Vector2 ValueSize { get; set; }
    }

    /// <summary>
    /// Members take values 0 through 10 in declaration order, so inserting or moving one shifts
    /// every later value.
    /// </summary>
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
        Text,
    }
}
