/*
 * Detects chat lines announcing that this character found a rare, then counts each one and reacts
 * to it. The reactions are an optional meta-state chat command, a delayed allegiance chat line
 * naming the item, and a WebSocket message.
 */
using System.Text.RegularExpressions;
using Decal.Adapter;

namespace MosswartMassacre
{
    internal class RareTracker
    {
        private readonly IPluginLogger _logger;
        private readonly string _characterName;
        internal int RareCount { get; set; } = 0;
        internal bool RareMetaEnabled { get; set; } = true;

        internal RareTracker(IPluginLogger logger)
        {
            _logger = logger;
            // The name is read once, at construction, and compared exactly, case included, with
            // the name in each message.
            _characterName = CoreManager.Current.CharacterFilter.Name;
        }

        /// <summary>Checks a chat message for rare discovery by the player. Triggers meta state and chat notification.</summary>
        internal bool CheckForRare(string text, out string rareText)
        {
            if (IsRareDiscoveryMessage(text, out rareText))
            {
                RareCount++;
                
                // Only trigger meta state if enabled
                if (RareMetaEnabled)
                {
                    PluginCore.Decal_DispatchOnChatCommand("/vt setmetastate loot_rare");
                }
                
                // The allegiance line is queued for later rather than sent here. The WebSocket
                // send runs whether or not the meta state is enabled.
                DelayedCommandManager.AddDelayedCommand($"/a {rareText}", 3000);
                WebSocket.SendRareAsync(rareText);
                return true;
            }
            return false;
        }

        /// <summary>Toggles rare meta state recording on or off.</summary>
        internal void ToggleRareMeta()
        {
            // Flips the persisted setting and copies it into this property, so both agree after a
            // toggle. Before any toggle, this property keeps its own default of true.
            PluginSettings.Instance.RareMetaEnabled = !PluginSettings.Instance.RareMetaEnabled;
            RareMetaEnabled = PluginSettings.Instance.RareMetaEnabled;
        }

        private bool IsRareDiscoveryMessage(string text, out string rareTextOnly)
        {
            rareTextOnly = null;

            // The name allows only letters, apostrophes and spaces, and the item runs to the final
            // "!". So "Hero has discovered the Staff of Lore!" gives name "Hero" and item "Staff
            // of Lore".
            string pattern = @"^(?<name>['A-Za-z ]+)\shas discovered the (?<item>.*?)!$";
            Match match = Regex.Match(text, pattern);
            if (match.Success && match.Groups["name"].Value == _characterName)
            {
                rareTextOnly = match.Groups["item"].Value;
                return true;
            }
            return false;
        }
    }
}
