/*
 * Uploads the full inventory over the WebSocket in two ways. A login handler starts a one-shot
 * timer that uploads after Constants.LoginDelayMs, and ForceInventoryUpload uploads on demand and
 * reports the count to chat. Dispose removes the login handler and disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Mag.Shared;

namespace MosswartMassacre
{
    /// <summary>
    /// Uploads the character's whole inventory as one full_inventory message: once a few seconds
    /// after login, when the inventory has arrived, and whenever ForceInventoryUpload is called.
    /// </summary>
    internal class MossyInventory : IDisposable
    {
        private System.Timers.Timer _loginTimer;

        internal MossyInventory()
        {
            CoreManager.Current.CharacterFilter.LoginComplete += OnLoginComplete;
        }

        private void OnLoginComplete(object sender, EventArgs e)
        {
            // A System.Timers timer with AutoReset false fires once, on a thread-pool thread
            // rather than the game thread.
            _loginTimer = new System.Timers.Timer(Constants.LoginDelayMs) { AutoReset = false };
            _loginTimer.Elapsed += (s, args) => Upload();
            _loginTimer.Start();
        }

        internal void ForceInventoryUpload()
        {
            // Upload returns 0 silently when the WebSocket is disabled, so this check is what
            // tells the user why nothing was sent.
            if (!PluginCore.WebSocketEnabled)
            {
                PluginCore.WriteToChat("[INV] WebSocket is disabled; enable it with /mm ws enable");
                return;
            }
            int count = Upload();
            PluginCore.WriteToChat($"[INV] Sent {count} items");
        }

        /// <summary>Sends every carried item; nothing while the WebSocket is off.</summary>
        private int Upload()
        {
            if (!PluginCore.WebSocketEnabled) return 0;
            try
            {
                List<MyWorldObject> items = CoreManager.Current.WorldFilter.GetInventory()
                    .Select(MyWorldObjectCreator.Create)
                    .ToList();
                // The send is not awaited, so the count returned is the number of items gathered,
                // not confirmation that they arrived.
                _ = WebSocket.SendFullInventoryAsync(items);
                return items.Count;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[INV] Inventory upload failed: " + ex.Message);
                return 0;
            }
        }

        public void Dispose()
        {
            CoreManager.Current.CharacterFilter.LoginComplete -= OnLoginComplete;
            _loginTimer?.Dispose();
            _loginTimer = null;
        }
    }
}
