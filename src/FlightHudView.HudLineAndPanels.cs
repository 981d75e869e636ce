/*
 * Holds the building blocks of the flight HUD. HudLine pairs a stroke LineRenderer with an outline
 * LineRenderer and sends each position, cap, loop and enable change to both, so the outline
 * follows the stroke's shape. The panel records group each overlay's root with its HudLines and
 * TextMeshPro labels, and the pitch ladder also keeps mutable yaw and shown-rung state. SceneRun
 * and RunStructure hold recorded run data as System.Numerics values, with structures keyed by
 * StructureKey.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Buffers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    private sealed partial class HudLine
    {
        private readonly LineRenderer stroke;
        private readonly LineRenderer outline;
        private readonly float width;

        public HudLine(
            LineRenderer stroke,
            LineRenderer outline,
            float width,
            float outlineThickness)
        {
            this.stroke = stroke;
            this.outline = outline;
            this.width = width;
            this.outlineThickness = outlineThickness;
            // Seeds the cached flag from the stroke's real state, so the Enabled setter's early
            // return compares against what is actually shown.
            enabled = stroke.enabled;
            outline.enabled = enabled && outlineThickness > 0f;
        }

        public Transform Transform => stroke.transform;

        private Material? material;

        public Material Material
        {
            set
            {
                // Only the stroke takes this material; the outline's material comes only from
                // SetOutline.
                if (material == value) return;
                material = value;
                stroke.sharedMaterial = value;
            }
        }

        private Il2CppStructArray<Vector3>? buffer;

        public void SetPositions(Vector3[] points, int count)
        {
            // The interop buffer is reused while the count is unchanged. For example, two calls
            // with 4 points allocate once, and a later call with 5 points allocates again and
            // resizes both renderers. The points array must hold at least count items.
            if (buffer is null || buffer.Length != count)
            {
                buffer = new Il2CppStructArray<Vector3>(count);
                PositionCount = count;
            }
            for (var i = 0; i < count; i++) buffer[i] = points[i];
            stroke.SetPositions(buffer);
            outline.SetPositions(buffer);
        }

        private bool enabled;

        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled == value) return;
                enabled = value;
                stroke.enabled = value;
                // The outline stays hidden while its thickness is zero, even when the line is
                // enabled.
                outline.enabled = value && outlineThickness > 0f;
            }
        }

        public int PositionCount
        {
            get => stroke.positionCount;
            set => stroke.positionCount = outline.positionCount = value;
        }

        public int CapVertices
        {
            set => stroke.numCapVertices = outline.numCapVertices = value;
        }

        public bool Loop
        {
            set => stroke.loop = outline.loop = value;
        }

        public void SetPosition(int index, Vector3 position)
        {
            stroke.SetPosition(index, position);
            outline.SetPosition(index, position);
        }

        private float outlineThickness;

#if REPEATED_COPY // built from FlightHudView.LineStylingAndSpeedTapePanel.cs
        public void SetOutline(Material material, float thickness)
        {
            outline.sharedMaterial = material;
            outlineThickness = thickness;
            outline.enabled = enabled && thickness > 0f;
            // The outline is widened by the thickness on each side. For example, width 0.01 with
            // thickness 0.002 gives 0.014.
            outline.startWidth = outline.endWidth = width + 2f * thickness;
        }
#endif

#if REPEATED_COPY // built from FlightHudView.LineStylingAndSpeedTapePanel.cs
        public void SetWidthCurve(AnimationCurve curve)
        {
            stroke.widthCurve = curve;
            outline.widthCurve = curve;
            stroke.widthMultiplier = width;
            // This reads the current outlineThickness, so call SetOutline before this method for
            // the outline multiplier to include the thickness.
            outline.widthMultiplier = width + 2f * outlineThickness;
        }
#endif
    }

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

    private sealed record PitchLadderPanel(
        Transform Root,
        HudLine MarkerDot,
        HudLine MarkerLeft,
        HudLine MarkerRight,
        Dictionary<float, GameObject> Rungs)
    {
        /// <summary>
        /// Unlike the record's constructor parts, these properties are mutable, so per-update state
        /// can be stored with the panel.
        /// </summary>
        public float YawDegrees { get; set; }

        public string ShownRungs { get; set; } = "";
    }

    private sealed record BankScalePanel(GameObject Root, HudLine Pointer);

    private sealed partial record SlipBallPanel(
        GameObject Root,
        HudLine TravelMarker,
        HudLine Face,
        HudLine Ghost,
        HudLine Feet,
        HudLine Drift,
        HudLine Arrowhead,
        SlipTube Sideways,
        SlipTube Overrun,
        TextMeshPro LastContact);

    private sealed partial class WireGhost
    {
#if REPEATED_COPY // built from FlightHudView.LineStylingAndSpeedTapePanel.cs
        public readonly List<HudLine> Lines = [];
#endif

        /// <summary>
        /// A single flag for the whole ghost, kept next to its lines.
        /// </summary>
        public bool Warning;
    }

    private sealed class SceneRun
    {
        public float Time;
        public float Seconds;
        public System.Numerics.Vector3 Center;
        public System.Numerics.Vector3[] Player = [];

        /// <summary>
        /// Holds one RunStructure for each distinct StructureKey recorded in the run.
        /// </summary>
        public readonly Dictionary<StructureKey, RunStructure> Structures = [];
    }

    private sealed class RunStructure
    {
        public System.Numerics.Vector3 Center;
        public System.Numerics.Vector3[] Positions = [];
        public System.Numerics.Quaternion[] Rotations = [];
        public float End;
    }
}
