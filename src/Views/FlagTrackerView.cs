/*
 * Shows one HUD window with five tabbed lists: augmentations, luminance auras, recall spells,
 * cantrips and quests. The window is built from an embedded XML layout and filled from a
 * FlagTrackerData object and from the shared PluginCore.questManager. Static entry points open,
 * close, query and refresh the single live window through the instance field. InitializeView must
 * run after construction, because it binds controls, wires the refresh buttons, fills every list
 * and starts a 5-second timer that redraws quest countdowns. Hiding the window queues its disposal
 * 100 ms later, which clears instance so the next open builds a fresh window.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Timers;
using VirindiViewService.Controls;
using Timer = System.Windows.Forms.Timer;

namespace MosswartMassacre.Views
{
    /// <summary>
    /// Relies on VVSBaseView for the view field, CreateFromXMLResource, GetControl, Initialize and
    /// the VisibleChanged hook that is overridden below.
    /// </summary>
    internal class FlagTrackerView : VVSBaseView
    {
        /// <summary>
        /// The one window the static methods act on. The constructor sets it, and Dispose clears it
        /// when it still points at this object; CloseFlagTracker clears it too. While it is null,
        /// the next OpenFlagTracker builds a new window.
        /// </summary>
        private static FlagTrackerView instance;

        // UI Controls
        private HudTabView mainTabView;
        /// <summary>
        /// Each list and button pair is looked up by name in the XML layout and stays null when
        /// that lookup fails. Every use of these fields checks for null first.
        /// </summary>
        private HudList lstAugmentations;
        private HudButton btnRefreshAugs;
        private HudList lstLuminanceAuras;
        private HudButton btnRefreshLum;
        private HudList lstRecallSpells;
        private HudButton btnRefreshRecalls;
        private HudList lstCantrips;
        private HudButton btnRefreshCantrips;
        private HudList lstQuests;
        private HudButton btnRefreshQuests;

        /// <summary>
        /// Source for the first four tabs; the quest tab reads PluginCore.questManager instead. It
        /// is created in the constructor and disposed and nulled in Dispose.
        /// </summary>
        private FlagTrackerData data;
        /// <summary>
        /// Redraws the quest tab every 5000 ms so the countdowns move without a click.
        /// </summary>
        private Timer questUpdateTimer;
        /// <summary>
        /// Set at the end of the cleanup in Dispose. Both Dispose and the delayed hide-disposal
        /// check it, so the teardown runs once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Registers itself as instance before anything else can throw. If construction fails, the
        /// error goes to chat and the half-built object is still returned, possibly with data or
        /// the timer left null.
        /// </summary>
        public FlagTrackerView(PluginCore core) : base(core)
        {
            try
            {
                instance = this;
                data = new FlagTrackerData();
                
                // Initialize timer for quest updates
                questUpdateTimer = new Timer { Interval = 5000 };
                // This Forms timer ticks on the UI thread, the thread that also redraws the list
                // for the refresh buttons. It is only started once the view exists in InitializeView.
                questUpdateTimer.Tick += OnQuestTimerUpdate;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Failed to initialize: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds and shows a window on the first call, or after the previous one was disposed.
        /// Otherwise it only makes the existing view visible again. The core passed to the base
        /// here is null.
        /// </summary>
        public static void OpenFlagTracker()
        {
            try
            {
                if (instance == null)
                {
                    instance = new FlagTrackerView(null);
                    // InitializeView is what loads the layout and starts the timer; the
                    // constructor alone leaves the window without a view.
                    instance.InitializeView();
                }
                else
                {
                    if (instance.view != null)
                    {
                        instance.view.Visible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error opening Flag Tracker: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the current window and forgets it. With no window open, this does nothing.
        /// </summary>
        public static void CloseFlagTracker()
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
                PluginCore.WriteToChat("Error closing Flag Tracker: " + ex.Message);
            }
        }

        /// <summary>
        /// A window that was just hidden and is waiting for its 100 ms disposal already counts as
        /// closed here.
        /// </summary>
        public static bool IsOpen()
        {
            return instance != null && instance.view != null && instance.view.Visible;
        }

        /// <summary>
        /// Reloads quest data through the quest manager and redraws the quest tab at once. It
        /// redraws again 4 seconds later so entries that arrive after the first redraw still
        /// appear. Only the quest tab is touched, and without an open window only the reload
        /// happens.
        /// </summary>
        public static void RefreshQuestData()
        {
            try
            {
                if (PluginCore.questManager != null)
                {
                    PluginCore.questManager.RefreshQuests();
                    
                    // Force refresh on the FlagTracker instance if it exists
                    if (instance != null)
                    {
                        instance.PopulateQuestsList();
                        
                        // Also schedule a delayed refresh to catch late data
                        Timer refreshTimer = null;
                        // Forms timer, so it ticks on the UI thread. The first tick disposes it,
                        // so it fires once.
                        refreshTimer = new Timer { Interval = 4000 };
                        // The timer variable is declared null first so this lambda can dispose the
                        // timer it is attached to. instance is read again when the tick fires, so
                        // a window closed in the meantime is not drawn to, while a newer window
                        // is.
                        refreshTimer.Tick += (s, args) =>
                        {
                            try
                            {
                                if (instance != null)
                                {
                                    instance.PopulateQuestsList();
                                }
                            }
                            catch (Exception ex)
                            {
                                PluginCore.WriteToChat("[MossyTracker] Delayed refresh failed: " + ex.Message);
                            }
                            finally
                            {
                                refreshTimer?.Dispose();
                            }
                        };
                        refreshTimer.Start();
                    }
                }
                else
                {
                    PluginCore.WriteToChat("[MossyTracker] Quest manager not available for refresh");
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Quest refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters here. Controls are looked up before handlers are wired, because wiring
        /// skips buttons that are still null. The lists are filled before the timer starts, so the
        /// first tick updates a quest tab that is already built.
        /// </summary>
        private void InitializeView()
        {
            try
            {
                // Create the HUD from XML resource
                CreateFromXMLResource("MosswartMassacre.ViewXML.flagTracker.xml", useXmlTitle: true, useXmlPosSize: true);
                
                // When the layout cannot be loaded, the method stops here. No handlers are wired
                // and the quest timer never starts, so the window stays blank.
                if (view == null)
                {
                    PluginCore.WriteToChat("[MossyTracker] Failed to create view");
                    return;
                }

                // Initialize controls
                InitializeTabControls();
                
                // Set up event handlers
                InitializeEventHandlers();

                // Subscribe VVSBaseView interactions
                Initialize();

                // Show the view
                if (view != null)
                {
                    view.Visible = true;
                    view.ShowInBar = true;
                    // Set after the layout's own title was applied with useXmlTitle, so this text
                    // is the one shown.
                    view.Title = "Mossy Tracker";
                }
                
                // Initial data refresh
                RefreshAllData();
                
                // Start quest update timer for countdown updates
                if (questUpdateTimer != null)
                {
                    questUpdateTimer.Start();
                }
                
                PluginCore.WriteToChat("[MossyTracker] Initialized successfully");
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Failed to initialize: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up every control by its name in the layout. If one lookup throws, the rest are
        /// skipped and their fields keep null; the null checks elsewhere then leave those controls
        /// alone.
        /// </summary>
        private void InitializeTabControls()
        {
            try
            {
                // Tab Controls
                mainTabView = GetControl<HudTabView>("mainTabView");
                
                // Tab 1: Augmentations
                lstAugmentations = GetControl<HudList>("lstAugmentations");
                btnRefreshAugs = GetControl<HudButton>("btnRefreshAugs");
                
                // Tab 2: Luminance  
                lstLuminanceAuras = GetControl<HudList>("lstLuminanceAuras");
                btnRefreshLum = GetControl<HudButton>("btnRefreshLum");
                
                // Tab 3: Recalls
                lstRecallSpells = GetControl<HudList>("lstRecallSpells");
                btnRefreshRecalls = GetControl<HudButton>("btnRefreshRecalls");
                
                // Tab 4: Cantrips
                lstCantrips = GetControl<HudList>("lstCantrips");
                btnRefreshCantrips = GetControl<HudButton>("btnRefreshCantrips");
                
                // Tab 5: Quests
                lstQuests = GetControl<HudList>("lstQuests");
                btnRefreshQuests = GetControl<HudButton>("btnRefreshQuests");
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Failed to initialize controls: " + ex.Message);
            }
        }

        /// <summary>
        /// Wires one handler per button. Dispose removes these same five, so the two lists must be
        /// kept in step when a button is added or removed.
        /// </summary>
        private void InitializeEventHandlers()
        {
            try
            {
                // Refresh buttons
                if (btnRefreshAugs != null)
                    btnRefreshAugs.Hit += OnRefreshAugmentations;
                    
                if (btnRefreshLum != null)
                    btnRefreshLum.Hit += OnRefreshLuminance;
                    
                if (btnRefreshRecalls != null)
                    btnRefreshRecalls.Hit += OnRefreshRecalls;
                    
                if (btnRefreshCantrips != null)
                    btnRefreshCantrips.Hit += OnRefreshCantrips;
                    
                if (btnRefreshQuests != null)
                    btnRefreshQuests.Hit += OnRefreshQuests;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error initializing event handlers: " + ex.Message);
            }
        }

        /// <summary>
        /// Hiding the window also ends it: once the view is hidden, disposal is queued for 100 ms
        /// later, and the next OpenFlagTracker builds a new window.
        /// </summary>
        protected override void View_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                // Don't dispose immediately to avoid crashes
                base.View_VisibleChanged(sender, e);
                
                // Schedule disposal shortly after instead of immediately
                if (view != null && !view.Visible && !_disposed)
                {
                    Timer disposeTimer = null;
                    // Disposal runs 100 ms later on the UI thread, not inside the visibility
                    // event.
                    disposeTimer = new Timer { Interval = 100 };
                    disposeTimer.Tick += (s, args) =>
                    {
                        try
                        {
                            // The conditions are checked again when the tick fires. A window made
                            // visible again within the 100 ms, or already disposed through
                            // CloseFlagTracker, is left alone.
                            if (view != null && !view.Visible && !_disposed)
                            {
                                Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginCore.WriteToChat("Error in delayed disposal: " + ex.Message);
                        }
                        finally
                        {
                            // The timer is disposed on its first tick whatever happened above, so
                            // it fires only once.
                            disposeTimer?.Dispose();
                        }
                    };
                    disposeTimer.Start();
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error in FlagTracker VisibleChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing while the window is hidden or the quest manager holds no quests, so the
        /// last drawn rows stay in place. Errors are dropped here without a chat message, unlike in
        /// the button handlers.
        /// </summary>
        private void OnQuestTimerUpdate(object sender, EventArgs e)
        {
            try
            {
                // Update quest list countdown timers
                if (view != null && view.Visible)
                {
                    // Update quests list if quest manager has data
                    if (PluginCore.questManager?.QuestList != null && PluginCore.questManager.QuestList.Count > 0)
                    {
                        PopulateQuestsList();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each refresh button reloads only its own part of data and redraws only its own tab. If
        /// the reload throws, the redraw is skipped, the tab keeps its previous rows and the error
        /// goes to chat.
        /// </summary>
        private void OnRefreshAugmentations(object sender, EventArgs e)
        {
            try
            {
                data.RefreshAugmentations();
                PopulateAugmentationsList();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error refreshing augmentations: " + ex.Message);
            }
        }

        private void OnRefreshLuminance(object sender, EventArgs e)
        {
            try
            {
                data.RefreshLuminanceAuras();
                PopulateLuminanceList();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error refreshing luminance auras: " + ex.Message);
            }
        }

        private void OnRefreshRecalls(object sender, EventArgs e)
        {
            try
            {
                data.RefreshRecallSpells();
                PopulateRecallsList();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error refreshing recall spells: " + ex.Message);
            }
        }

        private void OnRefreshCantrips(object sender, EventArgs e)
        {
            try
            {
                data.RefreshCantrips();
                PopulateCantripsList();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error refreshing cantrips: " + ex.Message);
            }
        }

        /// <summary>
        /// The same two-step refresh as RefreshQuestData, but bound to this window: it redraws now
        /// and again after 4 seconds. The delayed tick redraws this object directly instead of
        /// reading instance.
        /// </summary>
        private void OnRefreshQuests(object sender, EventArgs e)
        {
            try
            {
                if (PluginCore.questManager != null)
                {
                    // Immediate refresh
                    PluginCore.questManager.RefreshQuests();
                    
                    // Update the display
                    PopulateQuestsList();
                    
                    // Schedule delayed refresh to catch late-arriving data
                    Timer refreshTimer = null;
                    // Declared null first so the tick lambda can capture and dispose its own timer
                    // on the first tick, which makes it fire once.
                    refreshTimer = new Timer { Interval = 4000 };
                    refreshTimer.Tick += (s, args) =>
                    {
                        try
                        {
                            PopulateQuestsList();
                        }
                        catch (Exception ex)
                        {
                            PluginCore.WriteToChat("[MossyTracker] Refresh failed: " + ex.Message);
                        }
                        finally
                        {
                            refreshTimer?.Dispose();
                        }
                    };
                    refreshTimer.Start();
                }
                else
                {
                    PluginCore.WriteToChat("[MossyTracker] Quest manager not available");
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes text into one cell, and null text becomes an empty string. A missing column is
        /// skipped, and any other failure is swallowed too, such as a cell that is not a
        /// HudStaticText. This way filling a row never stops part way.
        /// </summary>
        private void SafeSetListText(HudList.HudListRowAccessor row, int columnIndex, string text)
        {
            try
            {
                if (row != null && columnIndex >= 0)
                {
                    try
                    {
                        var control = row[columnIndex];
                        if (control != null)
                        {
                            ((HudStaticText)control).Text = text ?? "";
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Column doesn't exist in XML, skip silently
                    }
                }
            }
            catch 
            {
                // Ignore all errors to prevent crashes
            }
        }

        /// <summary>
        /// Unlike SafeSetListText, this reports every failure to chat, including a missing column
        /// or a cell that is not a HudStaticText. The cell is indexed twice, once for the null test
        /// and once for the cast.
        /// </summary>
        private void SafeSetListColor(HudList.HudListRowAccessor row, int columnIndex, Color color)
        {
            try
            {
                if (row != null && columnIndex >= 0 && row[columnIndex] != null)
                {
                    ((HudStaticText)row[columnIndex]).TextColor = color;
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error setting list color at column {columnIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets an icon only when the cell is a HudPictureBox; a cell of any other type is left
        /// unchanged with no message. A missing column is skipped silently, and other errors go to
        /// chat.
        /// </summary>
        private void SafeSetListImage(HudList.HudListRowAccessor row, int columnIndex, int iconId)
        {
            try
            {
                if (row != null && columnIndex >= 0)
                {
                    try
                    {
                        var control = row[columnIndex];
                        if (control != null && control is HudPictureBox)
                        {
                            ((HudPictureBox)control).Image = iconId;
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Column doesn't exist in XML, skip silently
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error setting list image at column {columnIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps four recall category names to short bracket tags; any other category, including
        /// null, falls to the default "[?]".
        /// </summary>
        private string GetIconSymbol(string category)
        {
            switch (category)
            {
                case "Basic Recalls": return "[B]";
                case "Island Recalls": return "[I]";
                case "Town Recalls": return "[T]";
                case "Special Recalls": return "[S]";
                default: return "[?]";
            }
        }

        /// <summary>
        /// For a positive number of seconds, shows the two largest units and zero-pads the second.
        /// For example, 90061 gives "1d 01h", 3725 gives "1h 02m", 125 gives "2m 05s" and 45 gives
        /// "45s". Zero or any negative value gives "READY".
        /// </summary>
        private string FormatCountdown(long seconds)
        {
            if (seconds <= 0) return "READY";
            
            var timeSpan = TimeSpan.FromSeconds(seconds);
            if (timeSpan.TotalDays >= 1)
                return $"{(int)timeSpan.TotalDays}d {timeSpan.Hours:D2}h";
            else if (timeSpan.TotalHours >= 1)
                return $"{timeSpan.Hours}h {timeSpan.Minutes:D2}m";
            else if (timeSpan.TotalMinutes >= 1)
                return $"{timeSpan.Minutes}m {timeSpan.Seconds:D2}s";
            else
                return $"{timeSpan.Seconds}s";
        }

        /// <summary>
        /// Reloads everything and redraws all five tabs. Quest data is refreshed first, so the last
        /// call, PopulateQuestsList, reads fresh data. A failure in data.RefreshAll is caught on
        /// its own, so the lists are still redrawn from whatever data holds.
        /// </summary>
        private void RefreshAllData()
        {
            try
            {
                // Force refresh quest data first
                if (PluginCore.questManager != null)
                {
                    PluginCore.questManager.RefreshQuests();
                }
                
                if (data != null)
                {
                    try
                    {
                        data.RefreshAll();
                    }
                    catch (Exception ex)
                    {
                        PluginCore.WriteToChat("[MossyTracker] Data refresh failed: " + ex.Message);
                    }
                }
                
                // Populate all lists
                PopulateAugmentationsList();
                PopulateLuminanceList();
                PopulateRecallsList();
                PopulateCantripsList();
                PopulateQuestsList();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[MossyTracker] Refresh failed: " + ex.Message);
            }
        }

        private void PopulateAugmentationsList()
        {
            try
            {
                if (lstAugmentations == null) return;

                // Rows are cleared before the null check, so a missing data set replaces the old
                // rows with the placeholder.
                lstAugmentations.ClearRows();

                if (data?.AugmentationCategories == null)
                {
                    // Show placeholder
                    var noDataRow = lstAugmentations.AddRow();
                    SafeSetListText(noDataRow, 0, "No augmentation data available");
                    SafeSetListText(noDataRow, 1, "Click Refresh to load data");
                    SafeSetListText(noDataRow, 2, "");
                    SafeSetListText(noDataRow, 3, "");
                    return;
                }

                foreach (var category in data.AugmentationCategories)
                {
                    // Add category header row (spans columns)
                    var categoryRow = lstAugmentations.AddRow();
                    // Header rows fill column 0 and blank the other three, and they get no color.
                    SafeSetListText(categoryRow, 0, "--- " + category.Key + " ---");
                    SafeSetListText(categoryRow, 1, "");
                    SafeSetListText(categoryRow, 2, "");
                    SafeSetListText(categoryRow, 3, "");
                    
                    // Add all augmentations in this category
                    foreach (var aug in category.Value)
                    {
                        var row = lstAugmentations.AddRow();
                        
                        // Status display logic
                        string status;
                        // For example, CurrentValue 2 with Repeatable 5 shows "[2/5]" in yellow
                        // and CurrentValue 0 shows red. IsMaxed shows "[MAX]" in green whatever
                        // the counts.
                        if (aug.IsMaxed)
                        {
                            status = "[MAX]";
                        }
                        else
                        {
                            status = $"[{aug.CurrentValue}/{aug.Repeatable}]";
                        }
                        
                        // Set data in the 4 columns
                        SafeSetListText(row, 0, aug.Name);
                        SafeSetListText(row, 1, status);
                        SafeSetListText(row, 2, aug.Trainer);
                        SafeSetListText(row, 3, aug.Location);
                        
                        // Color coding based on completion
                        Color statusColor = Color.Red; // Not started
                        if (aug.IsMaxed)
                        {
                            statusColor = Color.Green; // Maxed
                        }
                        else if (aug.CurrentValue > 0)
                        {
                            statusColor = Color.Yellow; // In progress
                        }
                        
                        SafeSetListColor(row, 1, statusColor);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error populating augmentations list: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns before ClearRows when there is no data, so the tab keeps whatever rows it had.
        /// No placeholder is shown, unlike on the augmentation and recall tabs.
        /// </summary>
        private void PopulateLuminanceList()
        {
            try
            {
                if (lstLuminanceAuras == null || data?.LuminanceAuraCategories == null) return;

                lstLuminanceAuras.ClearRows();

                foreach (var category in data.LuminanceAuraCategories)
                {
                    var categoryRow = lstLuminanceAuras.AddRow();
                    SafeSetListText(categoryRow, 0, "--- " + category.Key + " ---");
                    SafeSetListText(categoryRow, 1, "");
                    SafeSetListText(categoryRow, 2, "");
                    
                    foreach (var aura in category.Value)
                    {
                        var row = lstLuminanceAuras.AddRow();
                        SafeSetListText(row, 0, aura.Name);
                        
                        string levelDisplay = $"{aura.CurrentValue}/{aura.Cap}";
                        SafeSetListText(row, 1, levelDisplay);
                        
                        // Source column - for Seer Auras, show quest flag; otherwise show category
                        string source = category.Key == "Seer Auras" && !string.IsNullOrEmpty(aura.QuestFlag) 
                            ? aura.QuestFlag 
                            : category.Key;
                        SafeSetListText(row, 2, source);
                        
                        Color levelColor = Color.Red;
                        // For example, CurrentValue 3 with Cap 5 shows "3/5" in yellow. A value at
                        // or above the cap is green, and 0 is red.
                        if (aura.CurrentValue >= aura.Cap)
                        {
                            levelColor = Color.Green;
                        }
                        else if (aura.CurrentValue > 0)
                        {
                            levelColor = Color.Yellow;
                        }
                        
                        SafeSetListColor(row, 1, levelColor);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error populating luminance list: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows one placeholder row with a fixed icon when there are no recall spells. Otherwise
        /// each spell gets its own icon in column 0 and a status in column 2: green "Known" or red
        /// "Unknown".
        /// </summary>
        private void PopulateRecallsList()
        {
            try
            {
                if (lstRecallSpells == null) return;

                lstRecallSpells.ClearRows();

                if (data?.RecallSpells == null)
                {
                    var noDataRow = lstRecallSpells.AddRow();
                    SafeSetListImage(noDataRow, 0, 0x6002D14);
                    SafeSetListText(noDataRow, 1, "No recall data available - Click Refresh");
                    SafeSetListText(noDataRow, 2, "Loading...");
                    return;
                }

                foreach (var recall in data.RecallSpells)
                {
                    var row = lstRecallSpells.AddRow();
                    SafeSetListImage(row, 0, recall.IconId);
                    SafeSetListText(row, 1, recall.Name);
                    
                    string status = recall.IsKnown ? "Known" : "Unknown";
                    SafeSetListText(row, 2, status);
                    
                    Color statusColor = recall.IsKnown ? Color.Green : Color.Red;
                    SafeSetListColor(row, 2, statusColor);
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error populating recalls list: " + ex.Message);
            }
        }

        /// <summary>
        /// Like the luminance tab, returns before clearing when there is no data, so old rows
        /// remain. Each category header shows a fixed icon.
        /// </summary>
        private void PopulateCantripsList()
        {
            try
            {
                if (lstCantrips == null || data?.Cantrips == null) return;

                lstCantrips.ClearRows();

                foreach (var category in data.Cantrips)
                {
                    // Add category header
                    var categoryRow = lstCantrips.AddRow();
                    SafeSetListImage(categoryRow, 0, 0x6002856);
                    SafeSetListText(categoryRow, 1, "--- " + category.Key + " ---");
                    SafeSetListText(categoryRow, 2, "");
                    
                    // Add cantrips in this category
                    foreach (var cantrip in category.Value)
                    {
                        var row = lstCantrips.AddRow();
                        SafeSetListImage(row, 0, cantrip.Value.ComputedIconId);
                        // cantrip.Key is the display name, and the value supplies the status text,
                        // its color and the computed icon.
                        SafeSetListText(row, 1, cantrip.Key);
                        SafeSetListText(row, 2, cantrip.Value.Value);
                        SafeSetListColor(row, 2, cantrip.Value.Color);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error populating cantrips list: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the quest tab from PluginCore.questManager on every call, including each
        /// 5-second tick. A header row is always added first, so the tab is never empty, even with
        /// no quests.
        /// </summary>
        private void PopulateQuestsList()
        {
            try
            {
                if (lstQuests == null) return;

                // Clear rows first
                lstQuests.ClearRows();

                // Add header row
                var headerRow = lstQuests.AddRow();
                SafeSetListText(headerRow, 0, "--- Quest Name ---");
                SafeSetListText(headerRow, 1, "Countdown");
                SafeSetListText(headerRow, 2, "Last Solved");
                SafeSetListText(headerRow, 3, "Cooldown");
                SafeSetListText(headerRow, 4, "Solves");

                // Ensure quest data is loaded
                if (PluginCore.questManager?.QuestList != null && PluginCore.questManager.QuestList.Count > 0)
                {
                    // One timestamp is taken for the whole pass, so every row's countdown and
                    // color agree.
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Quests that have reached a MaxSolves above zero are left out; MaxSolves of
                    // zero or less counts as unlimited. For example, Solves 3 with MaxSolves 3 is
                    // hidden, while Solves 3 with MaxSolves 0 is shown. Rows run from most solves
                    // down, and ties are ordered by friendly name.
                    var sortedQuests = PluginCore.questManager.QuestList
                        .Where(q => q.MaxSolves <= 0 || q.Solves < q.MaxSolves) // Filter out maxed quests
                        .OrderByDescending(q => q.Solves) // Sort by Solves descending first
                        .ThenBy(q => PluginCore.questManager.GetFriendlyQuestName(q.Id)); // Then by friendly name alphabetically
                    
                    foreach (var quest in sortedQuests)
                    {
                        var row = lstQuests.AddRow();
                        
                        // Use friendly quest name instead of raw quest ID
                        var friendlyName = PluginCore.questManager.GetFriendlyQuestName(quest.Id);
                        SafeSetListText(row, 0, friendlyName);
                        
                        // Countdown column with color coding
                        long countdown = quest.ExpireTime - now;
                        string countdownText = FormatCountdown(countdown);
                        SafeSetListText(row, 1, countdownText);
                        
                        // The last-solved and cooldown cells use the quest manager's own
                        // formatters, not FormatCountdown.
                        SafeSetListText(row, 2, PluginCore.questManager.FormatTimeStamp(quest.Timestamp));
                        SafeSetListText(row, 3, PluginCore.questManager.FormatSeconds(quest.Delta));
                        SafeSetListText(row, 4, quest.Solves.ToString());
                        
                        // Set white text for solves column
                        SafeSetListColor(row, 4, Color.White);
                        
                        // Color countdown based on status
                        if (quest.ExpireTime <= now)
                        {
                            SafeSetListColor(row, 1, Color.Green); // Ready
                        }
                        else
                        {
                            SafeSetListColor(row, 1, Color.Yellow); // Active
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("Error populating quests list: " + ex.Message);
            }
        }


        /// <summary>
        /// Also runs through the delayed hide path on the UI thread. _disposed is checked
        /// first so a second call does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                try
                {
                    // Cleared first, and only when it still points here, so a newer window is not
                    // forgotten and static refreshes stop reaching this one.
                    if (instance == this)
                    {
                        instance = null;
                    }

                    // Unsubscribe event handlers
                    if (btnRefreshAugs != null)
                        btnRefreshAugs.Hit -= OnRefreshAugmentations;
                        
                    if (btnRefreshLum != null)
                        btnRefreshLum.Hit -= OnRefreshLuminance;
                        
                    if (btnRefreshRecalls != null)
                        btnRefreshRecalls.Hit -= OnRefreshRecalls;
                        
                    if (btnRefreshCantrips != null)
                        btnRefreshCantrips.Hit -= OnRefreshCantrips;
                        
                    if (btnRefreshQuests != null)
                        btnRefreshQuests.Hit -= OnRefreshQuests;

                    // This window owns its data object, so the object is disposed along with it.
                    if (data != null)
                    {
                        data.Dispose();
                        data = null;
                    }

                    if (questUpdateTimer != null)
                    {
                        questUpdateTimer.Stop();
                        // The handler is removed before Dispose so the timer no longer holds a
                        // reference to this window.
                        questUpdateTimer.Tick -= OnQuestTimerUpdate;
                        questUpdateTimer.Dispose();
                        questUpdateTimer = null;
                    }

                    _disposed = true;
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat("Error disposing Flag Tracker: " + ex.Message);
                }
            }
            
            // Runs on every call that gets past the _disposed check, for both values of disposing.
            base.Dispose(disposing);
        }
    }
}
