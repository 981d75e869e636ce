/*
 * Groups the nested types a disposable HUD view uses to hold its scene pieces: each record pairs a
 * root Transform with the lines or text objects under it. Positional members are fixed once built,
 * while settable properties hold state that can change afterward, such as shape, material, warning
 * flag, span or yaw.
 */
using System;
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.ProjectionAndBoxRecords.cs
    private readonly partial record struct SceneImpact;
#endif

#if REPEATED_COPY // built from FlightHudView.ProjectionAndBoxRecords.cs
    private sealed record BoxWidget(Transform Root, HudLine[] Edges)
    {
        public HudBoxPreview? Shape { get; set; }
        public Material? Color { get; set; }
        public bool HitWarning { get; set; }
    }
#endif

    private sealed record PlayerWidget(Transform Root, HudLine Front, HudLine Side)
    {
        public float HalfSpan { get; set; }
        public float Radius { get; set; }
    }

    private sealed record MeshWidget(Transform Root)
    {
        /// <summary>
        /// Get-only and starting empty, so lines are added to this one list rather than the list
        /// being replaced.
        /// </summary>
        public List<HudLine> Lines { get; } = new();
        public HudMeshPreview? Shape { get; set; }
        public Material? Color { get; set; }
        public bool HitWarning { get; set; }
    }

    /// <summary>
    /// Unlike the other records, every member here is positional, so nothing in the panel can be
    /// reassigned after creation.
    /// </summary>
    private sealed record HeadingPanel(
        Transform Root,
        TextMeshPro Index,
        HudLine[] Ticks,
        TextMeshPro[] Numbers,
        float NumberHeight,
        TextMeshPro[] Directions,
        float DirectionHeight,
        float HalfSpan);

    private sealed record HorizonPanel(Transform Root, HudLine Left, HudLine Right)
    {
        public float YawDegrees { get; set; }
    }
}
