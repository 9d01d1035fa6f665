/*
 * Holds one character's settings in the static Instance, loaded from and saved to a JSON file
 * whose path Initialize builds from the character name. Save does nothing until both Instance and
 * that path are set, so Initialize has to run first. A static lock serialises file access.
 */
using System;
using System.IO;
using Decal.Adapter;
using Newtonsoft.Json;

namespace MosswartMassacre
{
    /// <summary>
    /// Per-character settings, kept as JSON beside the plug-in. Initialize loads (or creates) the
    /// logged-in character's file; setters only assign, and Save writes the file.
    /// </summary>
    public class PluginSettings
    {
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Because this is static, only one character's file is tracked at a time, and each
        /// Initialize replaces it.
        /// </summary>
        private static string _path;

        public static PluginSettings Instance { get; private set; }
        public static bool IsInitialized => Instance != null;

        public bool RareMetaEnabled { get; set; } = true;
        public bool WebSocketEnabled { get; set; } = false;
        public string WebSocketUrl { get; set; } = "wss://telemetry-server.example/websocket/";
        public string UpdateUrl { get; set; } = "https://telemetry-server.example/updates/";
        public string MetasUrl { get; set; } = "https://telemetry-server.example/metas/";
        public string CharTag { get; set; } = "default";
        public bool VitalSharingEnabled { get; set; } = false;
        public bool AutoUpdateEnabled { get; set; } = false;
        public bool VerboseLogging { get; set; } = false;
        public string VTankProfilesPath { get; set; } = "";
        public ChestLooterSettings ChestLooterSettings { get; set; } = new ChestLooterSettings();

        /// <summary>Loads the logged-in character's settings, creating the file on first use.</summary>
        public static void Initialize()
        {
            string name = CoreManager.Current.CharacterFilter.Name;
            // Characters not allowed in file names become underscores, so on Windows the name
            // "A:B" gives "A_B.settings.json".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            _path = Path.Combine(PluginCore.AssemblyDirectory, $"{name}.settings.json");
            lock (_fileLock)
            {
                if (File.Exists(_path))
                {
                    try
                    {
                        // A file holding JSON null deserialises to null and yields defaults, and a
                        // missing ChestLooterSettings section is replaced with a new one.
                        Instance = JsonConvert.DeserializeObject<PluginSettings>(File.ReadAllText(_path)) ?? new PluginSettings();
                        Instance.ChestLooterSettings = Instance.ChestLooterSettings ?? new ChestLooterSettings();
                        // A file that was read successfully is not rewritten.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // An unreadable file falls through to defaults, and the Save below then
                        // overwrites it with those defaults.
                        PluginCore.WriteToChat($"[Settings] Could not read {_path}: {ex.Message}; using defaults");
                    }
                }
                Instance = new PluginSettings();
            }
            // Save takes the same lock itself and is called only after this method has released
            // it.
            Save();
        }

        /// <summary>Writes the current settings to the character's file.</summary>
        public static void Save()
        {
            if (Instance == null || _path == null) return;
            try
            {
                lock (_fileLock)
                    File.WriteAllText(_path, JsonConvert.SerializeObject(Instance, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Failures are reported to chat and not thrown to the caller.
                PluginCore.WriteToChat($"[Settings] Save failed: {ex.Message}");
            }
        }
    }
}
