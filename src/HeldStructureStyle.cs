/*
 * Bundles held-object path settings with a hold time and a physics-HUD flag.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
#if REPEATED_COPY // built from HeldStructureStyle.2.cs
    internal readonly record struct HeldStructureStyle(
        bool ShowPredictedPath,
        float PredictedPathSeconds,
        float PathWidth,
        float PathOutlineWidth,
        float HoldSeconds,
        bool InPhysicsHud);
#endif
}
