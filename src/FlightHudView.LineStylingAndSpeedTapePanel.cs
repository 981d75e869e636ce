using System;
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
#if REPEATED_COPY // built from FlightHudView.WidgetRecords.cs
    private sealed partial record MeshWidget(Transform Root)
    {
        public List<HudLine> Lines { get; } = new();

        public HudMeshPreview? Shape { get; set; }
        public Material? Color { get; set; }
        public bool HitWarning { get; set; }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.WidgetRecords.cs
    private sealed record HeadingPanel(
        Transform Root,
        TextMeshPro Index,
        HudLine[] Ticks,
        TextMeshPro[] Numbers,
        float NumberHeight,
        TextMeshPro[] Directions,
        float DirectionHeight,
        float HalfSpan);
#endif

#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
    private sealed record IronBootsPanel(
        GameObject Root,
        HudLine Box,
        HudLine Player,
        HudLine Foot,
        HudLine Velocity,
        HudLine Arrowhead,
        HudLine OriginRay,
        HudLine Origin,
        HudLine Feet,
        HudLine Contact,
        HudLine Arc,
        TextMeshPro Angle,
        TextMeshPro LastContact);
#endif

    // A polyline stroke plus a second line at a wider width that serves as
    // its outline; hiding the stroke hides the outline as well.
    private sealed partial class HudLine
    {
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        private readonly LineRenderer stroke;
#endif
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        private readonly LineRenderer outline;
#endif
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        private readonly float width;
#endif
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        private float outlineThickness;
#endif

#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public HudLine(LineRenderer stroke, LineRenderer outline, float width, float outlineThickness)
        {
            this.stroke = stroke;
            this.outline = outline;
            this.width = width;
            this.outlineThickness = outlineThickness;
            // A zero or negative thickness keeps the outline hidden until SetOutline supplies a
            // positive one.
            outline.enabled = outlineThickness > 0f;
        }
#endif

#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public Transform Transform => stroke.transform;
#endif

        /// <summary>
        /// This changes only the stroke; the outline's material is set only through SetOutline.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public Material Material { set => stroke.sharedMaterial = value; }
#endif

        // The outline follows the stroke, but only while it has a positive
        // thickness.
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public bool Enabled
        {
            // Only the stroke's state is reported, since the outline can be off while the stroke
            // is visible.
            get => stroke.enabled;
            set
            {
                stroke.enabled = value;
                outline.enabled = value && outlineThickness > 0f;
            }
        }
#endif

        /// <summary>
        /// Both renderers always get the same count, so each index passed to SetPosition is valid
        /// for both.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public int PositionCount { get => stroke.positionCount; set => stroke.positionCount = outline.positionCount = value; }
#endif
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public int CapVertices { set => stroke.numCapVertices = outline.numCapVertices = value; }
#endif
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public bool Loop { set => stroke.loop = outline.loop = value; }
#endif

#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public void SetPosition(int index, Vector3 position)
        {
            stroke.SetPosition(index, position);
            outline.SetPosition(index, position);
        }
#endif

        public void SetOutline(Material material, float thickness)
        {
            outline.sharedMaterial = material;
            outlineThickness = thickness;
            outline.enabled = stroke.enabled && thickness > 0f;
            // The outline extends by the thickness on each side, so a 0.01 stroke with a 0.002
            // outline gets a 0.014-wide outline.
            outline.startWidth = outline.endWidth = width + 2f * thickness;
        }

        public void SetWidthCurve(AnimationCurve curve)
        {
            stroke.widthCurve = curve;
            outline.widthCurve = curve;
            // The curve scales the multiplier, so set it to the line's own widths.
            stroke.widthMultiplier = width;
            // This uses the stored thickness, so when both change, call SetOutline before this
            // method.
            outline.widthMultiplier = width + 2f * outlineThickness;
        }
    }

    private sealed partial class WireGhost
    {
#if REPEATED_COPY // built from FlightHudView.HudLineAndPanels.cs
        public bool Warning;
#endif
        public readonly List<HudLine> Lines = new();
    }

    private sealed partial record SpeedTapePanel(
        Transform Root,
        HudLine[] Ticks,
        TextMeshPro[] Labels,
        SpeedReadout Readout)
    {
        public double? ShownSpeed { get; set; }
    }
}
