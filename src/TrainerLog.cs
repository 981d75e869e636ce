using MelonLoader;

namespace RumbleFlightTrainer
{
    /// <summary>
    /// The mod's informational log. Info prints only while Debug is set; warnings and errors go
    /// straight to the mod's logger.
    /// </summary>
    internal static class TrainerLog
    {
        private static MelonLogger.Instance? logger;

        public static bool Debug { get; set; }

        public static void Init(MelonLogger.Instance instance)
        {
            logger = instance;
        }

        public static void Info(string message)
        {
            if (Debug)
            {
                logger?.Msg(message);
            }
        }
    }
}
