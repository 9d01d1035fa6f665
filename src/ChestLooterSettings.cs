using Newtonsoft.Json;

namespace MosswartMassacre
{
    /// <summary>
    /// Configuration settings for chest looting functionality
    /// </summary>
    public class ChestLooterSettings
    {
        /// <summary>
        /// Enable/disable the entire chest looter system
        /// </summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Name of the chest to search for and loot
        /// </summary>
        public string ChestName { get; set; } = "";

        /// <summary>
        /// Name of the key needed to unlock the chest
        /// </summary>
        public string KeyName { get; set; } = "";

        /// <summary>
        /// Global enable/disable for chest looting (not player-configurable from UI)
        /// </summary>
        public bool EnableChests { get; set; } = true;

        /// <summary>
        /// Automatically salvage and sell tinkered items after looting from chests
        /// </summary>
        public bool AutoSalvageAfterLooting { get; set; } = false;

        /// <summary>
        /// Delay speed for all chest looting operations (lower = faster)
        /// Minimum 500ms, default 1000ms
        /// </summary>
        public int DelaySpeed { get; set; } = 1000;

        /// <summary>
        /// Gate percentage for all operations (higher = faster)
        /// Minimum 100, default 100 (100%)
        /// </summary>
        public int OverallSpeed { get; set; } = 100;

        /// <summary>
        /// Maximum number of attempts to unlock a locked chest or container
        /// Minimum 1, default 10
        /// </summary>
        public int MaxUnlockAttempts { get; set; } = 10;

        /// <summary>
        /// Maximum number of attempts to open (use) a chest or container
        /// Minimum 1, default 10
        /// </summary>
        public int MaxOpenAttempts { get; set; } = 10;

        /// <summary>
        /// Number of failed attempts before blacklisting an object
        /// Minimum 1, default 500
        /// </summary>
        public int AttemptsBeforeBlacklisting { get; set; } = 500;

        /// <summary>
        /// Jump when picking up items from chests and corpses
        /// </summary>
        public bool JumpWhenLooting { get; set; } = false;

        /// <summary>
        /// Pixel height for jump action when looting (0-1000, default 100)
        /// </summary>
        public int JumpHeight { get; set; } = 100;

        /// <summary>
        /// Show/hide the Chest Looter settings tab in the VCS interface
        /// </summary>
        public bool ShowChestLooterTab { get; set; } = true;

        /// <summary>
        /// Block VTank from entering melee when trying to loot near a chest or corpse
        /// </summary>
        public bool BlockVtankMelee { get; set; } = false;

        /// <summary>
        /// Test mode - full automation without actual looting (useful for testing setup)
        /// </summary>
        public bool TestMode { get; set; } = false;

        /// <summary>
        /// Enable verbose logging for chest looter operations
        /// </summary>
        public bool VerboseLogging { get; set; } = false;

        /// <summary>
        /// Constructor - initializes with default values
        /// </summary>
        public ChestLooterSettings()
        {
            // All default values are set above as property initializers
        }

        /// <summary>
        /// Validates and corrects settings within allowed ranges
        /// </summary>
        public void Validate()
        {
            // Validate OverallSpeed (minimum 100)
            if (OverallSpeed < 100) OverallSpeed = 100;

            // Validate DelaySpeed (minimum 500)
            if (DelaySpeed < 500) DelaySpeed = 500;

            // Validate MaxUnlockAttempts (minimum 1)
            if (MaxUnlockAttempts < 1) MaxUnlockAttempts = 1;

            // Validate MaxOpenAttempts (minimum 1)
            if (MaxOpenAttempts < 1) MaxOpenAttempts = 1;

            // Validate AttemptsBeforeBlacklisting (minimum 1)
            if (AttemptsBeforeBlacklisting < 1) AttemptsBeforeBlacklisting = 1;

            // Validate JumpHeight (0-1000)
            if (JumpHeight < 0) JumpHeight = 0;
            // Validate clamps each value into range instead of rejecting it, so it can be called
            // after any load and the object always stays usable. JumpHeight is the only setting
            // with an upper bound; for example 1500 becomes 1000 and -5 becomes 0.
            if (JumpHeight > 1000) JumpHeight = 1000;
        }

        /// <summary>
        /// Resets all settings to their default values
        /// </summary>
        public void Reset()
        {
            // These values must match the property initializers above; a field changed in one
            // place but not the other makes Reset and a freshly constructed instance disagree.
            ChestName = "";
            KeyName = "";
            Enabled = false;
            EnableChests = true;
            AutoSalvageAfterLooting = false;
            JumpWhenLooting = false;
            BlockVtankMelee = false;
            TestMode = false;
            VerboseLogging = false;
            DelaySpeed = 1000;
            OverallSpeed = 100;
            MaxUnlockAttempts = 10;
            MaxOpenAttempts = 10;
            AttemptsBeforeBlacklisting = 500;
            JumpHeight = 100;
            ShowChestLooterTab = true;
        }

        /// <summary>
        /// Creates a copy of this settings instance
        /// </summary>
        /// <returns>A new ChestLooterSettings instance with identical values</returns>
        public ChestLooterSettings Clone()
        {
            // Every property is copied by hand, so a new setting has to be added here as well or
            // Clone will silently give it its default value. Strings are immutable, so sharing the
            // references is enough.
            return new ChestLooterSettings
            {
                ChestName = this.ChestName,
                KeyName = this.KeyName,
                Enabled = this.Enabled,
                EnableChests = this.EnableChests,
                AutoSalvageAfterLooting = this.AutoSalvageAfterLooting,
                JumpWhenLooting = this.JumpWhenLooting,
                BlockVtankMelee = this.BlockVtankMelee,
                TestMode = this.TestMode,
                VerboseLogging = this.VerboseLogging,
                DelaySpeed = this.DelaySpeed,
                OverallSpeed = this.OverallSpeed,
                MaxUnlockAttempts = this.MaxUnlockAttempts,
                MaxOpenAttempts = this.MaxOpenAttempts,
                AttemptsBeforeBlacklisting = this.AttemptsBeforeBlacklisting,
                JumpHeight = this.JumpHeight,
                ShowChestLooterTab = this.ShowChestLooterTab
            };
        }
    }
}
