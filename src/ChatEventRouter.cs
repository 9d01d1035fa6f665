using System;
using Decal.Adapter;

namespace MosswartMassacre
{
    /// <summary>
    /// Feeds each intercepted chat line to the kill and rare trackers and answers the allegiance
    /// report command.
    /// </summary>
    internal class ChatEventRouter
    {
        private readonly IPluginLogger _logger;
        private readonly KillTracker _killTracker;
        private RareTracker _rareTracker;
        private readonly Action<int> _onRareCountChanged;
        private readonly Action<string> _onAllegianceReport;

        /// <summary>
        /// The rare tracker can be swapped or set after construction, so every use checks it for
        /// null.
        /// </summary>
        internal void SetRareTracker(RareTracker rareTracker) { _rareTracker = rareTracker; }

        internal ChatEventRouter(
            IPluginLogger logger,
            KillTracker killTracker,
            RareTracker rareTracker,
            Action<int> onRareCountChanged,
            Action<string> onAllegianceReport)
        {
            _logger = logger;
            _killTracker = killTracker;
            _rareTracker = rareTracker;
            _onRareCountChanged = onRareCountChanged;
            _onAllegianceReport = onAllegianceReport;
        }

        /// <summary>Handles incoming chat messages for kill tracking, rare detection, and allegiance reporting.</summary>
        internal void OnChatText(object sender, ChatTextInterceptEventArgs e)
        {
            try
            {
                // Check for kill messages
                _killTracker.CheckForKill(e.Text);
                
                // Check for rare discoveries
                if (_rareTracker != null && _rareTracker.CheckForRare(e.Text, out string rareText))
                {
                    // Copies the rare count into the kill tracker so both report the same number
                    // after a find.
                    _killTracker.RareCount = _rareTracker.RareCount;
                    _onRareCountChanged?.Invoke(_rareTracker.RareCount);
                }

                // Check for allegiance report command
                if (e.Color == 18 && e.Text.EndsWith("!report\""))
                {
                    // The elapsed time is formatted as days.hours:minutes:seconds, so a session of
                    // 26 hours shows as 01.02:00:00.
                    TimeSpan spent = DateTime.Now - _killTracker.StatsStartTime;
                    string statsMessage = $"Total Kills: {_killTracker.TotalKills}, Kills per Hour: {_killTracker.KillsPerHour:F2}, Elapsed Time: {spent:dd\\.hh\\:mm\\:ss}, Rares Found: {_rareTracker?.RareCount ?? 0}";
                    _logger?.Log($"[Mosswart Massacre] Reporting to allegiance: {statsMessage}");
                    _onAllegianceReport?.Invoke(statsMessage);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed so one bad line does not stop chat
                // handling.
                _logger?.Log($"Error processing chat message: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles ALL chat messages and forwards them to the WebSocket stream.
        /// Always active, regardless of settings.
        /// </summary>
        internal static async void AllChatText(object sender, ChatTextInterceptEventArgs e)
        {
            try
            {
                var clean = NormalizeChatLine(e.Text);
                // The handler is async void, so a failed send is caught here; nothing else would
                // observe it.
                await WebSocket.SendChatTextAsync(e.Color, clean);
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"[WS] Chat send failed: {ex}");
            }
        }

        /// <summary>
        /// Strips &lt;Tell:IIDString:…:name&gt; wrappers (keeps just name) and
        /// collapses any run of 2+ spaces to a single space.
        /// Safe for single‑line chat input from Decal.
        /// </summary>
        private static string NormalizeChatLine(string raw)
        {
            // Null or empty text is returned unchanged, and no regex runs on it.
            if (string.IsNullOrEmpty(raw)) return raw;

            // 1) Remove &lt;Tell:…&gt; – keep the trailing display name
            string noTell = System.Text.RegularExpressions.Regex.Replace(
                                raw, @"<[^>]+>", "");

            // 2) Trim stray \r\n, then collapse multi‑spaces
            return System.Text.RegularExpressions.Regex.Replace(
                                noTell.TrimEnd('\r', '\n'), @"[ ]{2,}", " ");
        }
    }
}
