/*
 * Shows one window at a time. It lists this character and its vital-sharing peers, and a
 * one-second timer rebuilds the list while the window is open. Toggling, or hiding the window,
 * disposes it, which stops the timer and clears the single instance so the next toggle builds it
 * afresh.
 */
using System;
using VirindiViewService.Controls;

namespace MosswartMassacre.Views
{
    /// <summary>
    /// A small window listing this character and its vital-sharing peers with their health,
    /// stamina and mana, refreshed every second while it is open.
    /// </summary>
    internal class VitalSharingOverlayView : VVSBaseView
    {
        /// <summary>
        /// Holds the open window, or null when no window is open. Dispose clears it.
        /// </summary>
        private static VitalSharingOverlayView instance;

        private HudList lstVitals;
        private System.Windows.Forms.Timer refreshTimer;

        /// <summary>
        /// This passes no PluginCore, so the inherited core field stays null.
        /// </summary>
        private VitalSharingOverlayView() : base(null)
        {
        }

        /// <summary>Opens the window, or closes it when it is open.</summary>
        public static void ToggleWindow()
        {
            if (instance != null)
            {
                // The Dispose override sets instance to null, so the next toggle opens a new
                // window.
                instance.Dispose();
                return;
            }

            instance = new VitalSharingOverlayView();
            instance.CreateFromXMLResource("MosswartMassacre.ViewXML.vitalSharingOverlay.xml", true, true);
            // CreateFromXMLResource leaves view null when the layout resource is missing. Dropping
            // the instance here lets a later toggle try again.
            if (instance.view == null)
            {
                instance = null;
                return;
            }
            instance.lstVitals = instance.GetControl<HudList>("lstVitals");
            instance.Initialize();
            instance.view.Visible = true;
            // The list is filled right away, so it is not empty during the first second before the
            // timer fires.
            instance.Refresh();
            instance.refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The null check stops a tick that arrives after disposal from touching a closed
            // window.
            instance.refreshTimer.Tick += (s, e) => instance?.Refresh();
            instance.refreshTimer.Start();
        }

        private void Refresh()
        {
            if (lstVitals == null) return;
            // Each refresh clears the list and rebuilds every row from the current snapshots.
            lstVitals.ClearRows();
            // This character's row always comes first, and a null snapshot adds no row.
            AddRow(VitalSharingTracker.GetSelfSnapshot());
            foreach (var peer in VitalSharingTracker.GetPeerSnapshots())
                AddRow(peer);
        }

        private void AddRow(VitalSharingTracker.PeerSnapshot s)
        {
            if (s == null) return;
            // The layout's list must have at least four columns: name, health, stamina and mana.
            var row = lstVitals.AddRow();
            ((HudStaticText)row[0]).Text = s.CharacterName;
            ((HudStaticText)row[1]).Text = $"{s.CurrentHealth}/{s.MaxHealth}";
            ((HudStaticText)row[2]).Text = $"{s.CurrentStamina}/{s.MaxStamina}";
            ((HudStaticText)row[3]).Text = $"{s.CurrentMana}/{s.MaxMana}";
        }

        protected override void View_VisibleChanged(object sender, EventArgs e)
        {
            // Closing the window hides it, and this turns the close into a full dispose.
            if (view != null && !view.Visible) Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer?.Stop();
                refreshTimer?.Dispose();
                refreshTimer = null;
                // The instance is cleared only when it is this window, so an older window being
                // disposed cannot clear a newer one.
                if (instance == this) instance = null;
            }
            base.Dispose(disposing);
        }
    }
}
