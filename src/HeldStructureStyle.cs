/*
 * Bundles held-object path settings with a hold time and a physics-HUD flag.
 */
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal readonly record struct HeldStructureStyle(
        bool ShowPredictedPath,
        float PredictedPathSeconds,
        float PathWidth,
        float PathOutlineWidth,
        float HoldSeconds,
        bool InPhysicsHud);
}
