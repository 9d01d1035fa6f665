/*
 * Acts as the Decal plugin entry point: Startup builds the trackers and routers, wires them to
 * Decal chat, world, character and server-dispatch events, starts the vitals and command timers
 * and registers the /mm commands, and Shutdown undoes that work. Settings-dependent setup waits
 * for CharacterFilter_LoginComplete, or runs through InitializeForHotReload when the character is
 * already in world at Startup, because both read PluginSettings after PluginSettings.Initialize.
 * Static fields mirror the instance trackers so static members and other classes can read kill,
 * death, rare and taper figures, with defaults when a tracker is absent. Server commands from
 * WebSocket are queued under a lock and run one per tick of a Windows Forms timer, while vitals
 * and character stats are pushed from System.Timers timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Globalization;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System.Numerics;      // <-- Vector3
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

// ───────────────────────── Mosswart Massacre additional usings ───
using System.Threading.Tasks;
using System.Net;

namespace MosswartMassacre
{
    /// <summary>
    /// Implements IPluginLogger so WebSocket can log through WriteToChat, and IGameStats so
    /// WebSocket can read session figures; Startup hands this instance to WebSocket as both.
    /// </summary>
    [FriendlyName("Mosswart Massacre")]
    public class PluginCore : PluginBase, IPluginLogger, IGameStats
    {
        #region Statics
        /// <summary>
        /// Cache for AssemblyDirectory. Null means not yet computed, so assigning null through the
        /// setter makes the next read compute the directory again.
        /// </summary>
        private static string _assemblyDirectory = null;

        /// <summary>
        /// Captured from Host in Startup and cleared as the last step of Shutdown; WriteToChat
        /// writes through it while it is non-null and falls back to CoreManager otherwise.
        /// </summary>
        internal static PluginHost MyHost;

        // Property monitoring
        private static InventoryMonitor _staticInventoryMonitor;

        /// <summary>
        /// Computed lazily on first read from the file location of the assembly that holds
        /// PluginCore, then cached. If reading that location throws, the process's current
        /// directory is cached instead, and the setter can override either value.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                if (_assemblyDirectory == null)
                {
                    try
                    {
                        _assemblyDirectory = Path.GetDirectoryName(typeof(PluginCore).Assembly.Location);
                    }
                    catch
                    {
                        _assemblyDirectory = Environment.CurrentDirectory;
                    }
                }
                return _assemblyDirectory;
            }
            set
            {
                _assemblyDirectory = value;
            }
        }

        // Hot reload tracking
        public static bool IsHotReload { get; set; } = false;

        // Cached taper count for efficient tracking
        internal static int cachedPrismaticCount => _staticInventoryMonitor?.CachedPrismaticCount ?? 0;

        /// <summary>
        /// These static views read through _staticKillTracker, so they return 0, 0.0 or
        /// DateTime.Now until Startup creates the tracker; the DateTime.Now fallback makes an
        /// elapsed time measured from statsStartTime come out near zero instead of failing.
        /// </summary>
        internal static int totalKills => _staticKillTracker?.TotalKills ?? 0;
        internal static double killsPerHour => _staticKillTracker?.KillsPerHour ?? 0.0;
        internal static int sessionDeaths => _staticKillTracker?.SessionDeaths ?? 0;
        internal static int totalDeaths => _staticKillTracker?.TotalDeaths ?? 0;
        internal static DateTime statsStartTime => _staticKillTracker?.StatsStartTime ?? DateTime.Now;
        internal static DateTime lastKillTime => _staticKillTracker?.LastKillTime ?? DateTime.Now;

        // IGameStats explicit interface implementation for delegation
        int IGameStats.TotalKills => _staticKillTracker?.TotalKills ?? 0;
        /// <summary>
        /// The explicit IGameStats members repeat the same fallbacks as the static properties, so
        /// WebSocket, which holds this instance, sees the same figures as code that reads the
        /// statics.
        /// </summary>
        double IGameStats.KillsPerHour => _staticKillTracker?.KillsPerHour ?? 0.0;
        int IGameStats.SessionDeaths => _staticKillTracker?.SessionDeaths ?? 0;
        int IGameStats.TotalDeaths => _staticKillTracker?.TotalDeaths ?? 0;
        int IGameStats.CachedPrismaticCount => _staticInventoryMonitor?.CachedPrismaticCount ?? 0;
        string IGameStats.CharTag => CharTag;
        DateTime IGameStats.StatsStartTime => _staticKillTracker?.StatsStartTime ?? DateTime.Now;

        /// <summary>
        /// Reads true while no rare tracker exists, which holds until login or hot reload creates
        /// one; a value set before then is dropped, and the login path later copies the saved
        /// setting into the new tracker.
        /// </summary>
        public static bool RareMetaEnabled
        {
            get => _staticRareTracker?.RareMetaEnabled ?? true;
            set { if (_staticRareTracker != null) _staticRareTracker.RareMetaEnabled = value; }
        }

        /// <summary>
        /// Empty until login or hot reload copies the value from PluginSettings; IGameStats.CharTag
        /// returns this property, so WebSocket sees the same tag.
        /// </summary>
        public static string CharTag { get; set; } = "";

        /// <summary>
        /// Gates SendVitalsUpdate and the vitalsharing on subcommand. It is loaded from settings at
        /// login or hot reload and changed by /mm ws, which also starts or stops the connection.
        /// </summary>
        public static bool WebSocketEnabled { get; set; } = false;
        /// <summary>
        /// Changed by /mm decaldebug; /mm decalstatus reports streaming as ACTIVE only when this
        /// flag and WebSocketEnabled are both true.
        /// </summary>
        public static bool AggressiveChatStreamingEnabled { get; set; } = true;
        public bool InventoryLogEnabled { get; set; }

        /// <summary>
        /// Reads through _instance, so it is null before Startup runs and again once Shutdown has
        /// disposed the tracker and cleared the field.
        /// </summary>
        public static VitalSharingTracker VitalSharingTracker => _instance?._vitalSharingTracker;

        /// <summary>
        /// Programmatic toggle for vital sharing — used by both the /mm vitalsharing
        /// chat command and the Settings tab checkbox. Persists state + starts/stops
        /// the tracker in tandem so the UI and chat stay in sync.
        /// </summary>
        public static void SetVitalSharingEnabled(bool enabled)
        {
            try
            {
                // The setting is written before the tracker null check, so the choice is kept even
                // when no tracker exists yet; CharacterFilter_LoginComplete starts the tracker
                // later when this saved value is true.
                PluginSettings.Instance.VitalSharingEnabled = enabled;
                var tracker = _instance?._vitalSharingTracker;
                // With no tracker, the method returns without a chat message, so only the stored
                // setting changes.
                if (tracker == null) return;
                if (enabled)
                {
                    tracker.Start();
                    WriteToChat("[VitalShare] ENABLED");
                }
                else
                {
                    tracker.Stop();
                    WriteToChat("[VitalShare] DISABLED");
                }
            }
            catch (Exception ex) { WriteToChat($"[VitalShare] Toggle error: {ex.Message}"); }
        }
        #endregion

        #region Timer
        /// <summary>
        /// System.Timers timers raise Elapsed on thread-pool threads, while commandTimer is a
        /// Windows Forms timer whose Tick runs on the thread that owns the message loop; that
        /// difference is why server commands are drained through commandTimer rather than run where
        /// they arrive.
        /// </summary>
        private static System.Timers.Timer vitalsTimer;
        private static System.Windows.Forms.Timer commandTimer;
        /// <summary>
        /// Created at login or hot reload rather than in Startup, and disposed only in Shutdown;
        /// InitializeForHotReload reuses it when it already exists instead of creating a second
        /// repeating timer.
        /// </summary>
        private static System.Timers.Timer characterStatsTimer;
        /// <summary>
        /// One-shot timer created at login when auto-update is on. Its Elapsed handler disposes it
        /// and clears this field, and Startup and Shutdown stop and dispose it if it has not fired
        /// yet.
        /// </summary>
        private static System.Timers.Timer _updateCheckTimer;
        private KillTracker _killTracker;
        /// <summary>
        /// _staticKillTracker and _staticRareTracker point at the same objects as _killTracker and
        /// _rareTracker, which lets static members such as totalKills, RareMetaEnabled and
        /// RestartStats reach them without an instance.
        /// </summary>
        private static KillTracker _staticKillTracker;
        private static RareTracker _staticRareTracker;
        private RareTracker _rareTracker;
        private InventoryMonitor _inventoryMonitor;
        private ChatEventRouter _chatEventRouter;
        private GameEventRouter _gameEventRouter;
        private QuestStreamingService _questStreamingService;
        private CommandRouter _commandRouter;
        /// <summary>
        /// Created in Startup and disposed in Shutdown; /mm sendinventory forces an upload through
        /// it.
        /// </summary>
        private MossyInventory _inventoryLogger;
        private LiveInventoryTracker _liveInventoryTracker;
        private EquipmentCantripStateTracker _equipmentCantripStateTracker;
        public static NavVisualization navVisualization;
        /// <summary>
        /// Null until login or hot reload constructs it, and left null if that construction throws;
        /// the chest commands check for null before using it.
        /// </summary>
        public static ChestLooter chestLooter;
        NearbyObjectsTracker _nearbyObjectsTracker;
        VitalSharingTracker _vitalSharingTracker;
        /// <summary>
        /// Created at login, reused by hot reload when already present, and disposed and set to
        /// null in Shutdown; /mm queststatus reads its QuestList.
        /// </summary>
        public static QuestManager questManager;
        #endregion
        /// <summary>
        /// Set first thing in Startup; static members such as VitalSharingTracker and
        /// SetVitalSharingEnabled reach instance fields only through it.
        /// </summary>
        private static PluginCore _instance;

        // Command queue for thread-safe command processing
        private static readonly Queue<string> pendingCommands = new Queue<string>();

        #region Static chat queue for WS intercept
        // Queue for captured chat lines
        private static readonly Queue<string> _chatQueue = new Queue<string>();
        #endregion

        #region Dispatch event intercept
        /// <summary>
        /// Native Decal entry point that takes the command as a BSTR pointer by reference plus a
        /// target value; Decal_DispatchOnChatCommand allocates and frees that string and reads bit
        /// 0 of the returned int.
        /// </summary>
        [DllImport("Decal.dll")]
        private static extern int DispatchOnChatCommand(ref IntPtr str, [MarshalAs(UnmanagedType.U4)] int target);
        #endregion

        #region Views
        /// <summary>
        /// View Management class - delegates to PluginCore's ViewInit/ViewDestroy.
        /// </summary>
        private static class ViewManager
        {
            /// <summary>
            /// Each member forwards straight to the matching static method of VVSTabbedMainView and
            /// adds no state or checks of its own.
            /// </summary>
            public static void ViewInit() => MosswartMassacre.Views.VVSTabbedMainView.ViewInit();
            public static void ViewDestroy() => MosswartMassacre.Views.VVSTabbedMainView.ViewDestroy();
            public static void UpdateKillStats(int totalKills, double killsPer5Min, double killsPerHour)
                => MosswartMassacre.Views.VVSTabbedMainView.UpdateKillStats(totalKills, killsPer5Min, killsPerHour);
            public static void UpdateElapsedTime(TimeSpan elapsed)
                => MosswartMassacre.Views.VVSTabbedMainView.UpdateElapsedTime(elapsed);
            public static void UpdateRareCount(int rareCount)
                => MosswartMassacre.Views.VVSTabbedMainView.UpdateRareCount(rareCount);
            public static void SetRareMetaToggleState(bool enabled)
                => MosswartMassacre.Views.VVSTabbedMainView.SetRareMetaToggleState(enabled);
            public static void RefreshSettingsFromConfig()
                => MosswartMassacre.Views.VVSTabbedMainView.RefreshSettingsFromConfig();
            public static void RestoreWindowPosition()
                => MosswartMassacre.Views.VVSTabbedMainView.RestorePosition();
            public static void RefreshUpdateStatus()
                => MosswartMassacre.Views.VVSTabbedMainView.RefreshUpdateStatus();
        }
        #endregion
        #region Startup
        /// <summary>
        /// Works in a fixed order: handlers are removed first, timers from an earlier run stopped,
        /// then trackers and routers are constructed before their methods are subscribed, since
        /// each subscription dereferences the new object. Everything sits in one try, so an
        /// exception stops the remaining setup and is only reported to chat.
        /// </summary>
        protected override void Startup()
        {
            try
            {
                // Must be assigned before anything that reads _instance, such as the static
                // VitalSharingTracker property, can run.
                _instance = this;

                // When the base class supplies no Host, an existing MyHost value is kept as it is.
                if (Host != null)
                {
                    MyHost = Host;
                }
                else if (MyHost == null)
                {
                    MyHost = null;
                }

                // Login status 3 is treated as already in world; in that case the block at the end
                // of Startup does the login work directly instead of waiting for
                // CharacterFilter_LoginComplete.
                bool isGameAlreadyInWorld = (CoreManager.Current.CharacterFilter.LoginStatus == 3);
                bool isEffectiveHotReload = IsHotReload || isGameAlreadyInWorld;

                // Unsubscribe all event handlers to prevent duplicates
                if (_chatEventRouter != null) CoreManager.Current.ChatBoxMessage -= _chatEventRouter.OnChatText;
                // Removing a delegate that was never added does nothing, so these removals also
                // run on a first start; the handlers that belong to instance fields are guarded
                // because those fields are still null until this method fills them.
                CoreManager.Current.ChatBoxMessage -= ChatEventRouter.AllChatText;
                CoreManager.Current.CommandLineText -= OnChatCommand;
                CoreManager.Current.CharacterFilter.LoginComplete -= CharacterFilter_LoginComplete;
                CoreManager.Current.CharacterFilter.Death -= OnCharacterDeath;
                CoreManager.Current.WorldFilter.CreateObject -= OnSpawn;
                CoreManager.Current.WorldFilter.CreateObject -= OnPortalDetected;
                CoreManager.Current.WorldFilter.ReleaseObject -= OnDespawn;
                if (_inventoryMonitor != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _inventoryMonitor.OnInventoryCreate;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _inventoryMonitor.OnInventoryRelease;
                    CoreManager.Current.WorldFilter.ChangeObject -= _inventoryMonitor.OnInventoryChange;
                }
                if (_liveInventoryTracker != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _liveInventoryTracker.OnCreateObject;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _liveInventoryTracker.OnReleaseObject;
                    CoreManager.Current.WorldFilter.ChangeObject -= _liveInventoryTracker.OnChangeObject;
                }
                if (_equipmentCantripStateTracker != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _equipmentCantripStateTracker.OnCreateObject;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _equipmentCantripStateTracker.OnReleaseObject;
                    CoreManager.Current.WorldFilter.ChangeObject -= _equipmentCantripStateTracker.OnChangeObject;
                    CoreManager.Current.CharacterFilter.ChangeEnchantments -= _equipmentCantripStateTracker.OnChangeEnchantments;
                }
                if (_gameEventRouter != null) CoreManager.Current.EchoFilter.ServerDispatch -= _gameEventRouter.OnServerDispatch;
                WebSocket.OnServerCommand -= HandleServerCommand;
                WebSocket.OnServerMessage -= HandleServerMessage;
                // The previous kill tracker is stopped before a new one replaces it below, so its
                // own timing does not keep running alongside the new tracker.
                _killTracker?.Stop();

                // Only stop timers that belong to this class (queuing/streaming timers stay running)
                if (vitalsTimer != null) { vitalsTimer.Stop(); vitalsTimer.Dispose(); vitalsTimer = null; }
                if (commandTimer != null) { commandTimer.Stop(); commandTimer.Dispose(); commandTimer = null; }
                if (_updateCheckTimer != null) { _updateCheckTimer.Stop(); _updateCheckTimer.Dispose(); _updateCheckTimer = null; }

                // Initialize components
                _killTracker = new KillTracker(
                    this,
                    (kills, per5, perHr) => ViewManager.UpdateKillStats(kills, per5, perHr),
                    (elapsed) => ViewManager.UpdateElapsedTime(elapsed)
                );
                // Published to the static field straight after construction so the static kill and
                // death properties, and IGameStats, read the new tracker.
                _staticKillTracker = _killTracker;
                _killTracker.Start();
                _inventoryMonitor = new InventoryMonitor(this);
                _staticInventoryMonitor = _inventoryMonitor;
                _liveInventoryTracker = new LiveInventoryTracker(this);
                _equipmentCantripStateTracker = new EquipmentCantripStateTracker(this);
                // The rare tracker is passed as null because it is only built at login, where
                // SetRareTracker attaches it. Allegiance reports are sent as /a chat through
                // MyHost and are skipped while MyHost is null.
                _chatEventRouter = new ChatEventRouter(
                    this,
                    _killTracker,
                    rareTracker: null,
                    onRareCountChanged: count => ViewManager.UpdateRareCount(count),
                    onAllegianceReport: msg => MyHost?.Actions.InvokeChatParser("/a " + msg)
                );
                _gameEventRouter = new GameEventRouter(this);

                // Subscribe to event handlers
                CoreManager.Current.ChatBoxMessage += _chatEventRouter.OnChatText;
                // The static ChatEventRouter.AllChatText is subscribed alongside the instance
                // OnChatText, so each chat line reaches both handlers.
                CoreManager.Current.ChatBoxMessage += ChatEventRouter.AllChatText;
                CoreManager.Current.CommandLineText += OnChatCommand;
                CoreManager.Current.CharacterFilter.LoginComplete += CharacterFilter_LoginComplete;
                CoreManager.Current.CharacterFilter.Death += OnCharacterDeath;
                CoreManager.Current.WorldFilter.CreateObject += OnSpawn;
                // Two separate CreateObject handlers are attached: OnSpawn keeps only monsters and
                // OnPortalDetected keeps only portals, each returning early for every other object
                // class.
                CoreManager.Current.WorldFilter.CreateObject += OnPortalDetected;
                CoreManager.Current.WorldFilter.ReleaseObject += OnDespawn;
                CoreManager.Current.WorldFilter.CreateObject += _inventoryMonitor.OnInventoryCreate;
                CoreManager.Current.WorldFilter.ReleaseObject += _inventoryMonitor.OnInventoryRelease;
                CoreManager.Current.WorldFilter.ChangeObject += _inventoryMonitor.OnInventoryChange;
                CoreManager.Current.WorldFilter.CreateObject += _liveInventoryTracker.OnCreateObject;
                CoreManager.Current.WorldFilter.ReleaseObject += _liveInventoryTracker.OnReleaseObject;
                CoreManager.Current.WorldFilter.ChangeObject += _liveInventoryTracker.OnChangeObject;
                CoreManager.Current.WorldFilter.CreateObject += _equipmentCantripStateTracker.OnCreateObject;
                CoreManager.Current.WorldFilter.ReleaseObject += _equipmentCantripStateTracker.OnReleaseObject;
                CoreManager.Current.WorldFilter.ChangeObject += _equipmentCantripStateTracker.OnChangeObject;
                CoreManager.Current.CharacterFilter.ChangeEnchantments += _equipmentCantripStateTracker.OnChangeEnchantments;

                // Initialize views
                ViewManager.ViewInit();

                // Timers
                vitalsTimer = new System.Timers.Timer(Constants.VitalsUpdateIntervalMs);
                // Elapsed runs on a thread-pool thread, which is why SendVitalsUpdate is static
                // and reads only the static WebSocketEnabled flag and values from CoreManager.
                vitalsTimer.Elapsed += SendVitalsUpdate;
                vitalsTimer.Start();

                // A Windows Forms timer so ProcessPendingCommands runs on the UI thread; each tick
                // handles at most one queued command.
                commandTimer = new System.Windows.Forms.Timer();
                commandTimer.Interval = Constants.CommandProcessIntervalMs;
                commandTimer.Tick += ProcessPendingCommands;
                commandTimer.Start();

                // Initialize CharacterStats subsystem (must be before StreamingHttpClient access)
                CharacterStats.Init(this);

                // Register packet-interception helpers
                CoreManager.Current.EchoFilter.ServerDispatch += _gameEventRouter.OnServerDispatch;
                // The bitwise OR adds TLS 1.2 to the process-wide set of enabled protocols without
                // removing any already set, so it affects every ServicePointManager-based
                // connection made in this process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                // enable vTank
                vTank.Enable();

                // Start WebSocket client using singleton pattern
                WebSocket.SetLogger(this);
                // The logger and the stats source are set here, before any WebSocket.Start call,
                // which happens only at login, hot reload or /mm ws enable.
                WebSocket.SetGameStats(this);

                // These handlers run on whatever thread WebSocket raises them on;
                // HandleServerCommand only enqueues, leaving the work to the command timer.
                WebSocket.OnServerCommand += HandleServerCommand;
                WebSocket.OnServerMessage += HandleServerMessage;

                // Initialize MossyInventory
                _inventoryLogger = new MossyInventory();

                // Initialize navVisualization
                navVisualization = new NavVisualization();

                // Nearby objects radar tracker
                _nearbyObjectsTracker = new NearbyObjectsTracker(this);

                // Vital sharing tracker (gated by settings; Start() is called at login after config loads)
                _vitalSharingTracker = new VitalSharingTracker(this);

                // Initialize command router
                _commandRouter = new CommandRouter();

                // Register all commands
                RegisterCommands();

                // Handle hot reload detection
                if (isEffectiveHotReload && isGameAlreadyInWorld)
                {
                    // Hot reload setup has its own try, so a failure there is reported with its
                    // own message instead of falling to the outer catch, and everything above has
                    // already been created.
                    try
                    {
                        WriteToChat("[INFO] Hot reload detected - reinitializing plugin");
                        InitializeForHotReload();
                        WriteToChat("[INFO] Hot reload initialization complete");
                    }
                    catch (Exception ex)
                    {
                        WriteToChat($"[ERROR] Hot reload initialization failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToChat("Error during startup: " + ex.Message);
            }
        }
        #endregion
        #region Shutdown
        /// <summary>
        /// Saves settings first, then unsubscribes handlers, stops timers and services, disposes
        /// trackers, views and helpers, and finally clears MyHost so later WriteToChat calls fall
        /// back to CoreManager. A throw at any step skips the steps after it and is reported to
        /// chat.
        /// </summary>
        protected override void Shutdown()
        {
            try
            {
                // Save settings before cleanup
                PluginSettings.Save();
                WriteToChat("Mosswart Massacre is shutting down. Bye!");

                // Unsubscribe event handlers
                CoreManager.Current.ChatBoxMessage -= _chatEventRouter.OnChatText;
                CoreManager.Current.CommandLineText -= OnChatCommand;
                CoreManager.Current.ChatBoxMessage -= ChatEventRouter.AllChatText;
                CoreManager.Current.CharacterFilter.LoginComplete -= CharacterFilter_LoginComplete;
                CoreManager.Current.CharacterFilter.Death -= OnCharacterDeath;
                CoreManager.Current.WorldFilter.CreateObject -= OnSpawn;
                CoreManager.Current.WorldFilter.CreateObject -= OnPortalDetected;
                CoreManager.Current.WorldFilter.ReleaseObject -= OnDespawn;
                if (_inventoryMonitor != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _inventoryMonitor.OnInventoryCreate;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _inventoryMonitor.OnInventoryRelease;
                    CoreManager.Current.WorldFilter.ChangeObject -= _inventoryMonitor.OnInventoryChange;
                }
                CoreManager.Current.EchoFilter.ServerDispatch -= _gameEventRouter.OnServerDispatch;

                // Stop tracker
                _killTracker?.Stop();

                // Stop/dispose timers
                if (vitalsTimer != null) { vitalsTimer.Stop(); vitalsTimer.Dispose(); vitalsTimer = null; }
                if (commandTimer != null) { commandTimer.Stop(); commandTimer.Dispose(); commandTimer = null; }
                // The quest streaming service is created only at login or hot reload, so it can
                // still be null at this point.
                _questStreamingService?.Stop();
                _questStreamingService = null;
                if (characterStatsTimer != null) { characterStatsTimer.Stop(); characterStatsTimer.Elapsed -= OnCharacterStatsUpdate; characterStatsTimer.Dispose(); characterStatsTimer = null; }
                if (_updateCheckTimer != null) { _updateCheckTimer.Stop(); _updateCheckTimer.Dispose(); _updateCheckTimer = null; }

                // Dispose quest manager
                if (questManager != null)
                {
                    questManager.Dispose();
                    questManager = null;
                }

                // Stop nearby objects tracker
                _nearbyObjectsTracker?.Dispose();
                _nearbyObjectsTracker = null;
                // After this, the static VitalSharingTracker property returns null, and
                // SetVitalSharingEnabled only stores the setting.
                _vitalSharingTracker?.Dispose();
                _vitalSharingTracker = null;

                // Destroy view
                ViewManager.ViewDestroy();

                // disable vTank
                vTank.Disable();

                WebSocket.OnServerCommand -= HandleServerCommand;
                WebSocket.OnServerMessage -= HandleServerMessage;

                // Stop and cleanup WebSocket client using singleton
                WebSocket.Stop(); // Only stops polling, doesn't destroy static instance
                
                // Dispose inventory logger
                _inventoryLogger.Dispose();
                
                // Dispose navVisualization
                if (navVisualization != null)
                {
                    navVisualization.Dispose();
                    navVisualization = null;
                }

                // Cleanup inventory monitor
                _inventoryMonitor?.Cleanup();
                
                if (_liveInventoryTracker != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _liveInventoryTracker.OnCreateObject;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _liveInventoryTracker.OnReleaseObject;
                    CoreManager.Current.WorldFilter.ChangeObject -= _liveInventoryTracker.OnChangeObject;
                    _liveInventoryTracker.Cleanup();
                }
                
                if (_equipmentCantripStateTracker != null)
                {
                    CoreManager.Current.WorldFilter.CreateObject -= _equipmentCantripStateTracker.OnCreateObject;
                    CoreManager.Current.WorldFilter.ReleaseObject -= _equipmentCantripStateTracker.OnReleaseObject;
                    CoreManager.Current.WorldFilter.ChangeObject -= _equipmentCantripStateTracker.OnChangeObject;
                    CoreManager.Current.CharacterFilter.ChangeEnchantments -= _equipmentCantripStateTracker.OnChangeEnchantments;
                    _equipmentCantripStateTracker.Dispose();
                    _equipmentCantripStateTracker = null;
                }
                
                // Harmony cleanup runs after the trackers are disposed and before MyHost is
                // cleared.
                DecalHarmonyClean.Cleanup();

                // Cleared last; from here on WriteToChat writes through
                // CoreManager.Current.Actions.
                MyHost = null;
            }
            catch (Exception ex)
            {
                WriteToChat("Error during shutdown: " + ex.Message);
            }
        }
        #endregion
        #region Event Methods

        /// <summary>
        /// Does the settings-dependent setup: PluginSettings.Initialize must run before the many
        /// reads of PluginSettings.Instance that follow. The chest looter, Harmony interception,
        /// quest streaming and character stats each have their own try, so one failure is reported
        /// while the rest still start; the rare tracker, WebSocket start, vital sharing, update
        /// timer, death count and inventory setup run outside those blocks.
        /// </summary>
        void CharacterFilter_LoginComplete(object sender, EventArgs e)
        {
            // Unsubscribe immediately so this only fires once per session
            CoreManager.Current.CharacterFilter.LoginComplete -= CharacterFilter_LoginComplete;

            //Write to chat
            WriteToChat("Mosswart Massacre has started!");

            // Initialize PluginSettings after character login
            PluginSettings.Initialize();

            // Initialize chest looter
            try
            {
                // The StatusChanged lambda pushes each looter status change to the main view.
                chestLooter = new ChestLooter(CoreManager.Current, PluginSettings.Instance.ChestLooterSettings);
                chestLooter.Initialize();
                chestLooter.StatusChanged += (s, status) =>
                {
                    Views.VVSTabbedMainView.UpdateChestLooterStatus(status);
                };
            }
            catch (Exception ex)
            {
                WriteToChat($"[ChestLooter] Initialization failed: {ex.Message}");
            }

            // Initialize rare tracker
            _rareTracker = new RareTracker(this);
            _staticRareTracker = _rareTracker;
            _chatEventRouter.SetRareTracker(_rareTracker);
            // The saved meta flag overrides whatever default the new tracker started with.
            _rareTracker.RareMetaEnabled = PluginSettings.Instance.RareMetaEnabled;

            // Configure WebSocket settings from PluginSettings
            WebSocketEnabled = PluginSettings.Instance.WebSocketEnabled;

            CharTag = PluginSettings.Instance.CharTag;

            // The UI toggle shows the value just copied from settings, not the value from before
            // login.
            ViewManager.SetRareMetaToggleState(RareMetaEnabled);

            // Refresh web settings in the UI now that we have the correct character's values
            ViewManager.RefreshSettingsFromConfig();

            // Start WebSocket client (uses PluginSettings.WebSocketUrl directly — no env var needed)
            if (WebSocketEnabled)
            {
                // The connection starts only when the saved setting is on; otherwise /mm ws enable
                // starts it later.
                WebSocket.Start();
            }

            // Start vital sharing if previously enabled in settings
            if (PluginSettings.Instance.VitalSharingEnabled && _vitalSharingTracker != null)
            {
                _vitalSharingTracker.Start();
                WriteToChat("[VitalShare] Enabled at login");
            }

            // Start update checker (with 30-second delay) - only if auto-update is enabled
            if (PluginSettings.Instance.AutoUpdateEnabled)
            {
                // AutoReset false turns this into a single 30-second delay. The handler starts the
                // update check on a pool task, then disposes the timer and clears the field so
                // Startup and Shutdown find nothing to stop.
                _updateCheckTimer = new System.Timers.Timer(30000); // 30 seconds
                _updateCheckTimer.AutoReset = false;
                _updateCheckTimer.Elapsed += (s, ev) =>
                {
                    _ = Task.Run(() => UpdateManager.CheckAndInstallAsync());
                    _updateCheckTimer?.Dispose();
                    _updateCheckTimer = null;
                };
                _updateCheckTimer.Start();
            }
            else
            {
                WriteToChat("[Update] Auto updates disabled in settings");
            }

            // Initialize DECAL interceptor if available
            try
            {
                // Initialize returning false means interception could not be set up; either
                // outcome is only reported, and the rest of login continues.
                if (DecalHarmonyClean.Initialize())
                {
                    WriteToChat("[OK] Plugin message interception active");
                }
                else
                {
                    WriteToChat("[FAIL] Could not initialize message interception");
                }
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Harmony initialization failed: {ex.Message}");
            }

            // Initialize death tracking
            _killTracker.SetTotalDeaths(CoreManager.Current.CharacterFilter.GetCharProperty(43)); // NumDeaths property

            // Initialize inventory monitor (taper/tesselated)
            _inventoryMonitor.Initialize();
            _liveInventoryTracker?.Initialize();
            _equipmentCantripStateTracker?.Initialize();

            // Initialize QuestManager and start quest streaming
            try
            {
                // QuestManager is created before the view refresh and the streaming service start;
                // a throw in any of these steps skips the rest of this block only.
                questManager = new QuestManager();
                Views.FlagTrackerView.RefreshQuestData();

                // Start quest streaming immediately
                _questStreamingService = new QuestStreamingService(this);
                _questStreamingService.Start();
                
                WriteToChat("[OK] Quest streaming initialized with full data refresh");
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Quest streaming initialization failed: {ex.Message}");
            }

            // Initialize character stats streaming timer (10 min) + immediate first send
            try
            {
                // Repeating timer that calls OnCharacterStatsUpdate every
                // Constants.CharacterStatsIntervalMs until Shutdown stops it.
                characterStatsTimer = new System.Timers.Timer(Constants.CharacterStatsIntervalMs); // 10 minutes
                characterStatsTimer.Elapsed += OnCharacterStatsUpdate;
                characterStatsTimer.AutoReset = true;
                characterStatsTimer.Start();
                // Send first snapshot after a short delay to let character data populate
                var initialStatsTimer = new System.Timers.Timer(Constants.LoginDelayMs) { AutoReset = false };
                // One-shot timer for the first snapshot; the handler disposes its own timer
                // through the sender, so no field keeps a reference to it.
                initialStatsTimer.Elapsed += (s, args) =>
                {
                    CharacterStats.CollectAndSend();
                    ((System.Timers.Timer)s).Dispose();
                };
                initialStatsTimer.Start();
                WriteToChat("[OK] Character stats streaming initialized (10-min interval)");
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Character stats initialization failed: {ex.Message}");
            }
        }
        #endregion
        #region Hot Reload Support
        /// <summary>
        /// Initializes plugin properly for hot reload scenarios where the character is already logged in.
        /// This ensures all event handlers are properly set up when LoginComplete event doesn't fire.
        /// </summary>
        private void InitializeForHotReload()
        {
            // Mirrors CharacterFilter_LoginComplete but tolerates objects that already exist: the
            // rare tracker and quest manager are reused when present, WebSocket is stopped before
            // it is started, interception is set up only when not already active, and the
            // repeating stats timer is created only when missing. Unlike the login path it
            // restores the window position, and it does not start vital sharing or the update
            // check.
            WriteToChat("Mosswart Massacre hot reload initialization started!");

            // Initialize PluginSettings
            PluginSettings.Initialize();

            // Initialize chest looter for hot reload
            try
            {
                // A new ChestLooter replaces any earlier one on every call, with its own
                // StatusChanged subscription.
                chestLooter = new ChestLooter(CoreManager.Current, PluginSettings.Instance.ChestLooterSettings);
                chestLooter.Initialize();
                chestLooter.StatusChanged += (sender, status) =>
                {
                    Views.VVSTabbedMainView.UpdateChestLooterStatus(status);
                };
            }
            catch (Exception ex)
            {
                WriteToChat($"[ChestLooter] Initialization failed: {ex.Message}");
            }

            // Initialize rare tracker
            if (_rareTracker == null)
            {
                _rareTracker = new RareTracker(this);
                _staticRareTracker = _rareTracker;
                _chatEventRouter.SetRareTracker(_rareTracker);
            }
            // The meta flag is reapplied from settings whether the tracker was just created or
            // reused.
            _rareTracker.RareMetaEnabled = PluginSettings.Instance.RareMetaEnabled;

            // Configure WebSocket settings from PluginSettings
            WebSocketEnabled = PluginSettings.Instance.WebSocketEnabled;
            CharTag = PluginSettings.Instance.CharTag;

            // Refresh UI settings
            ViewManager.SetRareMetaToggleState(RareMetaEnabled);

            // Refresh web settings in the UI from configuration
            ViewManager.RefreshSettingsFromConfig();

            // Restore window position
            ViewManager.RestoreWindowPosition();

            if (WebSocketEnabled)
            {
                WebSocket.Stop();  // Stop any existing connection
                WebSocket.Start(); // Start new connection with singleton pattern
            }

            // Initialize DECAL message interception (like UtilityBelt does)
            if (!DecalHarmonyClean.IsActive())
            {
                try
                {
                    if (DecalHarmonyClean.Initialize())
                    {
                        WriteToChat("[OK] Plugin message interception active");
                    }
                    else
                    {
                        WriteToChat("[FAIL] Could not initialize message interception");
                    }
                }
                catch (Exception ex)
                {
                    WriteToChat($"[ERROR] Harmony initialization failed: {ex.Message}");
                }
            }

            // Initialize death tracking
            _killTracker?.SetTotalDeaths(CoreManager.Current.CharacterFilter.GetCharProperty(43)); // NumDeaths property

            // Initialize inventory monitor (taper/tesselated)
            _inventoryMonitor?.Initialize();
            _liveInventoryTracker?.Initialize();
            _equipmentCantripStateTracker?.Initialize();

            // Initialize QuestManager for hot reload
            try
            {
                // Only recreate QuestManager if it doesn't exist
                if (questManager == null)
                {
                    questManager = new QuestManager();
                    WriteToChat("[OK] Quest manager reinitialized");
                }
                else
                {
                    WriteToChat("[INFO] Quest manager already active");
                }
                
                // Always refresh quest data on hot reload
                Views.FlagTrackerView.RefreshQuestData();
                WriteToChat("[INFO] Quest data refresh triggered for hot reload");
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Quest manager hot reload failed: {ex.Message}");
            }

            // Start quest streaming for hot reload
            try
            {
                // Any previous service is stopped before its replacement is created, so the old
                // instance does not keep streaming.
                _questStreamingService?.Stop(); // Stop existing service if running
                _questStreamingService = new QuestStreamingService(this);
                _questStreamingService.Start(); // Start immediately on hot reload
                
                WriteToChat("[OK] Quest streaming service reinitialized (30s interval)");
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Quest streaming service hot reload failed: {ex.Message}");
            }

            // Re-initialize character stats streaming for hot reload
            try
            {
                // The repeating stats timer survives in a static field, so it is created only when
                // missing; the one-shot snapshot below runs on every hot reload.
                if (characterStatsTimer == null)
                {
                    characterStatsTimer = new System.Timers.Timer(Constants.CharacterStatsIntervalMs); // 10 minutes
                    characterStatsTimer.Elapsed += OnCharacterStatsUpdate;
                    characterStatsTimer.AutoReset = true;
                    characterStatsTimer.Start();
                }
                // Send stats shortly after hot reload
                var hotReloadStatsTimer = new System.Timers.Timer(Constants.LoginDelayMs) { AutoReset = false };
                hotReloadStatsTimer.Elapsed += (s, args) =>
                {
                    CharacterStats.CollectAndSend();
                    ((System.Timers.Timer)s).Dispose();
                };
                hotReloadStatsTimer.Start();
                WriteToChat("[OK] Character stats streaming initialized");
            }
            catch (Exception ex)
            {
                WriteToChat($"[ERROR] Character stats hot reload failed: {ex.Message}");
            }

            WriteToChat("Hot reload initialization completed!");
        }
        #endregion
        #region EventHandlers
        /// <summary>
        /// Runs for each created object and forwards only monsters to WebSocket.SendSpawnAsync.
        /// North-south and east-west are sent with seven decimals, Z with two. Z comes from raw
        /// coordinates when available, else from the player's Z when its magnitude exceeds 0.1,
        /// else stays "0"; a player Z of 0.05 therefore leaves "0". Being async void, it has its
        /// send inside the try so failures after the await are reported to chat.
        /// </summary>
        async void OnSpawn(object sender, CreateObjectEventArgs e)
        {
            WorldObject wo = e.New;
            if (wo.ObjectClass != ObjectClass.Monster)
                return;

            try
            {
                CoordsObject co = wo.Coordinates();
                if (co == null) return;

                // InvariantCulture keeps a period as the decimal separator whatever the client's
                // locale, so 12.5 is always sent as "12.5000000".
                string ns = co.NorthSouth.ToString("F7", CultureInfo.InvariantCulture);
                string ew = co.EastWest.ToString("F7", CultureInfo.InvariantCulture);
                string z = "0";            // default lets WebSocket service treat “no Z”

                // First try RAW coordinates (has proper Z value)
                try
                {
                    // The inner try keeps a failed height lookup from reaching the outer catch, so
                    // a missing Z falls back to the player's Z or "0" and the spawn is still sent.
                    Vector3Object rawCoords = wo.RawCoordinates();
                    if (rawCoords != null)
                    {
                        z = rawCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Fallback: Use player Z coordinate (same terrain level as spawn)
                        Coordinates playerCoords = Coordinates.Me;
                        // Player heights within 0.1 of zero are treated as unusable and leave the
                        // default.
                        if (Math.Abs(playerCoords.Z) > 0.1) // Only use if player Z is reasonable
                        {
                            z = playerCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch
                {
                    // RawCoordinates or Vector3Object failed - try player Z fallback
                    try
                    {
                        Coordinates playerCoords = Coordinates.Me;
                        if (Math.Abs(playerCoords.Z) > 0.1)
                        {
                            z = playerCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                        z = "0";
                    }
                }

                await WebSocket.SendSpawnAsync(ns, ew, z, wo.Name);
            }
            catch (Exception ex)
            {
                WriteToChat($"[WS] Spawn send failed: {ex}");
            }
        }
        /// <summary>
        /// Uses the same coordinate and Z handling as OnSpawn, but only for portals and after a
        /// distance filter, and sends through WebSocket.SendPortalAsync.
        /// </summary>
        async void OnPortalDetected(object sender, CreateObjectEventArgs e)
        {
            WorldObject wo = e.New;

            if (wo.ObjectClass != ObjectClass.Portal)
                return;

            try
            {
                CoordsObject co = wo.Coordinates();
                if (co == null)
                {
                    return;
                }

                // Distance filter check
                var portalCoords = new Coordinates(co.EastWest, co.NorthSouth, 0);
                double distance = Coordinates.Me.DistanceToFlat(portalCoords);

                // Portals farther than 240 by DistanceToFlat are dropped, so one at 250 is ignored
                // and one at 200 is sent.
                if (distance > 240)
                    return; // Too far away - same as UBService

                string ns = co.NorthSouth.ToString("F7", CultureInfo.InvariantCulture);
                string ew = co.EastWest.ToString("F7", CultureInfo.InvariantCulture);
                string z = "0";  // default lets WebSocket service treat “no Z”

                // First try RAW coordinates (has proper Z value)
                try
                {
                    Vector3Object rawCoords = wo.RawCoordinates();
                    if (rawCoords != null)
                    {
                        z = rawCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Fallback: Use player Z coordinate (same terrain level as portal)
                        Coordinates playerCoords = Coordinates.Me;
                        if (Math.Abs(playerCoords.Z) > 0.1)
                        {
                            z = playerCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch
                {
                    // RawCoordinates or Vector3Object failed - try player Z fallback
                    try
                    {
                        Coordinates playerCoords = Coordinates.Me;
                        if (Math.Abs(playerCoords.Z) > 0.1)
                        {
                            z = playerCoords.Z.ToString("F2", CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                        z = "0";
                    }
                }

                await WebSocket.SendPortalAsync(ns, ew, z, wo.Name);
            }
            catch (Exception ex)
            {
                // A failure is reported twice: once with the message only and once with the full
                // exception text.
                WriteToChat($"[PORTAL ERROR] {ex.Message}");
                WriteToChat($"[WS] Portal send failed: {ex}");
            }
        }

        void OnDespawn(object sender, ReleaseObjectEventArgs e)
        {
            // Intentionally quiet
        }
        /// <summary>
        /// OnDeath updates the session count, then the total is resynced from character property 43
        /// so it follows the character's own stored value.
        /// </summary>
        void OnCharacterDeath(object sender, DeathEventArgs e)
        {
            _killTracker.OnDeath();
            _killTracker.SetTotalDeaths(CoreManager.Current.CharacterFilter.GetCharProperty(43)); // Sync with actual character property
        }
        /// <summary>
        /// Only the envelope's command text is kept. It is appended under the same lock that
        /// ProcessPendingCommands takes, so the two never touch the queue at once.
        /// </summary>
        private void HandleServerCommand(CommandEnvelope env)
        {
            // Run on main thread at safe point
            lock (pendingCommands)
            {
                pendingCommands.Enqueue(env.Command);
            }
        }

        /// <summary>
        /// Each raw server message is offered to the vital sharing tracker, which is null after
        /// Shutdown; errors are reported to chat rather than thrown back into WebSocket.
        /// </summary>
        private void HandleServerMessage(string rawJson)
        {
            try
            {
                _vitalSharingTracker?.HandleIncomingShareMessage(rawJson);
            }
            catch (Exception ex)
            {
                WriteToChat($"[VitalShare] HandleServerMessage error: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes at most one command per tick and holds the lock only for the dequeue, so dispatch
        /// runs unlocked; with three commands queued, three ticks pass before the last one runs.
        /// start_radar and stop_radar are matched exactly, case included, and handled locally;
        /// everything else goes through DispatchChatToBoxWithPluginIntercept.
        /// </summary>
        private void ProcessPendingCommands(object sender, EventArgs e)
        {
            string cmd = null;
            lock (pendingCommands)
            {
                if (pendingCommands.Count > 0)
                {
                    cmd = pendingCommands.Dequeue();
                }
            }
            if (cmd != null)
            {
                try
                {
                    // Handle radar commands before chat dispatch (client-side, no MyHost dependency)
                    if (cmd == "start_radar") { _nearbyObjectsTracker?.Start(); return; }
                    if (cmd == "stop_radar") { _nearbyObjectsTracker?.Stop(); return; }

                    // Dispatch chat command on main thread
                    DispatchChatToBoxWithPluginIntercept(cmd);
                }
                catch (Exception ex)
                {
                    WriteToChat($"[WS] Command execution error: {ex.Message}");
                }
            }
        }

        void OnChatCommand(object sender, ChatParserInterceptEventArgs e)
        {
            try
            {
                // Any text starting with /mm in any letter case, such as "/MM report", is claimed,
                // marked eaten and passed whole to the command router; all other text is left
                // untouched.
                if (e.Text.StartsWith("/mm", StringComparison.OrdinalIgnoreCase))
                {
                    e.Eat = true; // use the property from EatableEventArgs
                    HandleMmCommand(e.Text);
                }
            }
            catch (Exception ex)
            {
                WriteToChat("[Error] Failed to process /mm command: " + ex.Message);
            }
        }
        /// <summary>
        /// Reads current and maximum health, stamina and mana plus vitae and sends them as one flat
        /// anonymous object with an ISO 8601 UTC timestamp, doing nothing while WebSocketEnabled is
        /// false. Percentages are rounded to one decimal and are 0 when the maximum is 0, so 150 of
        /// 200 health gives 75.0 and a maximum of 0 gives 0 instead of NaN or infinity from the
        /// double division.
        /// </summary>
        static void SendVitalsUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!WebSocketEnabled)
                    return;
                int curHealth = CoreManager.Current.Actions.Vital[VitalType.CurrentHealth];
                int curStam = CoreManager.Current.Actions.Vital[VitalType.CurrentStamina];
                int curMana = CoreManager.Current.Actions.Vital[VitalType.CurrentMana];
                int maxHealth = CoreManager.Current.Actions.Vital[VitalType.MaximumHealth];
                int maxStam = CoreManager.Current.Actions.Vital[VitalType.MaximumStamina];
                int maxMana = CoreManager.Current.Actions.Vital[VitalType.MaximumMana];
                int vitae = CoreManager.Current.CharacterFilter.Vitae;

                // Send vitals as a flat payload
                var vitalsData = new
                {
                    type = "vitals",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character = CoreManager.Current.CharacterFilter.Name, // unified key
                    currentHealth = curHealth,
                    maxHealth = maxHealth,
                    healthPercent = maxHealth > 0 ? Math.Round((double)curHealth / maxHealth * 100, 1) : 0d,
                    currentStamina = curStam,
                    maxStamina = maxStam,
                    staminaPercent = maxStam > 0 ? Math.Round((double)curStam / maxStam * 100, 1) : 0d,
                    currentMana = curMana,
                    maxMana = maxMana,
                    manaPercent = maxMana > 0 ? Math.Round((double)curMana / maxMana * 100, 1) : 0d,
                    vitae = vitae
                };

                // The returned task is discarded; this handler does not wait for the send before
                // the timer's next tick.
                _ = WebSocket.SendVitalsAsync(vitalsData);
            }
            catch (Exception ex)
            {
                WriteToChat("Error sending vitals: " + ex.Message);
            }
        }

        /// <summary>
        /// Static timer handler; the catch keeps an exception from CollectAndSend on the timer
        /// thread and reports it to chat.
        /// </summary>
        private static void OnCharacterStatsUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                CharacterStats.CollectAndSend();
            }
            catch (Exception ex)
            {
                WriteToChat($"[CharStats] Timer error: {ex.Message}");
            }
        }
        #endregion

        #region Logging and Events
        /// <summary>
        /// Prefixes every message with the plugin name and writes through MyHost when set,
        /// otherwise through CoreManager. If that throws, it retries once through CoreManager with
        /// the exception message appended and swallows any failure of the retry, so callers never
        /// receive an exception from here.
        /// </summary>
        public static void WriteToChat(string message)
        {
            try
            {
                if (MyHost != null)
                {
                    // Use MyHost.Actions with valid color
                    MyHost.Actions.AddChatText($"[Mosswart Massacre] {message}", 0, 1);
                }
                else
                {
                    // Fallback to CoreManager with valid color
                    CoreManager.Current.Actions.AddChatText($"[Mosswart Massacre] {message}", 1);
                }
            }
            catch (Exception ex)
            {
                // Last resort fallback with valid color
                try
                {
                    CoreManager.Current.Actions.AddChatText($"[Mosswart Massacre] {message} (WriteToChat error: {ex.Message})", 1);
                }
                catch
                {
                    // If everything fails, just ignore
                }
            }
        }

        // IPluginLogger implementation
        void IPluginLogger.Log(string message)
        {
            // Messages logged by WebSocket through IPluginLogger land in chat with the same prefix
            // as the plugin's own.
            WriteToChat(message);
        }
        #endregion
        #region Command Methods
        /// <summary>
        /// Resets kill statistics through the tracker and the rare count to 0, then shows 0 in the
        /// view even when no rare tracker exists yet.
        /// </summary>
        public static void RestartStats()
        {
            _staticKillTracker?.RestartStats();
            if (_staticRareTracker != null) _staticRareTracker.RareCount = 0;
            ViewManager.UpdateRareCount(0);
        }
        /// <summary>
        /// Flips the tracker's flag, then syncs the UI toggle from RareMetaEnabled; before login
        /// there is no tracker, nothing flips and the toggle shows true.
        /// </summary>
        public static void ToggleRareMeta()
        {
            _staticRareTracker?.ToggleRareMeta();
            ViewManager.SetRareMetaToggleState(RareMetaEnabled);
        }

        /// <summary>
        /// Copies the command into a BSTR for the native call and frees it in finally, so the
        /// string is released even when the call throws. Returns true when bit 0 of the native
        /// result is set, so a result of 3 gives true and 2 gives false.
        /// </summary>
        public static bool Decal_DispatchOnChatCommand(string cmd)
        {
            var bstr = Marshal.StringToBSTR(cmd);
            try
            {
                return (DispatchOnChatCommand(ref bstr, 1) & 1) > 0;
            }
            finally
            {
                Marshal.FreeBSTR(bstr);
            }
        }

        /// <summary>
        /// Offers the command to Decal's dispatch first and passes it to InvokeChatParser only when
        /// that dispatch returns false, so each command takes exactly one of the two routes.
        /// </summary>
        public static void DispatchChatToBoxWithPluginIntercept(string cmd)
        {
            if (!Decal_DispatchOnChatCommand(cmd))
            {
                CoreManager.Current.Actions.InvokeChatParser(cmd);
            }
        }

        /// <summary>
        /// The full text, /mm prefix included, goes to the router unchanged; splitting and
        /// subcommand lookup happen there.
        /// </summary>
        void HandleMmCommand(string text)
        {
            _commandRouter.Dispatch(text);
        }

        // ──────────────────────────── /mm command registry ───
        void RegisterCommands()
        {
            // Each Register call binds a subcommand name to a handler that receives the split
            // arguments, with an optional help text as the last argument; handlers read their own
            // parameters from index 1 onward. vtanktest and several diagnostic commands below are
            // registered without help text.
            _commandRouter.Register("ws", (args) =>
            {
                // enable and disable are matched ignoring case. The static flag, the connection
                // and the stored setting change together, so SendVitalsUpdate stops or resumes at
                // once and the next login reads the same choice.
                if (args.Length > 1 && args[1].Equals("enable", StringComparison.OrdinalIgnoreCase))
                {
                    WebSocketEnabled = true;
                    WebSocket.Start();
                    PluginSettings.Instance.WebSocketEnabled = true;
                    WriteToChat("WS streaming ENABLED.");
                }
                else if (args.Length > 1 && args[1].Equals("disable", StringComparison.OrdinalIgnoreCase))
                {
                    WebSocketEnabled = false;
                    WebSocket.Stop();
                    PluginSettings.Instance.WebSocketEnabled = false;
                    WriteToChat("WS streaming DISABLED.");
                }
                else WriteToChat("Usage: /mm ws <enable|disable>");
            },
            "Enable/disable WebSocket streaming");

            _commandRouter.Register("vitalsharing", (args) =>
            {
                // Subcommands are lower-cased first, so ON and On both match on. Turning sharing
                // on is refused while WebSocketEnabled is false; turning it off is always allowed.
                if (args.Length < 2)
                {
                    WriteToChat("Usage: /mm vitalsharing <on|off|status|overlay>");
                    return;
                }
                string subCmd = args[1].ToLowerInvariant();
                if (subCmd == "on")
                {
                    if (!WebSocketEnabled)
                    {
                        WriteToChat("[VitalShare] WebSocket must be enabled first. Run /mm ws enable");
                        return;
                    }
                    SetVitalSharingEnabled(true);
                }
                else if (subCmd == "off")
                {
                    SetVitalSharingEnabled(false);
                }
                else if (subCmd == "status")
                {
                    bool enabled = PluginSettings.Instance.VitalSharingEnabled;
                    bool active = _vitalSharingTracker?.IsActive ?? false;
                    // Reports the stored setting and the tracker's live state separately, since
                    // the setting can be true while no tracker is active; a null tag prints as
                    // empty quotes.
                    string tag = PluginSettings.Instance.CharTag ?? "";
                    WriteToChat($"[VitalShare] enabled={enabled} active={active} tag='{tag}'");
                }
                else if (subCmd == "overlay")
                {
                    Views.VitalSharingOverlayView.ToggleWindow();
                }
                else
                {
                    WriteToChat("Usage: /mm vitalsharing <on|off|status|overlay>");
                }
            },
            "Enable/disable vital sharing with other MosswartOverlord clients");

            _commandRouter.Register("report", (args) =>
            {
                // Elapsed time uses the dd.hh:mm:ss custom format with escaped separators, so 1
                // day, 2 h, 3 min, 4 s prints as 01.02:03:04; the rare count shows 0 before login
                // creates the rare tracker.
                TimeSpan sinceStart = DateTime.Now - _killTracker.StatsStartTime;
                WriteToChat(
                    $"Total Kills: {_killTracker.TotalKills}, " +
                    $"Kills per Hour: {_killTracker.KillsPerHour:F2}, " +
                    $"Elapsed Time: {sinceStart:dd\\.hh\\:mm\\:ss}, " +
                    $"Rares Found: {_rareTracker?.RareCount ?? 0}, " +
                    $"Session Deaths: {_killTracker.SessionDeaths}, " +
                    $"Total Deaths: {_killTracker.TotalDeaths}"
                );
            },
            "Show kill/death/rare stats");

            _commandRouter.Register("getmetastate", (args) =>
            {
                WriteToChat(VtankControl.VtGetMetaState());
            },
            "Show current VTank meta state");

            _commandRouter.Register("loc", (args) =>
            {
                // Prints Decal's map coordinates next to the X, Y and Z from
                // Utils.GetPlayerPosition, each rounded to one decimal.
                Coordinates here = Coordinates.Me;
                Vector3 pos = Utils.GetPlayerPosition();
                WriteToChat($"Location: {here}  (X={pos.X:F1}, Y={pos.Y:F1}, Z={pos.Z:F1})");
            },
            "Show current location");

            _commandRouter.Register("reset", (args) =>
            {
                RestartStats();
            },
            "Reset kill/rare counters");

            _commandRouter.Register("meta", (args) =>
            {
                // The new state is read back from RareMetaEnabled after the toggle, so the message
                // shows what the tracker now holds.
                ToggleRareMeta();
                WriteToChat("Rare meta state is now " + (RareMetaEnabled ? "ON" : "OFF"));
                ViewManager.SetRareMetaToggleState(RareMetaEnabled);
            },
            "Toggle rare meta state");

            _commandRouter.Register("nextwp", (args) =>
            {
                // Only a return value of exactly 1.0 counts as success; any other value prints the
                // failure hint.
                if (VtankControl.VtAdvanceWaypoint() == 1.0)
                    WriteToChat("Advanced VTank to next waypoint.");
                else
                    WriteToChat("Failed to advance VTank waypoint. Is VTank running?");
            },
            "Advance VTank to next waypoint");

            _commandRouter.Register("setchest", (args) =>
            {
                if (args.Length < 2)
                {
                    WriteToChat("[ChestLooter] Usage: /mm setchest <chest name>");
                }
                else
                {
                    // Arguments from index 1 are rejoined with single spaces so a multiword chest
                    // name survives splitting. The name reaches the looter, the settings file and
                    // the UI only when chestLooter exists, and it is saved only when
                    // ChestLooterSettings is present.
                    string chestName = string.Join(" ", args.Skip(1));
                    if (chestLooter != null)
                    {
                        chestLooter.SetChestName(chestName);
                        // Persist
                        if (PluginSettings.Instance?.ChestLooterSettings != null)
                        {
                            PluginSettings.Instance.ChestLooterSettings.ChestName = chestName;
                            PluginSettings.Save();
                        }
                        // Update UI
                        Views.VVSTabbedMainView.RefreshChestLooterUI();
                    }
                }
            }, "Set chest name for looter");

            _commandRouter.Register("setkey", (args) =>
            {
                if (args.Length < 2)
                {
                    WriteToChat("[ChestLooter] Usage: /mm setkey <key name>");
                }
                else
                {
                    // Same flow as setchest, applied to the key name.
                    string keyName = string.Join(" ", args.Skip(1));
                    if (chestLooter != null)
                    {
                        chestLooter.SetKeyName(keyName);
                        // Persist
                        if (PluginSettings.Instance?.ChestLooterSettings != null)
                        {
                            PluginSettings.Instance.ChestLooterSettings.KeyName = keyName;
                            PluginSettings.Save();
                        }
                        // Update UI
                        Views.VVSTabbedMainView.RefreshChestLooterUI();
                    }
                }
            }, "Set key name for looter");

            _commandRouter.Register("lootchest", (args) =>
            {
                if (chestLooter != null)
                {
                    // StartByName returning false produces the hint to set chest and key names;
                    // success prints nothing here.
                    if (!chestLooter.StartByName())
                    {
                        WriteToChat("[ChestLooter] Failed to start. Check chest/key names are set.");
                    }
                }
                else
                {
                    WriteToChat("[ChestLooter] Chest looter not initialized");
                }
            }, "Start chest looting");

            _commandRouter.Register("stoploot", (args) =>
            {
                if (chestLooter != null)
                {
                    chestLooter.Stop();
                }
                else
                {
                    WriteToChat("[ChestLooter] Chest looter not initialized");
                }
            }, "Stop chest looting");

            _commandRouter.Register("vtanktest", (args) =>
            {
                try
                {
                    WriteToChat("Testing VTank interface...");
                    // Each line falls back to NULL or -1 when vTank.Instance is null, so the
                    // output shows which part of the interface is missing.
                    WriteToChat("VTank Instance: " + (vTank.Instance != null ? "Found" : "NULL"));
                    WriteToChat("VTank Type: " + (vTank.Instance?.GetType()?.Name ?? "NULL"));

                    // Try to access NavCurrent or other properties
                    WriteToChat($"NavCurrent: {vTank.Instance?.NavCurrent ?? -1}");
                    WriteToChat($"NavNumPoints: {vTank.Instance?.NavNumPoints ?? -1}");
                    WriteToChat($"NavType: {vTank.Instance?.NavType}");
                    WriteToChat($"MacroEnabled: {vTank.Instance?.MacroEnabled}");
                }
                catch (Exception ex)
                {
                    WriteToChat("VTank test error: " + ex.Message);
                }
            });

            _commandRouter.Register("decalstatus", (args) =>
            {
                try
                {
                    WriteToChat("=== Harmony Patch Status (UtilityBelt Pattern) ===");
                    WriteToChat($"Patches Active: {DecalHarmonyClean.IsActive()}");
                    WriteToChat($"Messages Intercepted: {DecalHarmonyClean.GetMessagesIntercepted()}");
                    WriteToChat($"WebSocket Streaming: {(AggressiveChatStreamingEnabled && WebSocketEnabled ? "ACTIVE" : "INACTIVE")}");

                    // Check Harmony version
                    WriteToChat("=== Harmony Version Status ===");
                    try
                    {
                        // Creating a Harmony instance with a throwaway id checks that the Harmony
                        // assembly loads; its version and file location are then read from the
                        // assembly that defines HarmonyInstance.
                        var harmonyInstance = Harmony.HarmonyInstance.Create("test.version.check");
                        WriteToChat($"[OK] Harmony Available (ID: {harmonyInstance.Id})");

                        // Check Harmony version
                        var assembly = typeof(Harmony.HarmonyInstance).Assembly;
                        WriteToChat($"[OK] Harmony Version: {assembly.GetName().Version}");
                        WriteToChat($"[OK] Harmony Location: {assembly.Location}");
                    }
                    catch (Exception harmonyEx)
                    {
                        WriteToChat($"[FAIL] Harmony Test Failed: {harmonyEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    WriteToChat("Status check error: " + ex.Message);
                }
            });

            _commandRouter.Register("decaldebug", (args) =>
            {
                // Only AggressiveChatStreamingEnabled changes; WebSocketEnabled is left as it is.
                if (args.Length > 1 && args[1].Equals("enable", StringComparison.OrdinalIgnoreCase))
                {
                    AggressiveChatStreamingEnabled = true;
                    WriteToChat("[OK] DECAL debug streaming ENABLED - will show captured messages + stream via WebSocket");
                }
                else if (args.Length > 1 && args[1].Equals("disable", StringComparison.OrdinalIgnoreCase))
                {
                    AggressiveChatStreamingEnabled = false;
                    WriteToChat("[FAIL] DECAL debug streaming DISABLED - WebSocket streaming also disabled");
                }
                else WriteToChat("Usage: /mm decaldebug <enable|disable>");
            });

            _commandRouter.Register("gui", (args) =>
            {
                try
                {
                    WriteToChat("Attempting to manually initialize GUI...");
                    // The view is destroyed before being created again, so the new one replaces
                    // the old rather than adding a second.
                    ViewManager.ViewDestroy();
                    ViewManager.ViewInit();
                    WriteToChat("GUI initialization attempt completed.");
                }
                catch (Exception ex)
                {
                    WriteToChat("GUI initialization error: " + ex.Message);
                }
            },
            "Reinitialize GUI");

            _commandRouter.Register("testprismatic", (args) =>
            {
                try
                {
                    WriteToChat("=== FULL INVENTORY DUMP ===");
                    var world = CoreManager.Current.WorldFilter;
                    // Lists items whose container is the character id, numbering from 01 and
                    // skipping unnamed items; itemCount starts at 1, so the total printed is
                    // itemCount minus 1. Names containing taper, prism or component are flagged as
                    // possible matches.
                    int playerId = CoreManager.Current.CharacterFilter.Id;

                    WriteToChat("Listing ALL items in your main inventory:");
                    int itemCount = 1;

                    foreach (var item in world.GetByContainer(playerId))
                    {
                        if (!string.IsNullOrEmpty(item.Name))
                        {
                            // StackCount defaults to 0 here, so an item without that value shows
                            // count 0.
                            int count = item.Values(LongValueKey.StackCount, 0);
                            WriteToChat($"{itemCount:D2}: '{item.Name}' (count: {count}, icon: 0x{item.Icon:X}, class: {item.ObjectClass})");
                            itemCount++;

                            // Look for anything that might be a taper
                            string itemNameLower = item.Name.ToLower();
                            if (itemNameLower.Contains("taper") || itemNameLower.Contains("prismatic") ||
                                itemNameLower.Contains("prism") || itemNameLower.Contains("component"))
                            {
                                WriteToChat($"    *** POSSIBLE MATCH: '{item.Name}' ***");
                            }
                        }
                    }

                    WriteToChat($"=== Total items listed: {itemCount - 1} ===");

                    // Test utility functions with your taper
                    WriteToChat("=== Testing Utility Functions on Prismatic Taper ===");

                    // Test finding the actual item first
                    var taperItem = Utils.FindItemByName("Prismatic Taper");
                    // The second half checks the Utils lookups against the exact name Prismatic
                    // Taper.
                    if (taperItem != null)
                    {
                        WriteToChat($"SUCCESS! Found: '{taperItem.Name}'");
                        WriteToChat($"Utils.GetItemStackSize: {Utils.GetItemStackSize("Prismatic Taper")}");
                        WriteToChat($"Utils.GetItemIcon: 0x{Utils.GetItemIcon("Prismatic Taper"):X}");
                        WriteToChat($"Utils.GetItemDisplayIcon: 0x{Utils.GetItemDisplayIcon("Prismatic Taper"):X}");
                        WriteToChat("=== TELEMETRY WILL NOW WORK! ===");
                    }
                    else
                    {
                        WriteToChat("ERROR: Still can't find Prismatic Taper with utility functions!");
                    }
                }
                catch (Exception ex)
                {
                    WriteToChat("Search error: " + ex.Message);
                }
            });

            _commandRouter.Register("deathstats", (args) =>
            {
                try
                {
                    // Compares the tracker's total with character property 43 and, when they
                    // differ, overwrites the tracker with the property value, so a tracker at 5
                    // and a property at 7 leave 7.
                    WriteToChat("=== Death Tracking Statistics ===");
                    WriteToChat($"Session Deaths: {_killTracker.SessionDeaths}");
                    WriteToChat($"Total Deaths: {_killTracker.TotalDeaths}");

                    // Show character's own death property for comparison
                    int charDeaths = CoreManager.Current.CharacterFilter.GetCharProperty(43); // NumDeaths
                    WriteToChat($"Character Property NumDeaths: {charDeaths}");

                    if (charDeaths != _killTracker.TotalDeaths)
                    {
                        WriteToChat($"[WARNING] Death count sync issue detected!");
                        WriteToChat($"Updating totalDeaths from {_killTracker.TotalDeaths} to {charDeaths}");
                        _killTracker.SetTotalDeaths(charDeaths);
                    }

                    WriteToChat("Death tracking is active and will increment on character death.");
                }
                catch (Exception ex)
                {
                    WriteToChat("Death stats error: " + ex.Message);
                }
            },
            "Show death tracking stats");

            _commandRouter.Register("testdeath", (args) =>
            {
                try
                {
                    WriteToChat("=== Manual Death Test ===");
                    WriteToChat($"Current sessionDeaths variable: {_killTracker.SessionDeaths}");
                    WriteToChat($"Current totalDeaths variable: {_killTracker.TotalDeaths}");

                    // Get character's native death count
                    int charDeaths = CoreManager.Current.CharacterFilter.GetCharProperty(43);
                    WriteToChat($"Character Property NumDeaths (43): {charDeaths}");

                    // Manually increment for testing
                    _killTracker.OnDeath();
                    // OnDeath runs here without a real death, so this command changes the tracked
                    // counts, not only what is displayed.
                    WriteToChat($"Manually incremented sessionDeaths to: {_killTracker.SessionDeaths}");
                    WriteToChat("Note: This doesn't simulate a real death, just tests the tracking variables.");

                    // Check if death event is properly subscribed
                    WriteToChat("Death event subscription check:");
                    // Reflection only confirms that CharacterFilter declares a Death event; it
                    // does not show whether this plugin's handler is attached.
                    var deathEventField = typeof(Decal.Adapter.Wrappers.CharacterFilter).GetEvent("Death");
                    WriteToChat($"Death event exists: {deathEventField != null}");
                }
                catch (Exception ex)
                {
                    WriteToChat("Test death error: " + ex.Message);
                }
            });

            _commandRouter.Register("testtaper", (args) =>
            {
                try
                {
                    WriteToChat("=== Cached Taper Tracking Test ===");
                    WriteToChat($"Cached Count: {_inventoryMonitor.CachedPrismaticCount}");
                    WriteToChat($"Last Count: {_inventoryMonitor.LastPrismaticCount}");

                    int utilsCount = Utils.GetItemStackSize("Prismatic Taper");
                    WriteToChat($"Utils Count: {utilsCount}");

                    // When the cached count differs from a fresh Utils count, Initialize rebuilds
                    // the monitor's cache.
                    if (_inventoryMonitor.CachedPrismaticCount == utilsCount)
                    {
                        WriteToChat("[OK] Cached count matches Utils count");
                    }
                    else
                    {
                        WriteToChat($"[WARNING] Count mismatch! Cached: {_inventoryMonitor.CachedPrismaticCount}, Utils: {utilsCount}");
                        WriteToChat("Refreshing cached count...");
                        _inventoryMonitor.Initialize();
                    }

                    // Show container breakdown
                    WriteToChat("=== Container Analysis ===");
                    int mainPackTapers = 0;
                    int sidePackTapers = 0;

                    int mainPackId = CoreManager.Current.CharacterFilter.Id;

                    // Only check inventory items, never chests or other containers
                    foreach (var item in CoreManager.Current.WorldFilter.GetInventory())
                    {
                        // Stacks whose container is the character id count as main pack and every
                        // other inventory container as side pack; a missing StackCount counts as 1
                        // here, so stacks of 10 in the main pack and 5 in a side pack print 10, 5
                        // and 15.
                        if (item.Name.Equals("Prismatic Taper", StringComparison.OrdinalIgnoreCase))
                        {
                            int stackSize = item.Values(LongValueKey.StackCount, 1);
                            if (item.Container == mainPackId)
                                mainPackTapers += stackSize;
                            else
                                sidePackTapers += stackSize;
                        }
                    }

                    WriteToChat($"Main Pack Tapers: {mainPackTapers}");
                    WriteToChat($"Side Pack Tapers: {sidePackTapers}");
                    WriteToChat($"Total: {mainPackTapers + sidePackTapers}");

                    WriteToChat("=== Event System Status ===");
                    WriteToChat($"Tracking {_inventoryMonitor.TrackedTaperCount} taper stacks for delta detection");
                    WriteToChat($"Known stack sizes: {_inventoryMonitor.KnownStackSizesCount} items");
                    WriteToChat("Pure delta tracking - NO expensive inventory scans during events!");
                    WriteToChat("Now tracks: consumption, drops, trades, container moves");
                    WriteToChat("Try moving tapers between containers and casting spells!");
                }
                catch (Exception ex)
                {
                    WriteToChat("Taper test error: " + ex.Message);
                }
            });

            _commandRouter.Register("finditem", (args) =>
            {
                if (args.Length > 1)
                {
                    // Joins the arguments from index 1 with spaces and trims quote characters from
                    // both ends only, so a quoted "Prismatic Taper" becomes Prismatic Taper while
                    // any inner quotes stay.
                    string itemName = string.Join(" ", args, 1, args.Length - 1).Trim('"'); // Join all args from index 1 onwards
                    WriteToChat($"=== Searching for: '{itemName}' ===");

                    var item = Utils.FindItemByName(itemName);
                    if (item != null)
                    {
                        WriteToChat($"FOUND: '{item.Name}'");
                        WriteToChat($"Count: {item.Values(LongValueKey.StackCount, 0)}");
                        WriteToChat($"Icon: 0x{item.Icon:X}");
                        // Display Icon is the raw icon plus a fixed offset, printed in hex.
                        WriteToChat($"Display Icon: 0x{(item.Icon + 0x6000000):X}");
                        WriteToChat($"Object Class: {item.ObjectClass}");
                    }
                    else
                    {
                        WriteToChat($"NOT FOUND: '{itemName}'");
                        WriteToChat("Make sure the name is exactly as it appears in-game.");
                    }
                }
                else
                {
                    WriteToChat("Usage: /mm finditem \"Item Name\"");
                    WriteToChat("Example: /mm finditem \"Prismatic Taper\"");
                }
            },
            "Find item in inventory");

            _commandRouter.Register("checkforupdate", (args) =>
            {
                // The check runs on a pool task so the command returns at once; the UI refresh
                // follows after the check completes, and its errors are reported separately from
                // the check.
                _ = Task.Run(async () =>
                {
                    await UpdateManager.CheckForUpdateAsync();
                    // Trigger UI refresh after check completes
                    try
                    {
                        PluginCore.ViewManager.RefreshUpdateStatus();
                    }
                    catch (Exception ex)
                    {
                        WriteToChat("Error refreshing UI: " + ex.Message);
                    }
                });
            },
            "Check for plugin updates");

            _commandRouter.Register("update", (args) =>
            {
                // The task is discarded, so this command itself reports neither success nor
                // failure.
                _ = Task.Run(async () => await UpdateManager.DownloadAndInstallUpdateAsync());
            },
            "Download and install latest update");

            _commandRouter.Register("debugupdate", (args) =>
            {
                Views.VVSTabbedMainView.DebugUpdateControls();
            });

            // Inventory logging commands
            _commandRouter.Register("sendinventory", (args) =>
            {
                if (_inventoryLogger != null)
                {
                    _inventoryLogger.ForceInventoryUpload();
                }
                else
                {
                    WriteToChat("[INV] Inventory system not initialized");
                }
            },
            "Force full inventory upload");

            // Quest streaming commands
            _commandRouter.Register("refreshquests", (args) =>
            {
                try
                {
                    WriteToChat("[QUEST] Refreshing quest data...");
                    Views.FlagTrackerView.RefreshQuestData();
                }
                catch (Exception ex)
                {
                    WriteToChat($"[QUEST] Refresh failed: {ex.Message}");
                }
            },
            "Refresh quest data");

            _commandRouter.Register("queststatus", (args) =>
            {
                try
                {
                    WriteToChat("=== Quest Streaming Status ===");
                    WriteToChat($"Timer Active: {_questStreamingService?.IsRunning ?? false}");
                    WriteToChat($"WebSocket Enabled: {WebSocketEnabled}");
                    WriteToChat($"Quest Manager: {(questManager != null ? "Active" : "Not Active")}");
                    WriteToChat($"Quest Count: {questManager?.QuestList?.Count ?? 0}");
                    
                    if (questManager?.QuestList != null)
                    {
                        // Keeps quests whose id is high priority and only the first entry per id,
                        // so an id appearing three times in QuestList is listed once.
                        var priorityQuests = questManager.QuestList
                            .Where(q => QuestStreamingService.IsHighPriorityQuest(q.Id))
                            .GroupBy(q => q.Id)
                            .Select(g => g.First())
                            .ToList();
                        
                        WriteToChat($"Priority Quests Found: {priorityQuests.Count}");
                        foreach (var quest in priorityQuests)
                        {
                            string friendlyName = questManager.GetFriendlyQuestName(quest.Id);
                            WriteToChat($"  - {friendlyName} ({quest.Id})");
                        }
                    }
                    
                    // Reads false when settings are not initialized yet.
                    WriteToChat($"Verbose Logging: {PluginSettings.Instance?.VerboseLogging ?? false}");
                    WriteToChat("Use '/mm verbose' to toggle debug logging");
                }
                catch (Exception ex)
                {
                    WriteToChat($"[QUEST] Status check failed: {ex.Message}");
                }
            },
            "Show quest streaming status");

            _commandRouter.Register("verbose", (args) =>
            {
                if (PluginSettings.Instance != null)
                {
                    // Flips the setting in place; the status line reads the new value back.
                    PluginSettings.Instance.VerboseLogging = !PluginSettings.Instance.VerboseLogging;
                    WriteToChat($"Verbose logging: {(PluginSettings.Instance.VerboseLogging ? "ENABLED" : "DISABLED")}");
                }
                else
                {
                    WriteToChat("Settings not initialized");
                }
            },
            "Toggle verbose debug logging");

            _commandRouter.Register("metasrefresh", (args) =>
            {
                // The metas commands run their network work on a pool task and report counts or
                // the failure message in chat, so the command returns before that work finishes.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        int remote = await MetaSyncManager.RefreshCatalogAsync();
                        WriteToChat($"[Metas] Loaded {remote} remote .met/.nav files");
                    }
                    catch (Exception ex)
                    {
                        WriteToChat($"[Metas] Refresh failed: {ex.Message}");
                    }
                });
            },
            "Refresh remote metas list");

            _commandRouter.Register("metascheck", (args) =>
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The result tuple is deconstructed into four counts printed on one line.
                        var (upToDate, updates, missing, errors) = await MetaSyncManager.CheckStatusesAsync();
                        WriteToChat($"[Metas] Up-to-date: {upToDate}, Updates: {updates}, Missing: {missing}, Errors: {errors}");
                    }
                    catch (Exception ex)
                    {
                        WriteToChat($"[Metas] Check failed: {ex.Message}");
                    }
                });
            },
            "Check local metas against remote");

            _commandRouter.Register("metaspull", (args) =>
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var (downloaded, skipped, failed, backups) = await MetaSyncManager.DownloadOutdatedAsync();
                        WriteToChat($"[Metas] Downloaded: {downloaded}, Skipped: {skipped}, Failed: {failed}, Backups: {backups}");
                    }
                    catch (Exception ex)
                    {
                        WriteToChat($"[Metas] Pull failed: {ex.Message}");
                    }
                });
            },
            "Download outdated metas/nav files");

            _commandRouter.Register("metaspullfile", (args) =>
            {
                if (args.Length < 2)
                {
                    WriteToChat("Usage: /mm metaspullfile <relative/path/file.met>");
                    return;
                }

                // The path is rejoined with single spaces so paths containing spaces survive, and
                // it is captured by the task before it runs; usage is printed instead when no path
                // is given.
                string relativePath = string.Join(" ", args.Skip(1));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var result = await MetaSyncManager.DownloadFileAsync(relativePath);
                        WriteToChat($"[Metas] {relativePath}: {result.Message}");
                    }
                    catch (Exception ex)
                    {
                        WriteToChat($"[Metas] Pull file failed: {ex.Message}");
                    }
                });
            },
            "Download one metas/nav file by relative path");
        }
        #endregion
    }
}
