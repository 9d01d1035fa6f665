/*
 * Builds the plugin's tabbed Virindi View Service window from an embedded XML layout and keeps its
 * controls in step with the plugin's state. Static entry points such as ViewInit, ViewDestroy,
 * UpdateKillStats and UpdateChestLooterStatus let other code reach the one live view through a
 * shared static field. A new view looks up each tab's controls by name, wires their events and
 * then fills them from PluginSettings, PluginCore and the navigation and meta-sync helpers. Metas
 * network work runs on background tasks, and their results are posted back through a
 * synchronization context created with the view. Dispose detaches the handlers before the base
 * view is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MosswartMassacre
{
    namespace Views
    {
        class VVSTabbedMainView : VVSBaseView
        {
            /// <summary>
            /// The single live view that every static method works on. The constructor sets it and
            /// ViewDestroy clears it, so the static update methods do nothing while it is null.
            /// </summary>
            private static VVSTabbedMainView instance;

            // VVS View Controls - Main Tab
            private VirindiViewService.Controls.HudStaticText lblTotalKills;
            private VirindiViewService.Controls.HudStaticText lblKillsPer5Min;
            private VirindiViewService.Controls.HudStaticText lblKillsPerHour;
            private VirindiViewService.Controls.HudStaticText lblElapsedTime;
            private VirindiViewService.Controls.HudStaticText lblRareCount;
            private VirindiViewService.Controls.HudStaticText lblAutoLootRare;
            private VirindiViewService.Controls.HudStaticText lblStatus;
            private VirindiViewService.Controls.HudStaticText lblWebSocketStatus;
            private VirindiViewService.Controls.HudButton btnCheckUpdate;
            private VirindiViewService.Controls.HudButton btnInstallUpdate;
            private VirindiViewService.Controls.HudStaticText lblUpdateStatus;

            // VVS View Controls - Settings Tab
            private VirindiViewService.Controls.HudCheckBox chkRareMetaEnabled;
            private VirindiViewService.Controls.HudCheckBox chkWebSocketEnabled;
            private VirindiViewService.Controls.HudCheckBox chkAutoUpdateEnabled;
            private VirindiViewService.Controls.HudCheckBox chkVitalSharingEnabled;
            private VirindiViewService.Controls.HudButton btnVitalSharingOverlay;
            private VirindiViewService.Controls.HudTextBox txtCharTag;
            private VirindiViewService.Controls.HudTextBox txtVTankPath;

            // VVS View Controls - Statistics Tab
            private VirindiViewService.Controls.HudStaticText lblDetailedKillsValue;
            private VirindiViewService.Controls.HudStaticText lblBestHourValue;
            private VirindiViewService.Controls.HudStaticText lblAverageKillsValue;
            private VirindiViewService.Controls.HudStaticText lblRareStatsValue;
            private VirindiViewService.Controls.HudStaticText lblRareRateValue;
            private VirindiViewService.Controls.HudStaticText lblSessionTimeValue;
            private VirindiViewService.Controls.HudStaticText lblLastKillValue;
            private VirindiViewService.Controls.HudButton btnResetStats;

            // VVS View Controls - Navigation Tab
            private VirindiViewService.Controls.HudCheckBox chkNavVisualizationEnabled;
            /// <summary>
            /// Index 0 holds the "None" entry added by PopulateNavFileDropdown, and the remaining
            /// entries are nav file names.
            /// </summary>
            private VirindiViewService.Controls.HudCombo cmbNavFiles;
            private VirindiViewService.Controls.HudButton btnRefreshNavFiles;
            private VirindiViewService.Controls.HudStaticText lblNavStatus;
            private VirindiViewService.Controls.HudButton btnLoadRoute;
            private VirindiViewService.Controls.HudButton btnClearRoute;
            
            // VVS View Controls - Flag Tracker Tab
            private VirindiViewService.Controls.HudButton btnOpenFlagTracker;

            // VVS View Controls - Chest Looter Tab
            private VirindiViewService.Controls.HudTextBox txtChestName;
            private VirindiViewService.Controls.HudTextBox txtKeyName;
            private VirindiViewService.Controls.HudButton btnSetChest;
            private VirindiViewService.Controls.HudButton btnSetKey;
            private VirindiViewService.Controls.HudButton btnStartLooter;
            private VirindiViewService.Controls.HudButton btnStopLooter;
            private VirindiViewService.Controls.HudCheckBox chkEnableChests;
            private VirindiViewService.Controls.HudStaticText lblLooterStatus;

            // VVS View Controls - Metas Tab
            private VirindiViewService.Controls.HudStaticText lblMetasPath;
            private VirindiViewService.Controls.HudButton btnRefreshMetasList;
            private VirindiViewService.Controls.HudButton btnCheckMetasUpdates;
            private VirindiViewService.Controls.HudButton btnDownloadOutdatedMetas;
            private VirindiViewService.Controls.HudTextBox txtMetasSearch;
            private VirindiViewService.Controls.HudButton btnClearMetasSearch;
            private VirindiViewService.Controls.HudList lstMetasFiles;
            /// <summary>
            /// Entries show as "[extension] relative path" with the relative path as the value, and
            /// GetSelectedMetaRelativePath parses the path back out of that text.
            /// </summary>
            private VirindiViewService.Controls.HudCombo cmbMetaSelection;
            private VirindiViewService.Controls.HudButton btnDownloadSelectedMeta;
            private VirindiViewService.Controls.HudStaticText lblMetasLastCheck;
            private VirindiViewService.Controls.HudStaticText lblMetasStatus;

            /// <summary>
            /// Highest kills-per-hour value passed to UpdateKillStats since creation or the last
            /// reset; it only ever rises until OnResetStatsClick sets it back to 0.
            /// </summary>
            private double bestHourlyKills = 0;
            private DateTime sessionStartTime;
            /// <summary>
            /// Trimmed filter text shared by the metas list and the selection combo, so both show
            /// the same subset of cached files.
            /// </summary>
            private string _metasSearchText = string.Empty;
            // Made on the game thread with the view; the metas tasks hand their window updates to it.
            private readonly System.Threading.SynchronizationContext _gameThread = new System.Windows.Forms.WindowsFormsSynchronizationContext();

            /// <summary>
            /// Registers itself as the static instance as soon as it is built; ViewInit passes a
            /// null core here.
            /// </summary>
            public VVSTabbedMainView(PluginCore core) : base(core)
            {
                instance = this;
                sessionStartTime = DateTime.Now;
            }

            /// <summary>
            /// Post queues the update and returns without waiting, so a background task that calls
            /// this goes on while the window change runs later on the context's thread.
            /// </summary>
            private void OnGameThread(Action update) => _gameThread.Post(_ => update(), null);

            /// <summary>
            /// Entry point for creating the window: it checks that VVS can be used, reuses or
            /// creates the single instance, then loads the layout and wires the controls.
            /// </summary>
            public static void ViewInit()
            {
                try
                {
                    // Check if VVS is available first
                    try
                    {
                        // Constructing a VVS parser serves only as a probe; if the VVS types
                        // cannot be loaded, the inner catch reports it and returns before any view
                        // work begins.
                        var parser = new VirindiViewService.XMLParsers.Decal3XMLParser();
                        // VVS is available
                    }
                    catch (Exception vvsEx)
                    {
                        PluginCore.WriteToChat("[ERROR] VVS not available: " + vvsEx.Message);
                        return;
                    }
        
                    // Only builds a view when none exists, so a second ViewInit reloads the layout
                    // on the existing instance instead of creating another.
                    if (instance == null)
                    {
                        instance = new VVSTabbedMainView(null);
                    }
                    instance.InitializeView();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing VVS tabbed view: " + ex.Message);
                    PluginCore.WriteToChat("Stack trace: " + ex.StackTrace);
                }
            }

            /// <summary>
            /// Disposes the view and clears the static reference so that later static updates are
            /// skipped and the next ViewInit builds a fresh instance.
            /// </summary>
            public static void ViewDestroy()
            {
                try
                {
                    if (instance != null)
                    {
                        instance.Dispose();
                        instance = null;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error destroying VVS tabbed view: " + ex.Message);
                }
            }

            /// <summary>
            /// Loads the layout, then looks up and wires every tab's controls, then calls the base
            /// Initialize and finally shows the window. Controls must be looked up after the layout
            /// exists, because GetControl finds them by the names in the XML.
            /// </summary>
            private void InitializeView()
            {
                try
                {
                    // Load the XML layout
                    CreateFromXMLResource("MosswartMassacre.ViewXML.mainViewTabbed.xml", true, true);

                    // Only proceed with control initialization if view was created successfully
                    if (view == null)
                    {
                        // Without a view none of the named controls can be looked up, so the tab
                        // setup is skipped entirely.
                        PluginCore.WriteToChat("[ERROR] View creation failed - view is null!");
                        return;
                    }

                    // Initialize controls for each tab
                    InitializeMainTabControls();
                    // Each tab setup has its own try/catch, so one tab whose controls fail to load
                    // does not stop the later tabs from being wired.
                    InitializeSettingsTabControls();
                    InitializeStatisticsTabControls();
                    InitializeNavigationTabControls();
                    InitializeFlagTrackerTabControls();
                    InitializeChestLooterTabControls();
                    InitializeMetasTabControls();

                    // Initialize the view
                    Initialize();

                    // Set initial visibility and positioning
                    if (view != null)
                    {
                        // Makes the window visible and adds it to the bar only after all tabs and
                        // the base initialization have finished.
                        view.Visible = true;
                        view.ShowInBar = true; // Show in taskbar
                        PluginCore.WriteToChat("GUI initialized successfully!");
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in VVS InitializeView: " + ex.Message);
                    PluginCore.WriteToChat("Stack trace: " + ex.StackTrace);
                }
            }

            /// <summary>
            /// Fetches the main tab's labels and update buttons and fills them once from current
            /// state; later changes arrive through UpdateKillStats and the other static update
            /// methods.
            /// </summary>
            private void InitializeMainTabControls()
            {
                try
                {
                    // Main tab controls
                    lblTotalKills = GetControl<VirindiViewService.Controls.HudStaticText>("lblTotalKills");
                    lblKillsPer5Min = GetControl<VirindiViewService.Controls.HudStaticText>("lblKillsPer5Min");
                    lblKillsPerHour = GetControl<VirindiViewService.Controls.HudStaticText>("lblKillsPerHour");
                    lblElapsedTime = GetControl<VirindiViewService.Controls.HudStaticText>("lblElapsedTime");
                    lblRareCount = GetControl<VirindiViewService.Controls.HudStaticText>("lblRareCount");
                    lblAutoLootRare = GetControl<VirindiViewService.Controls.HudStaticText>("lblAutoLootRare");
                    lblStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblStatus");
                    lblWebSocketStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblWebSocketStatus");
                    
                    // Update controls
                    btnCheckUpdate = GetControl<VirindiViewService.Controls.HudButton>("btnCheckUpdate");
                    btnInstallUpdate = GetControl<VirindiViewService.Controls.HudButton>("btnInstallUpdate");
                    lblUpdateStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblUpdateStatus");

                    // Wire up update button events
                    if (btnCheckUpdate != null)
                    {
                        // Each handler is attached only if the control was found, so a layout
                        // without a given button leaves that feature unwired rather than throwing.
                        btnCheckUpdate.Hit += OnCheckUpdateClicked;
                    }

                    if (btnInstallUpdate != null)
                    {
                        btnInstallUpdate.Hit += OnInstallUpdateClicked;
                    }

                    // Initial status update
                    UpdateStatus();
                    // The initial fill reads the meta state, the saved rare-meta and WebSocket
                    // flags and the update manager's last result, so the labels are correct before
                    // the first kill update.
                    UpdateAutoLootRareIndicator();
                    UpdateWebSocketStatus();
                    RefreshUpdateStatus();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing main tab controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Fetches the settings controls, attaches their change handlers and then copies the
            /// saved values into them with LoadCurrentSettings; the handlers are attached before
            /// that copy runs.
            /// </summary>
            private void InitializeSettingsTabControls()
            {
                try
                {
                    // Settings tab controls
                    chkRareMetaEnabled = GetControl<VirindiViewService.Controls.HudCheckBox>("chkRareMetaEnabled");
                    chkWebSocketEnabled = GetControl<VirindiViewService.Controls.HudCheckBox>("chkWebSocketEnabled");
                    chkAutoUpdateEnabled = GetControl<VirindiViewService.Controls.HudCheckBox>("chkAutoUpdateEnabled");
                    chkVitalSharingEnabled = GetControl<VirindiViewService.Controls.HudCheckBox>("chkVitalSharingEnabled");
                    btnVitalSharingOverlay = GetControl<VirindiViewService.Controls.HudButton>("btnVitalSharingOverlay");
                    txtCharTag = GetControl<VirindiViewService.Controls.HudTextBox>("txtCharTag");
                    txtVTankPath = GetControl<VirindiViewService.Controls.HudTextBox>("txtVTankPath");

                    // Wire up events
                    if (chkRareMetaEnabled != null)
                    {
                        chkRareMetaEnabled.Change += OnRareMetaSettingChanged;
                    }

                    if (chkWebSocketEnabled != null)
                    {
                        chkWebSocketEnabled.Change += OnWebSocketSettingChanged;
                    }

                    if (chkAutoUpdateEnabled != null)
                    {
                        chkAutoUpdateEnabled.Change += OnAutoUpdateSettingChanged;
                    }

                    if (chkVitalSharingEnabled != null)
                    {
                        chkVitalSharingEnabled.Change += OnVitalSharingSettingChanged;
                    }

                    if (btnVitalSharingOverlay != null)
                    {
                        btnVitalSharingOverlay.Hit += OnVitalSharingOverlayClicked;
                    }

                    if (txtCharTag != null)
                    {
                        txtCharTag.Change += OnCharTagChanged;
                    }

                    if (txtVTankPath != null)
                    {
                        txtVTankPath.Change += OnVTankPathChanged;
                    }

                    // Load current settings
                    LoadCurrentSettings();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing settings tab controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Only looks up the statistics labels and wires the reset button; the values are
            /// filled later by UpdateKillStats, UpdateElapsedTime and UpdateRareCount.
            /// </summary>
            private void InitializeStatisticsTabControls()
            {
                try
                {
                    // Statistics tab controls - Kills
                    lblDetailedKillsValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblDetailedKillsValue");
                    lblBestHourValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblBestHourValue");
                    lblAverageKillsValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblAverageKillsValue");
                    
                    // Statistics tab controls - Rares
                    lblRareStatsValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblRareStatsValue");
                    lblRareRateValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblRareRateValue");
                    
                    // Statistics tab controls - Session Info
                    lblSessionTimeValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblSessionTimeValue");
                    lblLastKillValue = GetControl<VirindiViewService.Controls.HudStaticText>("lblLastKillValue");
                    btnResetStats = GetControl<VirindiViewService.Controls.HudButton>("btnResetStats");

                    // Wire up events
                    if (btnResetStats != null)
                    {
                        btnResetStats.Hit += OnResetStatsClick;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing statistics controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Wires the navigation controls and then fills the route dropdown and status through
            /// InitializeNavigationSystem.
            /// </summary>
            private void InitializeNavigationTabControls()
            {
                try
                {
                    chkNavVisualizationEnabled = GetControl<VirindiViewService.Controls.HudCheckBox>("chkNavVisualizationEnabled");
                    cmbNavFiles = GetControl<VirindiViewService.Controls.HudCombo>("cmbNavFiles");
                    btnRefreshNavFiles = GetControl<VirindiViewService.Controls.HudButton>("btnRefreshNavFiles");
                    lblNavStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblNavStatus");
                    btnLoadRoute = GetControl<VirindiViewService.Controls.HudButton>("btnLoadRoute");
                    btnClearRoute = GetControl<VirindiViewService.Controls.HudButton>("btnClearRoute");

                    // Wire up events
                    if (chkNavVisualizationEnabled != null)
                    {
                        chkNavVisualizationEnabled.Change += OnNavVisualizationEnabledChanged;
                    }

                    if (btnRefreshNavFiles != null)
                    {
                        btnRefreshNavFiles.Hit += OnRefreshNavFilesClick;
                    }

                    if (btnLoadRoute != null)
                    {
                        btnLoadRoute.Hit += OnLoadRouteClick;
                    }

                    if (btnClearRoute != null)
                    {
                        btnClearRoute.Hit += OnClearRouteClick;
                    }

                    // Initialize navigation system
                    InitializeNavigationSystem();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing navigation controls: " + ex.Message);
                }
            }

            /// <summary>
            /// The flag tracker tab holds a single button that opens a separate window.
            /// </summary>
            private void InitializeFlagTrackerTabControls()
            {
                try
                {
                    btnOpenFlagTracker = GetControl<VirindiViewService.Controls.HudButton>("btnOpenFlagTracker");
                    
                    // Wire up events
                    if (btnOpenFlagTracker != null)
                    {
                        btnOpenFlagTracker.Hit += OnOpenFlagTrackerClick;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing flag tracker controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Wires the chest looter controls and then copies the saved chest name, key name and
            /// enable flag into them.
            /// </summary>
            private void InitializeChestLooterTabControls()
            {
                try
                {
                    // Get controls from XML
                    txtChestName = GetControl<VirindiViewService.Controls.HudTextBox>("txtChestName");
                    txtKeyName = GetControl<VirindiViewService.Controls.HudTextBox>("txtKeyName");
                    btnSetChest = GetControl<VirindiViewService.Controls.HudButton>("btnSetChest");
                    btnSetKey = GetControl<VirindiViewService.Controls.HudButton>("btnSetKey");
                    btnStartLooter = GetControl<VirindiViewService.Controls.HudButton>("btnStartLooter");
                    btnStopLooter = GetControl<VirindiViewService.Controls.HudButton>("btnStopLooter");
                    chkEnableChests = GetControl<VirindiViewService.Controls.HudCheckBox>("chkEnableChests");
                    lblLooterStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblLooterStatus");

                    // Wire up events
                    if (btnSetChest != null)
                    {
                        btnSetChest.Hit += OnSetChestClick;
                    }

                    if (btnSetKey != null)
                    {
                        btnSetKey.Hit += OnSetKeyClick;
                    }

                    if (btnStartLooter != null)
                    {
                        btnStartLooter.Hit += OnStartLooterClick;
                    }

                    if (btnStopLooter != null)
                    {
                        btnStopLooter.Hit += OnStopLooterClick;
                    }

                    if (chkEnableChests != null)
                    {
                        chkEnableChests.Change += OnEnableChestsChanged;
                    }

                    // Load current settings
                    LoadChestLooterSettings();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing chest looter controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Wires the metas tab; the file list stays empty until a refresh or update check fills
            /// the meta-sync cache.
            /// </summary>
            private void InitializeMetasTabControls()
            {
                try
                {
                    lblMetasPath = GetControl<VirindiViewService.Controls.HudStaticText>("lblMetasPath");
                    btnRefreshMetasList = GetControl<VirindiViewService.Controls.HudButton>("btnRefreshMetasList");
                    btnCheckMetasUpdates = GetControl<VirindiViewService.Controls.HudButton>("btnCheckMetasUpdates");
                    btnDownloadOutdatedMetas = GetControl<VirindiViewService.Controls.HudButton>("btnDownloadOutdatedMetas");
                    txtMetasSearch = GetControl<VirindiViewService.Controls.HudTextBox>("txtMetasSearch");
                    btnClearMetasSearch = GetControl<VirindiViewService.Controls.HudButton>("btnClearMetasSearch");
                    lstMetasFiles = GetControl<VirindiViewService.Controls.HudList>("lstMetasFiles");
                    cmbMetaSelection = GetControl<VirindiViewService.Controls.HudCombo>("cmbMetaSelection");
                    btnDownloadSelectedMeta = GetControl<VirindiViewService.Controls.HudButton>("btnDownloadSelectedMeta");
                    lblMetasLastCheck = GetControl<VirindiViewService.Controls.HudStaticText>("lblMetasLastCheck");
                    lblMetasStatus = GetControl<VirindiViewService.Controls.HudStaticText>("lblMetasStatus");

                    if (btnRefreshMetasList != null)
                    {
                        btnRefreshMetasList.Hit += OnRefreshMetasListClick;
                    }

                    if (btnCheckMetasUpdates != null)
                    {
                        btnCheckMetasUpdates.Hit += OnCheckMetasUpdatesClick;
                    }

                    if (btnDownloadOutdatedMetas != null)
                    {
                        btnDownloadOutdatedMetas.Hit += OnDownloadOutdatedMetasClick;
                    }

                    if (txtMetasSearch != null)
                    {
                        txtMetasSearch.Change += OnMetasSearchChanged;
                    }

                    if (btnClearMetasSearch != null)
                    {
                        btnClearMetasSearch.Hit += OnClearMetasSearchClick;
                    }

                    if (btnDownloadSelectedMeta != null)
                    {
                        btnDownloadSelectedMeta.Hit += OnDownloadSelectedMetaClick;
                    }

                    // Shows the resolved VTank path and an idle status right away, without any
                    // network request.
                    UpdateMetasPathLabel();
                    UpdateMetasStatus("Status: idle");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing metas controls: " + ex.Message);
                }
            }

            /// <summary>
            /// Writes the flag both to the saved settings and to PluginCore's own field, then
            /// recolors the main tab indicator to match.
            /// </summary>
            private void OnRareMetaSettingChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginSettings.Instance.RareMetaEnabled = chkRareMetaEnabled.Checked;
                    PluginCore.RareMetaEnabled = chkRareMetaEnabled.Checked;
                    UpdateAutoLootRareIndicator();
                    PluginCore.WriteToChat($"Rare meta automation {(chkRareMetaEnabled.Checked ? "ENABLED" : "DISABLED")}.");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in rare meta setting change: " + ex.Message);
                }
            }

            /// <summary>
            /// Saves the flag, mirrors it in PluginCore, and starts or stops the WebSocket to match
            /// before updating the status label.
            /// </summary>
            private void OnWebSocketSettingChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginSettings.Instance.WebSocketEnabled = chkWebSocketEnabled.Checked;
                    PluginCore.WebSocketEnabled = chkWebSocketEnabled.Checked;
    
                    // Start or stop the WebSocket based on the checkbox
                    if (chkWebSocketEnabled.Checked)
                    {
                        // Start runs on every check and Stop on every uncheck; the label below
                        // follows the saved flag.
                        WebSocket.Start();
                        PluginCore.WriteToChat("WebSocket streaming ENABLED.");
                    }
                    else
                    {
                        WebSocket.Stop();
                        PluginCore.WriteToChat("WebSocket streaming DISABLED.");
                    }
    
                    UpdateWebSocketStatus();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in WebSocket setting change: " + ex.Message);
                }
            }

            /// <summary>
            /// Saves the tag on every text change, so each keystroke updates PluginSettings.
            /// </summary>
            private void OnCharTagChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginSettings.Instance.CharTag = txtCharTag.Text;
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in char tag change: " + ex.Message);
                }
            }

            /// <summary>
            /// Only the saved setting changes here; nothing is started or stopped.
            /// </summary>
            private void OnAutoUpdateSettingChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginSettings.Instance.AutoUpdateEnabled = chkAutoUpdateEnabled.Checked;
                    PluginCore.WriteToChat($"Auto updates {(chkAutoUpdateEnabled.Checked ? "ENABLED" : "DISABLED")}.");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in auto update setting change: " + ex.Message);
                }
            }

            /// <summary>
            /// The enable or disable work is left to PluginCore.SetVitalSharingEnabled.
            /// </summary>
            private void OnVitalSharingSettingChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginCore.SetVitalSharingEnabled(chkVitalSharingEnabled.Checked);
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in vital sharing setting change: " + ex.Message);
                }
            }

            private void OnVitalSharingOverlayClicked(object sender, EventArgs e)
            {
                try
                {
                    VitalSharingOverlayView.ToggleWindow();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error opening vital sharing overlay: " + ex.Message);
                }
            }

            /// <summary>
            /// Saves the new VTank profiles path and, if navigation visualization exists, rebuilds
            /// the route dropdown and status so they reflect files under the new path.
            /// </summary>
            private void OnVTankPathChanged(object sender, EventArgs e)
            {
                try
                {
                    PluginSettings.Instance.VTankProfilesPath = txtVTankPath.Text;
                    
                    // Refresh navigation file list if visualization system exists
                    if (PluginCore.navVisualization != null)
                    {
                        // Without a visualization object the path is still saved, but nothing is
                        // rescanned.
                        PluginCore.navVisualization.RefreshNavFileList();
                        RefreshNavFileList(); // Update our dropdown
                        UpdateNavigationStatus();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in VTank path change: " + ex.Message);
                }
            }

            /// <summary>
            /// Runs the update check on a background task so the handler returns at once, then
            /// refreshes the update label when the check finishes.
            /// </summary>
            private void OnCheckUpdateClicked(object sender, EventArgs e)
            {
                try
                {
                    // The outer catch covers only starting the task; the inner catch covers only
                    // the label refresh after the await.
                    Task.Run(async () =>
                    {
                        await UpdateManager.CheckForUpdateAsync();
                        try
                        {
                            RefreshUpdateStatus();
                        }
                        catch (Exception uiEx)
                        {
                            PluginCore.WriteToChat("Error updating UI after check: " + uiEx.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error checking for updates: " + ex.Message);
                }
            }

            /// <summary>
            /// Refuses to install until a check has run and reported an update; otherwise it
            /// downloads and installs on a background task and then refreshes the label.
            /// </summary>
            private void OnInstallUpdateClicked(object sender, EventArgs e)
            {
                try
                {
                    // A LastCheckTime equal to DateTime.MinValue is read as "never checked".
                    if (UpdateManager.LastCheckTime == DateTime.MinValue)
                    {
                        PluginCore.WriteToChat("[Update] Check for updates first");
                        return;
                    }

                    if (!UpdateManager.IsUpdateAvailable)
                    {
                        PluginCore.WriteToChat("[Update] No update available");
                        return;
                    }

                    // The install runs only after both guards above have passed, and the label is
                    // refreshed once it completes.
                    Task.Run(async () =>
                    {
                        await UpdateManager.DownloadAndInstallUpdateAsync();
                        try
                        {
                            RefreshUpdateStatus();
                        }
                        catch (Exception uiEx)
                        {
                            PluginCore.WriteToChat("Error updating UI after install: " + uiEx.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error installing update: " + ex.Message);
                }
            }

            /// <summary>
            /// Maps the update manager's state to one of three label texts: empty before any check,
            /// "Update available", or "Up to date".
            /// </summary>
            public static void RefreshUpdateStatus()
            {
                try
                {
                    if (instance?.lblUpdateStatus != null)
                    {
                        // Tests the never-checked case first, so IsUpdateAvailable is read only
                        // after a check has run.
                        if (UpdateManager.LastCheckTime == DateTime.MinValue)
                        {
                            instance.lblUpdateStatus.Text = "";
                        }
                        else if (UpdateManager.IsUpdateAvailable)
                        {
                            instance.lblUpdateStatus.Text = "Update available";
                        }
                        else
                        {
                            instance.lblUpdateStatus.Text = "Up to date";
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error refreshing update status: " + ex.Message);
                }
            }

            /// <summary>
            /// Instance-method wrapper that forwards to the static refresh, which acts on the
            /// shared static instance.
            /// </summary>
            public void RefreshUpdateStatusInstance()
            {
                RefreshUpdateStatus();
            }

            /// <summary>
            /// Writes to chat which update controls were found, the current label text and the
            /// update manager's state, then forces a label refresh and reports that it ran.
            /// </summary>
            public static void DebugUpdateControls()
            {
                try
                {
                    PluginCore.WriteToChat("=== Update UI Debug (Main Tab) ===");
                    PluginCore.WriteToChat($"Instance exists: {instance != null}");
                    
                    if (instance != null)
                    {
                        PluginCore.WriteToChat($"btnCheckUpdate: {instance.btnCheckUpdate != null}");
                        PluginCore.WriteToChat($"btnInstallUpdate: {instance.btnInstallUpdate != null}");
                        PluginCore.WriteToChat($"lblUpdateStatus: {instance.lblUpdateStatus != null}");
                        
                        if (instance.lblUpdateStatus != null)
                        {
                            PluginCore.WriteToChat($"Current status text: '{instance.lblUpdateStatus.Text}'");
                        }
                        
                        PluginCore.WriteToChat($"UpdateManager.LastCheckTime: {UpdateManager.LastCheckTime}");
                        PluginCore.WriteToChat($"UpdateManager.IsUpdateAvailable: {UpdateManager.IsUpdateAvailable}");
                        
                        // Manual refresh
                        RefreshUpdateStatus();
                        PluginCore.WriteToChat("Forced refresh completed");
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Debug error: " + ex.Message);
                }
            }

            /// <summary>
            /// Copies the saved settings into the settings tab, but only once PluginSettings is
            /// initialized; before that the controls keep their layout defaults.
            /// </summary>
            private void LoadCurrentSettings()
            {
                try
                {
                    // Each control is checked for null separately, so a layout missing one control
                    // still loads the others.
                    if (PluginSettings.IsInitialized)
                    {
                        if (chkVitalSharingEnabled != null)
                            chkVitalSharingEnabled.Checked = PluginSettings.Instance.VitalSharingEnabled;
                        if (chkRareMetaEnabled != null)
                            chkRareMetaEnabled.Checked = PluginSettings.Instance.RareMetaEnabled;
                        if (chkWebSocketEnabled != null)
                            chkWebSocketEnabled.Checked = PluginSettings.Instance.WebSocketEnabled;
                        if (chkAutoUpdateEnabled != null)
                            chkAutoUpdateEnabled.Checked = PluginSettings.Instance.AutoUpdateEnabled;
                        // A null tag shows as "default" and a null VTank path shows as an empty
                        // box.
                        if (txtCharTag != null)
                            txtCharTag.Text = PluginSettings.Instance.CharTag ?? "default";
                        if (txtVTankPath != null)
                            txtVTankPath.Text = PluginSettings.Instance.VTankProfilesPath ?? "";
                            
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error loading settings: " + ex.Message);
                }
            }

            /// <summary>
            /// Resets PluginCore's session stats, then the view's own session start and best-hour
            /// record, and refreshes the last-kill label.
            /// </summary>
            private void OnResetStatsClick(object sender, EventArgs e)
            {
                try
                {
                    // Reset session stats
                    PluginCore.RestartStats();
                    
                    // Reset local stats tracking
                    sessionStartTime = DateTime.Now;
                    // The best-hour label is written here directly because UpdateKillStats only
                    // rewrites it when a new rate beats the stored best.
                    bestHourlyKills = 0;
                    if (lblBestHourValue != null)
                        lblBestHourValue.Text = $"{bestHourlyKills:F2} kills/hr";
                    
                    // Update display
                    UpdateStatistics();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error resetting stats: " + ex.Message);
                }
            }

            /// <summary>
            /// Refreshes the remote meta catalog on a background task, then rebuilds the list, the
            /// combo and the last-check label on the game thread and reports how many files were
            /// loaded.
            /// </summary>
            private void OnRefreshMetasListClick(object sender, EventArgs e)
            {
                try
                {
                    UpdateMetasPathLabel();
                    UpdateMetasStatus("Status: refreshing remote file list...");
                    // The status text above is set on the clicking thread before the task starts,
                    // so the user sees progress while the request runs.
                    Task.Run(async () =>
                    {
                        try
                        {
                            int count = await MetaSyncManager.RefreshCatalogAsync();
                            // All control updates after the await go through OnGameThread; the
                            // count is captured by the lambda.
                            OnGameThread(() =>
                            {
                                PopulateMetasList();
                                PopulateMetasSelection();
                                UpdateMetasLastCheckLabel();
                                UpdateMetasStatus($"Status: loaded {count} remote files");
                            });
                        }
                        catch (Exception ex)
                        {
                            // On failure only the status label goes through the game thread, while
                            // the chat message is written directly from the task.
                            OnGameThread(() => UpdateMetasStatus("Status: refresh failed"));
                            PluginCore.WriteToChat("[Metas] Refresh failed: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Refresh command failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Checks each cached meta file against the remote copy on a background task and then
            /// reports the counts on the game thread.
            /// </summary>
            private void OnCheckMetasUpdatesClick(object sender, EventArgs e)
            {
                try
                {
                    UpdateMetasPathLabel();
                    UpdateMetasStatus("Status: checking remote updates...");
                    Task.Run(async () =>
                    {
                        try
                        {
                            var summary = await MetaSyncManager.CheckStatusesAsync();
                            OnGameThread(() =>
                            {
                                PopulateMetasList();
                                PopulateMetasSelection();
                                UpdateMetasLastCheckLabel();
                                // The four tuple items are shown as current, updates available,
                                // missing and errors, in that order.
                                UpdateMetasStatus($"Status: {summary.Item1} current, {summary.Item2} updates, {summary.Item3} missing, {summary.Item4} errors");
                            });
                        }
                        catch (Exception ex)
                        {
                            OnGameThread(() => UpdateMetasStatus("Status: update check failed"));
                            PluginCore.WriteToChat("[Metas] Update check failed: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Update check command failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Downloads every file the manager considers outdated on a background task, then
            /// rebuilds the lists and shows the counts.
            /// </summary>
            private void OnDownloadOutdatedMetasClick(object sender, EventArgs e)
            {
                try
                {
                    UpdateMetasStatus("Status: downloading outdated files...");
                    Task.Run(async () =>
                    {
                        try
                        {
                            var summary = await MetaSyncManager.DownloadOutdatedAsync();
                            OnGameThread(() =>
                            {
                                PopulateMetasList();
                                PopulateMetasSelection();
                                UpdateMetasLastCheckLabel();
                                // The four tuple items are shown as downloaded, skipped, failed
                                // and backups, in that order.
                                UpdateMetasStatus($"Status: downloaded {summary.Item1}, skipped {summary.Item2}, failed {summary.Item3}, backups {summary.Item4}");
                            });
                        }
                        catch (Exception ex)
                        {
                            OnGameThread(() => UpdateMetasStatus("Status: pull outdated failed"));
                            PluginCore.WriteToChat("[Metas] Pull outdated failed: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Pull outdated command failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Downloads the single file picked in the combo and shows the message from the
            /// download result.
            /// </summary>
            private void OnDownloadSelectedMetaClick(object sender, EventArgs e)
            {
                try
                {
                    // The path is read before the task starts, so changing the combo during the
                    // download does not change which file is fetched.
                    string selection = GetSelectedMetaRelativePath();
                    if (string.IsNullOrWhiteSpace(selection))
                    {
                        PluginCore.WriteToChat("[Metas] Select a file first");
                        return;
                    }

                    UpdateMetasStatus($"Status: downloading {selection}...");
                    // Runs only when a non-blank path was selected; an empty combo or a blank
                    // label stops at the check above.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var result = await MetaSyncManager.DownloadFileAsync(selection);
                            OnGameThread(() =>
                            {
                                PopulateMetasList();
                                PopulateMetasSelection();
                                UpdateMetasLastCheckLabel();
                                UpdateMetasStatus($"Status: {result.Message}");
                            });
                        }
                        catch (Exception ex)
                        {
                            OnGameThread(() => UpdateMetasStatus("Status: download failed"));
                            PluginCore.WriteToChat("[Metas] Download failed: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Download command failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Stores the trimmed search text and rebuilds both the list and the combo, so every
            /// keystroke refilters from the cached files without a network call.
            /// </summary>
            private void OnMetasSearchChanged(object sender, EventArgs e)
            {
                try
                {
                    _metasSearchText = txtMetasSearch?.Text?.Trim() ?? string.Empty;
                    PopulateMetasList();
                    PopulateMetasSelection();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Search failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Clears the stored filter before clearing the box, so both rebuilt controls show the
            /// full cached list.
            /// </summary>
            private void OnClearMetasSearchClick(object sender, EventArgs e)
            {
                try
                {
                    _metasSearchText = string.Empty;
                    if (txtMetasSearch != null) txtMetasSearch.Text = string.Empty;
                    PopulateMetasList();
                    PopulateMetasSelection();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Clear search failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Opens the flag tracker window and confirms it in chat.
            /// </summary>
            private void OnOpenFlagTrackerClick(object sender, EventArgs e)
            {
                try
                {
                    FlagTrackerView.OpenFlagTracker();
                    PluginCore.WriteToChat("Flag Tracker window opened");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error opening Flag Tracker: " + ex.Message);
                }
            }

            /// <summary>
            /// Takes the game's current selection as the chest, accepts it only if it is a
            /// container, and copies its name into the text box and into the running looter if
            /// there is one.
            /// </summary>
            private void OnSetChestClick(object sender, EventArgs e)
            {
                try
                {
                    var cur = CoreManager.Current;
                    // The world filter lookup gives null when the selection id matches no known
                    // object, which is reported as nothing selected.
                    var selected = cur.WorldFilter[cur.Actions.CurrentSelection];
                    
                    if (selected == null)
                    {
                        PluginCore.WriteToChat("[ChestLooter] No chest selected");
                        return;
                    }
                    
                    // Verify it's a container (ObjectClass.Container = 10)
                    if (selected.ObjectClass != ObjectClass.Container)
                    {
                        PluginCore.WriteToChat("[ChestLooter] Selected object is not a container");
                        return;
                    }
                    
                    // Only the name is stored, and the looter is given the name rather than the
                    // object id.
                    txtChestName.Text = selected.Name;
                    
                    // Also update the live looter if it exists
                    if (PluginCore.chestLooter != null)
                    {
                        PluginCore.chestLooter.SetChestName(selected.Name);
                    }
                    
                    PluginCore.WriteToChat($"[ChestLooter] Chest set to: {selected.Name}");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error setting chest: {ex.Message}");
                }
            }

            /// <summary>
            /// Same flow as setting the chest, but the selected object must be a key.
            /// </summary>
            private void OnSetKeyClick(object sender, EventArgs e)
            {
                try
                {
                    var cur = CoreManager.Current;
                    var selected = cur.WorldFilter[cur.Actions.CurrentSelection];
                    
                    if (selected == null)
                    {
                        PluginCore.WriteToChat("[ChestLooter] No key selected");
                        return;
                    }
                    
                    // Verify it's a key (ObjectClass.Key = 13)
                    if (selected.ObjectClass != ObjectClass.Key)
                    {
                        PluginCore.WriteToChat("[ChestLooter] Selected object is not a key");
                        return;
                    }
                    
                    txtKeyName.Text = selected.Name;
                    
                    // Also update the live looter if it exists
                    if (PluginCore.chestLooter != null)
                    {
                        PluginCore.chestLooter.SetKeyName(selected.Name);
                    }
                    
                    PluginCore.WriteToChat($"[ChestLooter] Key set to: {selected.Name}");
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error setting key: {ex.Message}");
                }
            }

            /// <summary>
            /// Starts the looter using the names now in the two text boxes, so a typed name works
            /// as well as one set from a selection.
            /// </summary>
            private void OnStartLooterClick(object sender, EventArgs e)
            {
                try
                {
                    if (PluginCore.chestLooter == null)
                    {
                        PluginCore.WriteToChat("[ChestLooter] Chest looter not initialized");
                        return;
                    }

                    // A missing text box counts as an empty name and stops the start at the checks
                    // below.
                    string chestName = txtChestName?.Text ?? "";
                    string keyName = txtKeyName?.Text ?? "";

                    if (string.IsNullOrEmpty(chestName))
                    {
                        PluginCore.WriteToChat("[ChestLooter] Please set chest name first");
                        return;
                    }

                    if (string.IsNullOrEmpty(keyName))
                    {
                        PluginCore.WriteToChat("[ChestLooter] Please set key name first");
                        return;
                    }

                    // The status label shows "Starting..." only when StartByName reports success;
                    // a false result leaves the label unchanged.
                    if (PluginCore.chestLooter.StartByName(chestName, keyName))
                    {
                        UpdateLooterStatus("Starting...");
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error starting looter: {ex.Message}");
                }
            }

            /// <summary>
            /// Does nothing when no looter exists; any status change after stopping is left to the
            /// looter.
            /// </summary>
            private void OnStopLooterClick(object sender, EventArgs e)
            {
                try
                {
                    if (PluginCore.chestLooter != null)
                    {
                        PluginCore.chestLooter.Stop();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error stopping looter: {ex.Message}");
                }
            }

            /// <summary>
            /// Saves the chest-enable flag and persists the settings file at once, unlike the
            /// settings tab toggles, which only set values.
            /// </summary>
            private void OnEnableChestsChanged(object sender, EventArgs e)
            {
                try
                {
                    var settings = PluginSettings.Instance;
                    if (settings?.ChestLooterSettings != null && chkEnableChests != null)
                    {
                        settings.ChestLooterSettings.EnableChests = chkEnableChests.Checked;
                        // Skipped when either the settings section or the checkbox is missing, so
                        // nothing is saved in that case.
                        PluginSettings.Save();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error changing enable chests: {ex.Message}");
                }
            }

            /// <summary>
            /// Copies the saved chest name, key name and enable flag into the tab; nothing happens
            /// before settings are initialized or when the looter section is null.
            /// </summary>
            private void LoadChestLooterSettings()
            {
                try
                {
                    if (!PluginSettings.IsInitialized) return;

                    var settings = PluginSettings.Instance?.ChestLooterSettings;
                    if (settings != null)
                    {
                        if (txtChestName != null)
                            txtChestName.Text = settings.ChestName ?? "";
                        if (txtKeyName != null)
                            txtKeyName.Text = settings.KeyName ?? "";
                        if (chkEnableChests != null)
                            chkEnableChests.Checked = settings.EnableChests;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"[ChestLooter] Error loading settings: {ex.Message}");
                }
            }

            /// <summary>
            /// Prefixes "Status: " to the text given and ignores any error from the label.
            /// </summary>
            private void UpdateLooterStatus(string status)
            {
                try
                {
                    if (lblLooterStatus != null)
                    {
                        lblLooterStatus.Text = $"Status: {status}";
                    }
                }
                catch { }
            }

            /// <summary>
            /// Static entry point so other code can post looter status; it is silently skipped when
            /// no view exists.
            /// </summary>
            public static void UpdateChestLooterStatus(string status)
            {
                try
                {
                    if (instance != null)
                    {
                        instance.UpdateLooterStatus(status);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Re-copies only the chest and key names from settings into the text boxes; the enable
            /// checkbox is left as it is.
            /// </summary>
            public static void RefreshChestLooterUI()
            {
                try
                {
                    if (instance == null) return;
                    
                    var settings = PluginSettings.Instance?.ChestLooterSettings;
                    if (settings != null)
                    {
                        if (instance.txtChestName != null)
                            instance.txtChestName.Text = settings.ChestName ?? "";
                        if (instance.txtKeyName != null)
                            instance.txtKeyName.Text = settings.KeyName ?? "";
                    }
                }
                catch { }
            }

            /// <summary>
            /// Passes the checkbox state to the visualization and refreshes the status; with no
            /// visualization object the click has no effect.
            /// </summary>
            private void OnNavVisualizationEnabledChanged(object sender, EventArgs e)
            {
                try
                {
                    if (PluginCore.navVisualization != null)
                    {
                        PluginCore.navVisualization.SetEnabled(chkNavVisualizationEnabled.Checked);
                        UpdateNavigationStatus();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in nav visualization change: " + ex.Message);
                }
            }

            /// <summary>
            /// Rescans nav files and rebuilds the dropdown, which also resets its selection to
            /// "None".
            /// </summary>
            private void OnRefreshNavFilesClick(object sender, EventArgs e)
            {
                try
                {
                    RefreshNavFileList();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error refreshing nav files: " + ex.Message);
                }
            }

            /// <summary>
            /// Reads the chosen dropdown entry and loads that route; an out-of-range index, an
            /// empty entry or "None" is reported as no selection.
            /// </summary>
            private void OnLoadRouteClick(object sender, EventArgs e)
            {
                try
                {
                    // VVS HudCombo selection approach
                    string selectedFile = null;
                    // Count and Current are both checked so the indexer below is never called on
                    // an empty combo or with a stale index.
                    if (cmbNavFiles != null && cmbNavFiles.Current >= 0 && cmbNavFiles.Count > 0 && cmbNavFiles.Current < cmbNavFiles.Count)
                    {
                        // Combo entries are read as HudStaticText and their text is the nav file
                        // name added in PopulateNavFileDropdown.
                        selectedFile = ((VirindiViewService.Controls.HudStaticText)cmbNavFiles[cmbNavFiles.Current]).Text;
                    }
                    
                    if (!string.IsNullOrEmpty(selectedFile) && selectedFile != "None")
                    {
                        PluginCore.navVisualization.LoadRoute(selectedFile);
                        UpdateNavigationStatus();
                    }
                    else
                    {
                        PluginCore.WriteToChat("[NavViz] Please select a route from the dropdown");
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[NavViz] Error loading route: " + ex.Message);
                }
            }

            /// <summary>
            /// Clears the route by loading the "None" entry and moves the dropdown back to index 0
            /// to match.
            /// </summary>
            private void OnClearRouteClick(object sender, EventArgs e)
            {
                try
                {
                    if (PluginCore.navVisualization != null)
                    {
                        // "None" is passed as a route name here, the same text that
                        // OnLoadRouteClick refuses to load.
                        PluginCore.navVisualization.LoadRoute("None");
                        
                        // Reset dropdown to "None"
                        if (cmbNavFiles != null && cmbNavFiles.Count > 0)
                        {
                            cmbNavFiles.Current = 0; // "None" is always first
                        }
                        
                        UpdateNavigationStatus();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error clearing route: " + ex.Message);
                }
            }

            /// <summary>
            /// Fills the dropdown and status once, then listens for route changes made anywhere so
            /// the status label follows them.
            /// </summary>
            private void InitializeNavigationSystem()
            {
                try
                {
                    RefreshNavFileList();
                    UpdateNavigationStatus();
                    
                    // Subscribe to visualization events
                    if (PluginCore.navVisualization != null)
                    {
                        // Removed first, so a second init does not subscribe twice, and again in Dispose.
                        PluginCore.navVisualization.RouteChanged -= OnRouteChanged;
                        PluginCore.navVisualization.RouteChanged += OnRouteChanged;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error initializing navigation system: " + ex.Message);
                }
            }

            /// <summary>
            /// Keeps the status label in step with route changes that come from outside this
            /// window.
            /// </summary>
            private void OnRouteChanged(object sender, EventArgs e) => UpdateNavigationStatus();

            /// <summary>
            /// Asks the visualization to rescan its nav files and then rebuilds the dropdown from
            /// its AvailableNavFiles list.
            /// </summary>
            private void RefreshNavFileList()
            {
                try
                {
                    if (PluginCore.navVisualization != null)
                    {
                        PluginCore.navVisualization.RefreshNavFileList();
                        PopulateNavFileDropdown();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error refreshing nav file list: " + ex.Message);
                }
            }

            /// <summary>
            /// Shows the visualization's own status text behind a "Status: " prefix; skipped when
            /// either the label or the visualization is missing.
            /// </summary>
            private void UpdateNavigationStatus()
            {
                try
                {
                    if (lblNavStatus != null && PluginCore.navVisualization != null)
                    {
                        lblNavStatus.Text = "Status: " + PluginCore.navVisualization.GetStatus();
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error updating navigation status: " + ex.Message);
                }
            }

            /// <summary>
            /// Called with fresh kill numbers; writes them to the main and statistics tabs, raises
            /// the best-hour record when beaten, and refreshes the other status labels on the same
            /// call.
            /// </summary>
            public static void UpdateKillStats(int totalKills, double killsPer5Min, double killsPerHour)
            {
                try
                {
                    if (instance == null) return;

                    // Each label write is guarded on its own, so a missing control does not stop
                    // the later ones.
                    if (instance.lblTotalKills != null)
                        instance.lblTotalKills.Text = $"Total Kills: {totalKills}";

                    if (instance.lblKillsPer5Min != null)
                        instance.lblKillsPer5Min.Text = $"Kills per 5 Min: {killsPer5Min:F2}";

                    if (instance.lblKillsPerHour != null)
                        instance.lblKillsPerHour.Text = $"Kills per Hour: {killsPerHour:F2}";

                    // Update statistics tab
                    if (instance.lblDetailedKillsValue != null)
                        instance.lblDetailedKillsValue.Text = totalKills.ToString();

                    if (instance.lblAverageKillsValue != null)
                        instance.lblAverageKillsValue.Text = $"{killsPerHour:F2} kills/hr";

                    // Track best hourly rate
                    if (killsPerHour > instance.bestHourlyKills)
                    {
                        // Example: rates of 120, 95 and then 130 leave the best at 120, 120 and
                        // 130; a lower rate never lowers it.
                        instance.bestHourlyKills = killsPerHour;
                        if (instance.lblBestHourValue != null)
                            instance.lblBestHourValue.Text = $"{instance.bestHourlyKills:F2} kills/hr";
                    }

                    // These refreshes ride on each kill update, so the meta state, indicators and
                    // last-kill age are only as fresh as the last call here.
                    instance.UpdateStatus();
                    instance.UpdateAutoLootRareIndicator();
                    instance.UpdateWebSocketStatus();
                    instance.UpdateStatistics();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in UpdateKillStats: " + ex.Message);
                }
            }

            /// <summary>
            /// Formats the session time as hh:mm:ss, adding a day count only when the span is at
            /// least one day, then mirrors it on the statistics tab.
            /// </summary>
            public static void UpdateElapsedTime(TimeSpan elapsed)
            {
                try
                {
                    if (instance?.lblElapsedTime != null)
                    {
                        int days = elapsed.Days;
                        int hours = elapsed.Hours;
                        int minutes = elapsed.Minutes;
                        int seconds = elapsed.Seconds;

                        // Example: 1 day 2 h 3 min 4 s gives "Time: 1d 02:03:04", while 5 min 7 s
                        // gives "Time: 00:05:07"; Hours never goes past 23 because days are shown
                        // apart.
                        if (days > 0)
                        {
                            instance.lblElapsedTime.Text = $"Time: {days}d {hours:D2}:{minutes:D2}:{seconds:D2}";
                        }
                        else
                        {
                            instance.lblElapsedTime.Text = $"Time: {hours:D2}:{minutes:D2}:{seconds:D2}";
                        }
                    }

                    // Update statistics tab
                    if (instance?.lblSessionTimeValue != null)
                    {
                        // Get the displayed time text
                        if (instance?.lblElapsedTime != null)
                        {
                            // The session label reuses the main label's text without its "Time: "
                            // prefix, so it is only updated when the main elapsed label exists.
                            instance.lblSessionTimeValue.Text = instance.lblElapsedTime.Text.Replace("Time: ", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in UpdateElapsedTime: " + ex.Message);
                }
            }

            /// <summary>
            /// Shows the rare count on both tabs and the rares-per-kill percentage using
            /// PluginCore's total kills.
            /// </summary>
            public static void UpdateRareCount(int rareCount)
            {
                try
                {
                    if (instance?.lblRareCount != null)
                    {
                        instance.lblRareCount.Text = $"Rare Count: {rareCount}";
                    }

                    // Update statistics tab
                    if (instance?.lblRareStatsValue != null)
                        instance.lblRareStatsValue.Text = rareCount.ToString();

                    // With zero kills the rate label is not touched, so it keeps its last text
                    // instead of showing the result of dividing by zero.
                    var totalKills = PluginCore.totalKills;
                    if (totalKills > 0)
                    {
                        if (instance?.lblRareRateValue != null)
                        {
                            // Example: 3 rares over 400 kills gives 0.0075 × 100 = 0.75, shown as
                            // "0.75%".
                            double rate = ((double)rareCount / totalKills) * 100;
                            instance.lblRareRateValue.Text = $"{rate:F2}%";
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in UpdateRareCount: " + ex.Message);
                }
            }

            /// <summary>
            /// Lets other code set the checkbox to match a state changed elsewhere, then recolors
            /// the indicator.
            /// </summary>
            public static void SetRareMetaToggleState(bool enabled)
            {
                try
                {
                    if (instance?.chkRareMetaEnabled != null)
                    {
                        instance.chkRareMetaEnabled.Checked = enabled;
                    }
                    instance?.UpdateAutoLootRareIndicator();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error setting rare meta toggle state: " + ex.Message);
                }
            }

            /// <summary>
            /// Reloads every settings control from saved config and recomputes the two indicators
            /// that depend on it.
            /// </summary>
            public static void RefreshSettingsFromConfig()
            {
                try
                {
                    instance?.LoadCurrentSettings();
                    instance?.UpdateAutoLootRareIndicator();
                    instance?.UpdateWebSocketStatus();
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error refreshing settings from config: " + ex.Message);
                }
            }

            /// <summary>
            /// Restores the saved window position first and then pulls the window back inside the
            /// screen bounds.
            /// </summary>
            public static void RestorePosition()
            {
                instance?.RestoreWindowPosition();
                instance?.KeepWindowInBounds();
            }

            /// <summary>
            /// Shows the meta state reported by VTank; any exception from that call shows "Unknown"
            /// instead.
            /// </summary>
            private void UpdateStatus()
            {
                try
                {
                    if (lblStatus != null)
                    {
                        string state = VtankControl.VtGetMetaState();
                        lblStatus.Text = "Meta State: " + state;
                    }
                }
                catch
                {
                    if (lblStatus != null)
                        lblStatus.Text = "Meta State: Unknown";
                }
            }

            /// <summary>
            /// Sets the rare indicator's text and color from the saved rare-meta flag; an
            /// uninitialized settings object counts as off.
            /// </summary>
            private void UpdateAutoLootRareIndicator()
            {
                try
                {
                    if (lblAutoLootRare != null)
                    {
                        // The short-circuit keeps PluginSettings.Instance from being read before
                        // settings are initialized.
                        bool isEnabled = PluginSettings.IsInitialized && PluginSettings.Instance.RareMetaEnabled;
                        if (isEnabled)
                        {
                            // The color changes have their own try blocks, so a failure there
                            // keeps the new text instead of falling through to "Unknown".
                            lblAutoLootRare.Text = "Auto Loot Rare: [ON]";
                            // Set color to green when enabled
                            try { lblAutoLootRare.TextColor = System.Drawing.Color.FromArgb(0, 128, 0); } catch { }
                        }
                        else
                        {
                            lblAutoLootRare.Text = "Auto Loot Rare: [OFF]";
                            // Set color to red when disabled
                            try { lblAutoLootRare.TextColor = System.Drawing.Color.FromArgb(255, 0, 0); } catch { }
                        }
                    }
                }
                catch
                {
                    if (lblAutoLootRare != null)
                        lblAutoLootRare.Text = "Auto Loot Rare: Unknown";
                }
            }

            /// <summary>
            /// Shows connected or disconnected text, in green or red, from the saved
            /// WebSocketEnabled flag; uninitialized settings count as disconnected.
            /// </summary>
            private void UpdateWebSocketStatus()
            {
                try
                {
                    if (lblWebSocketStatus != null)
                    {
                        // The label text is chosen from the saved setting value alone.
                        bool isEnabled = PluginSettings.IsInitialized && PluginSettings.Instance.WebSocketEnabled;
                        if (isEnabled)
                        {
                            lblWebSocketStatus.Text = "WebSocket: [CONNECTED]";
                            // Set color to green when enabled
                            try { lblWebSocketStatus.TextColor = System.Drawing.Color.FromArgb(0, 128, 0); } catch { }
                        }
                        else
                        {
                            lblWebSocketStatus.Text = "WebSocket: [DISCONNECTED]";
                            // Set color to red when disabled
                            try { lblWebSocketStatus.TextColor = System.Drawing.Color.FromArgb(255, 0, 0); } catch { }
                        }
                    }
                }
                catch
                {
                    if (lblWebSocketStatus != null)
                        lblWebSocketStatus.Text = "WebSocket: Unknown";
                }
            }

            /// <summary>
            /// Fills the last-kill label with minutes below an hour and hours from then on, or
            /// "Never" when no kill time is recorded.
            /// </summary>
            private void UpdateStatistics()
            {
                try
                {
                    // Calculate last kill time
                    if (lblLastKillValue != null)
                    {
                        // DateTime.MinValue stands for no kill yet.
                        if (PluginCore.lastKillTime != DateTime.MinValue)
                        {
                            var timeSince = DateTime.Now - PluginCore.lastKillTime;
                            // Example: 42.4 minutes shows "42 min ago" because F0 rounds; 59.6
                            // minutes shows "60 min ago"; 90 minutes shows "1.5 hr ago".
                            if (timeSince.TotalMinutes < 60)
                                lblLastKillValue.Text = $"{timeSince.TotalMinutes:F0} min ago";
                            else
                                lblLastKillValue.Text = $"{timeSince.TotalHours:F1} hr ago";
                        }
                        else
                        {
                            lblLastKillValue.Text = "Never";
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error in UpdateStatistics: " + ex.Message);
                }
            }

            /// <summary>
            /// Rebuilds the route dropdown from scratch with "None" first and one entry per
            /// available nav file, then selects "None", which drops any earlier pick.
            /// </summary>
            private void PopulateNavFileDropdown()
            {
                try
                {
                    if (cmbNavFiles != null && PluginCore.navVisualization != null)
                    {
                        // Clear existing items
                        cmbNavFiles.Clear();
                        
                        // Add "None" option
                        cmbNavFiles.AddItem("None", "None");
                        
                        // Add available nav files
                        foreach (string fileName in PluginCore.navVisualization.AvailableNavFiles)
                        {
                            cmbNavFiles.AddItem(fileName, fileName);
                        }

                        // "None" was just added, so Count is at least 1 and the selection always
                        // goes back to it after a rebuild.
                        if (cmbNavFiles.Count > 0)
                        {
                            cmbNavFiles.Current = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error populating nav file dropdown: " + ex.Message);
                }
            }

            /// <summary>
            /// Rebuilds the metas list from the cached files, filtered by the search text and
            /// sorted so files needing action come first, with each status cell colored.
            /// </summary>
            private void PopulateMetasList()
            {
                try
                {
                    if (lstMetasFiles == null) return;

                    lstMetasFiles.ClearRows();
                    // Sort keys: not downloaded 0, update available 1, error 2, everything else 3,
                    // then by path ignoring case; for example a missing "b.met" lists before an
                    // outdated "a.met".
                    var files = ApplyMetasSearch(MetaSyncManager.GetCachedFiles())
                        .OrderBy(f => f.Status == MetaFileSyncStatus.NotDownloaded ? 0 :
                                     f.Status == MetaFileSyncStatus.UpdateAvailable ? 1 :
                                     f.Status == MetaFileSyncStatus.Error ? 2 : 3)
                        .ThenBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // An empty result shows one placeholder row whose hint depends on whether a
                    // filter is active: "Click Refresh List" with no filter, "Try a different
                    // filter" with one.
                    if (files == null || files.Count == 0)
                    {
                        var emptyRow = lstMetasFiles.AddRow();
                        SafeSetListText(emptyRow, 0, "-");
                        SafeSetListText(emptyRow, 1, string.IsNullOrWhiteSpace(_metasSearchText) ? "No files loaded" : "No matches");
                        SafeSetListText(emptyRow, 2, string.IsNullOrWhiteSpace(_metasSearchText) ? "Click Refresh List" : "Try a different filter");
                        return;
                    }

                    foreach (var file in files)
                    {
                        var row = lstMetasFiles.AddRow();
                        SafeSetListText(row, 0, file.Extension?.ToUpperInvariant() ?? "");
                        SafeSetListText(row, 1, file.RelativePath ?? file.FileName ?? "");
                        SafeSetListText(row, 2, file.StatusText ?? "Unknown");
                        // Status colors: up to date green, update available amber, not downloaded
                        // blue, error red, and white for any other status.
                        var color = file.Status == MetaFileSyncStatus.UpToDate ? System.Drawing.Color.FromArgb(0, 128, 0) :
                                    file.Status == MetaFileSyncStatus.UpdateAvailable ? System.Drawing.Color.FromArgb(180, 110, 0) :
                                    file.Status == MetaFileSyncStatus.NotDownloaded ? System.Drawing.Color.FromArgb(0, 70, 160) :
                                    file.Status == MetaFileSyncStatus.Error ? System.Drawing.Color.FromArgb(180, 0, 0) :
                                    System.Drawing.Color.White;
                        SafeSetListColor(row, 2, color);
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Error populating list: " + ex.Message);
                }
            }

            /// <summary>
            /// Rebuilds the download combo from the filtered cache sorted by path and tries to keep
            /// the file that was chosen before the rebuild.
            /// </summary>
            private void PopulateMetasSelection()
            {
                try
                {
                    if (cmbMetaSelection == null)
                        return;

                    // The old choice is read before Clear wipes the entries, or it would be lost.
                    string previousSelection = GetSelectedMetaRelativePath();
                    var files = ApplyMetasSearch(MetaSyncManager.GetCachedFiles())
                        .OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    cmbMetaSelection.Clear();
                    foreach (var file in files)
                    {
                        string label = $"[{file.Extension}] {file.RelativePath}";
                        cmbMetaSelection.AddItem(label, file.RelativePath);
                    }

                    if (cmbMetaSelection.Count > 0)
                    {
                        // Falls back to the first entry when nothing was chosen before or the old
                        // path is no longer in the filtered list.
                        int selectedIndex = 0;
                        if (!string.IsNullOrWhiteSpace(previousSelection))
                        {
                            for (int i = 0; i < cmbMetaSelection.Count; i++)
                            {
                                string candidate = ((VirindiViewService.Controls.HudStaticText)cmbMetaSelection[i]).Text;
                                // The label must end with "] " and the whole path, so a path that
                                // only ends another path's text does not match.
                                if (!string.IsNullOrWhiteSpace(candidate) &&
                                    candidate.EndsWith("] " + previousSelection, StringComparison.OrdinalIgnoreCase))
                                {
                                    selectedIndex = i;
                                    break;
                                }
                            }
                        }
                        // Runs only when at least one entry exists, so an empty combo keeps no
                        // selection.
                        cmbMetaSelection.Current = selectedIndex;
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("[Metas] Error populating selection: " + ex.Message);
                }
            }

            /// <summary>
            /// Returns the relative path of the chosen combo entry by cutting the "[extension] "
            /// prefix off its label, or an empty string when nothing valid is chosen or reading
            /// fails.
            /// </summary>
            private string GetSelectedMetaRelativePath()
            {
                try
                {
                    if (cmbMetaSelection == null || cmbMetaSelection.Count == 0 || cmbMetaSelection.Current < 0 || cmbMetaSelection.Current >= cmbMetaSelection.Count)
                        return string.Empty;

                    string raw = ((VirindiViewService.Controls.HudStaticText)cmbMetaSelection[cmbMetaSelection.Current]).Text ?? string.Empty;
                    // Example: "[met] Hunt/a.met" has its first ']' at index 4, so the path starts
                    // at index 6 and "Hunt/a.met" is returned; a label with nothing after "] "
                    // returns the whole trimmed label.
                    int typeEnd = raw.IndexOf(']');
                    if (typeEnd >= 0 && typeEnd + 2 < raw.Length)
                        return raw.Substring(typeEnd + 2).Trim();
                    return raw.Trim();
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Shows the VTank path resolved by the meta-sync manager, or "unresolved" when it is
            /// blank or resolving throws.
            /// </summary>
            private void UpdateMetasPathLabel()
            {
                try
                {
                    if (lblMetasPath == null) return;

                    string resolved = MetaSyncManager.GetResolvedVtankPath();
                    if (string.IsNullOrWhiteSpace(resolved))
                        lblMetasPath.Text = "VTank Path: unresolved";
                    else
                        lblMetasPath.Text = $"VTank Path: {resolved}";
                }
                catch
                {
                    if (lblMetasPath != null)
                        lblMetasPath.Text = "VTank Path: unresolved";
                }
            }

            /// <summary>
            /// Shows the most recent meta check time in local time, preferring the status-check
            /// stamp and falling back to the catalog refresh stamp.
            /// </summary>
            private void UpdateMetasLastCheckLabel()
            {
                try
                {
                    if (lblMetasLastCheck == null) return;

                    // DateTime.MinValue marks a status check that never ran, which selects the
                    // catalog stamp instead.
                    DateTime stamp = MetaSyncManager.LastStatusCheckUtc != DateTime.MinValue
                        ? MetaSyncManager.LastStatusCheckUtc.ToLocalTime()
                        : MetaSyncManager.LastCatalogRefreshUtc.ToLocalTime();

                    // Compares the converted stamp to DateTime.MinValue to choose the "never"
                    // text.
                    if (stamp == DateTime.MinValue)
                        lblMetasLastCheck.Text = "Last Check: never";
                    else
                        lblMetasLastCheck.Text = $"Last Check: {stamp:yyyy-MM-dd HH:mm:ss}";
                }
                catch
                {
                    if (lblMetasLastCheck != null)
                        lblMetasLastCheck.Text = "Last Check: unknown";
                }
            }

            /// <summary>
            /// A null text shows "Status: idle", and label errors are ignored.
            /// </summary>
            private void UpdateMetasStatus(string text)
            {
                try
                {
                    if (lblMetasStatus != null)
                        lblMetasStatus.Text = text ?? "Status: idle";
                }
                catch { }
            }

            /// <summary>
            /// Filters cached entries by a case-insensitive substring of either the relative path
            /// or the file name; a null or empty input list, or a blank filter, is returned as
            /// given.
            /// </summary>
            private IReadOnlyList<MetaFileEntry> ApplyMetasSearch(IReadOnlyList<MetaFileEntry> files)
            {
                if (files == null || files.Count == 0) return files;

                // The filter is trimmed again here so whitespace alone never filters anything out.
                string filter = _metasSearchText?.Trim();
                if (string.IsNullOrWhiteSpace(filter)) return files;

                // Example: the filter "hunt" keeps "Metas/HuntLoop.met" through its path even if
                // the file name does not match, and entries with blank path and name never match.
                return files.Where(f =>
                    (!string.IsNullOrWhiteSpace(f.RelativePath) && f.RelativePath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrWhiteSpace(f.FileName) && f.FileName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
            }

            /// <summary>
            /// Writes text into one list cell, treating each cell as a HudStaticText; a null row, a
            /// negative column or any error while setting it is ignored, and null text becomes
            /// empty.
            /// </summary>
            private void SafeSetListText(VirindiViewService.Controls.HudList.HudListRowAccessor row, int columnIndex, string text)
            {
                try
                {
                    if (row == null || columnIndex < 0)
                        return;

                    // The inner try catches a bad column index or cast, so one bad cell does not
                    // abort the row being built.
                    try
                    {
                        var cell = row[columnIndex];
                        if (cell != null)
                            ((VirindiViewService.Controls.HudStaticText)cell).Text = text ?? string.Empty;
                    }
                    catch { }
                }
                catch { }
            }

            /// <summary>
            /// Sets one cell's text color with the same null, index and error handling as
            /// SafeSetListText.
            /// </summary>
            private void SafeSetListColor(VirindiViewService.Controls.HudList.HudListRowAccessor row, int columnIndex, System.Drawing.Color color)
            {
                try
                {
                    if (row == null || columnIndex < 0)
                        return;

                    var cell = row[columnIndex];
                    if (cell != null)
                        ((VirindiViewService.Controls.HudStaticText)cell).TextColor = color;
                }
                catch { }
            }

            /// <summary>
            /// Detaches the view's event handlers, including the RouteChanged subscription on the
            /// shared visualization object, before the base view is disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        // Unwire events
                        if (chkRareMetaEnabled != null)
                            chkRareMetaEnabled.Change -= OnRareMetaSettingChanged;

                        if (chkWebSocketEnabled != null)
                            chkWebSocketEnabled.Change -= OnWebSocketSettingChanged;

                        if (chkAutoUpdateEnabled != null)
                            chkAutoUpdateEnabled.Change -= OnAutoUpdateSettingChanged;

                        if (txtCharTag != null)
                            txtCharTag.Change -= OnCharTagChanged;

                        if (txtVTankPath != null)
                            txtVTankPath.Change -= OnVTankPathChanged;

                        if (btnCheckUpdate != null)
                            btnCheckUpdate.Hit -= OnCheckUpdateClicked;

                        if (btnInstallUpdate != null)
                            btnInstallUpdate.Hit -= OnInstallUpdateClicked;

                        if (btnResetStats != null)
                            btnResetStats.Hit -= OnResetStatsClick;

                        // Unwire navigation events
                        if (chkNavVisualizationEnabled != null)
                            chkNavVisualizationEnabled.Change -= OnNavVisualizationEnabledChanged;

                        if (btnRefreshNavFiles != null)
                            btnRefreshNavFiles.Hit -= OnRefreshNavFilesClick;

                        if (btnLoadRoute != null)
                            btnLoadRoute.Hit -= OnLoadRouteClick;

                        if (btnClearRoute != null)
                            btnClearRoute.Hit -= OnClearRouteClick;


                        if (btnRefreshMetasList != null)
                            btnRefreshMetasList.Hit -= OnRefreshMetasListClick;

                        if (btnCheckMetasUpdates != null)
                            btnCheckMetasUpdates.Hit -= OnCheckMetasUpdatesClick;

                        if (btnDownloadOutdatedMetas != null)
                            btnDownloadOutdatedMetas.Hit -= OnDownloadOutdatedMetasClick;

                        if (txtMetasSearch != null)
                            txtMetasSearch.Change -= OnMetasSearchChanged;

                        if (btnClearMetasSearch != null)
                            btnClearMetasSearch.Hit -= OnClearMetasSearchClick;

                        if (btnDownloadSelectedMeta != null)
                            btnDownloadSelectedMeta.Hit -= OnDownloadSelectedMetaClick;

                        // The visualization object is shared, so leaving this handler attached
                        // would keep calling into a disposed view after every route change.
                        if (PluginCore.navVisualization != null)
                            PluginCore.navVisualization.RouteChanged -= OnRouteChanged;
                    }
                    catch (Exception ex)
                    {
                        PluginCore.WriteToChat("Error cleaning up VVS view events: " + ex.Message);
                    }
                }

                // Runs outside the try block, so the base view is disposed even when unwiring the
                // events failed.
                base.Dispose(disposing);
            }
        }
    }
}
