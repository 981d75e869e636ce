using System.Numerics;

namespace RumbleFlightTrainer
{
    /// <summary>
    /// Base placement of each HUD panel. A panel's stored offset is added to its base. The old
    /// defaults are where offsets were measured from before they became relative to the base.
    /// </summary>
    internal static class HudPanelPlacement
    {
        public static readonly Vector3 PhysicsBase = Vector3.Zero;
        public static readonly Vector3 IronBootsBase = new(0.31f, 0.035f, 0.0f);
        public static readonly Vector3 SlipBallBase = new(-0.31f, 0.035f, 0.0f);
        public static readonly Vector3 OldPhysicsDefault = Vector3.Zero;
        public static readonly Vector3 OldIronBootsDefault = new(0.31f, 0.035f, 0.0f);

        /// <summary>
        /// Re-expresses an offset stored before the rebase, where the panel sat at the stored value
        /// itself (its old default when untouched), as one against the panel base, keeping the
        /// panel where it was.
        /// </summary>
        public static Vector3 Rebase(Vector3 value, Vector3 oldDefault, Vector3 panelBase)
        {
            return oldDefault + (value - oldDefault) - panelBase;
        }
    }
}
