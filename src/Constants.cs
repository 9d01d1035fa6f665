using System.Reflection;

namespace MosswartMassacre
{
    /// <summary>
    /// Shared timer intervals, network message identifiers and the plugin version.
    /// </summary>
    internal static class Constants
    {
        // Timer intervals (in milliseconds)
        internal const int StatsUpdateIntervalMs = 1000;           // Kills per hour calculation
        internal const int VitalsUpdateIntervalMs = 5000;          // Vitals streaming to server
        internal const int CommandProcessIntervalMs = 10;          // Command queue processing
        internal const int QuestStreamingIntervalMs = 30000;       // Overpower/Augmentation quest streaming
        internal const int CharacterStatsIntervalMs = 600000;      // 10 minute character stats stream

        // Delay constants
        internal const int LoginDelayMs = 5000;                    // 5 second delay after login

        // Event Handler constants
        internal const int GameEventMessageType = 0xF7B0;                          // Game event message type
        /// <summary>
        /// This value is a message type, not an event type, and is compared against the message
        /// type directly.
        /// </summary>
        internal const int PrivateUpdatePropertyInt64 = 0x02CF;                    // Provided updates (needed for augment timer)
        internal const int AllegianceInfoEvent = 0x0020;
        internal const int LoginCharacterEvent = 0x0013;
        internal const int TitlesListEvent = 0x0029;
        internal const int SetTitleEvent = 0x002B;

        // SecureWithString Keys
        internal const int AvailableLuminanceKey = 0x06;
        internal const int MaximumLuminanceKey =  0x07;

        // Plugin version from assembly (single source of truth)
        public static string PluginVersion
        {
            get
            {
                Assembly assembly = typeof(Constants).Assembly;
                var version = assembly.GetName().Version;
                // Read from the assembly metadata on each call, so the version comes only from the
                // build.
                return version.ToString();
            }
        }
    }
}
