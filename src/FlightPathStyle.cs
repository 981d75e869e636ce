/*
 * Keeps flight-path drawing settings as one value record: instances with equal fields compare
 * equal, and changing a setting means building a copy.
 */
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppRUMBLE.Physics;
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer
{
    /// <summary>
    /// Leaving out PredictionIntervalTicks sets it to 1.
    /// </summary>
    internal readonly record struct FlightPathStyle(
        bool ShowPredictedPath,
        float PredictedPathSeconds,
        float PathWidth,
        float PathOutlineWidth,
        bool ShowPlayerProjections,
        bool ShowStructureProjections,
        float ProjectionIntervalSeconds,
        float ProjectionLineScale,
        float ProjectionOutlineScale,
        float ProjectionOpacity,
        int PredictionIntervalTicks = 1)
    {
        /// <summary>
        /// False only when both projection flags are off.
        /// </summary>
        public bool ShowProjections => ShowPlayerProjections || ShowStructureProjections;
    }
}
