using System;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer
{
    internal sealed partial class FlightHudView : IDisposable
    {
#if REPEATED_COPY // built from FlightHudView.HorizonHelpersAndRecords.cs
        private sealed record Marker(GameObject Root, HudLine Rim, HudLine Dot, HudLine Face, HudLine Span);
#endif

        /// <summary>
        /// Vector3 and Quaternion are the System.Numerics aliases, not Unity's. Trailing members
        /// default to zero or false, so a body without contact state needs only the first six
        /// arguments.
        /// </summary>
        private readonly record struct ProjectionBody(StructureKey Key, Vector3 Center, Vector3 HalfExtents, bool Sphere,
                                                      Vector3[][] Wire, Quaternion Rotation, float ContactExtent = 0f,
                                                      bool InContact = false, bool Released = false, float Age = 0f,
                                                      float Retain = 0f);

        private readonly record struct SceneImpact(float Seconds, bool Player, Vector3 StructureOffset,
                                                   Quaternion StructureRotation, Vector3 PlayerOffset);

        /// <summary>
        /// Record equality includes the settable properties, so changing Shape, Color or HitWarning
        /// changes the hash; don't mutate a widget while it serves as a dictionary key.
        /// </summary>
        private sealed record BoxWidget(Transform Root, HudLine[] Edges)
        {
            public HudBoxPreview? Shape { get; set; }
            public Material? Color { get; set; }
            public bool HitWarning { get; set; }
        }

#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
        private sealed record PlayerWidget(Transform Root, HudLine Front, HudLine Side)
        {
            public float HalfSpan { get; set; }
            public float Radius { get; set; }
        }
#endif

#if REPEATED_COPY // built from FlightHudView.WidgetRecords.cs
        private sealed partial record MeshWidget
        {
            public MeshWidget(Transform Root)
            {
                this.Root = Root;
            }

            public HudMeshPreview? Shape { get; set; }
            public List<HudLine> Lines { get; } = new List<HudLine>();
            public Material? Color { get; set; }
            public bool HitWarning { get; set; }
        }
#endif

    }
}
