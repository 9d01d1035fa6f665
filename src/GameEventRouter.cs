/*
 * Sorts incoming server messages for character stats. Game-event messages are routed by their
 * event sub-type to the matching CharacterStats parser, and Int64 property updates go straight to
 * their own parser.
 */
using System;
using Decal.Adapter;

namespace MosswartMassacre
{
    internal class GameEventRouter
    {
        private readonly IPluginLogger _logger;

        internal GameEventRouter(IPluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>Handles game server dispatch events for character stats processing.</summary>
        internal void OnServerDispatch(object sender, NetworkMessageEventArgs e)
        {
            // A bad message or a parser failure is caught and logged by its message text only, so
            // the handler keeps working for later messages.
            try
            {
                if (e.Message.Type == Constants.GameEventMessageType)
                {
                    // Game-event messages with any other sub-type fall through every branch and
                    // are ignored.
                    int eventType = (int)e.Message["event"];

                    if (eventType == Constants.AllegianceInfoEvent)
                    {
                        CharacterStats.ProcessAllegianceInfoMessage(e);
                    }
                    else if (eventType == Constants.LoginCharacterEvent)
                    {
                        CharacterStats.ProcessCharacterPropertyData(e);
                    }
                    else if (eventType == Constants.TitlesListEvent)
                    {
                        CharacterStats.ProcessTitlesMessage(e);
                    }
                    else if (eventType == Constants.SetTitleEvent)
                    {
                        CharacterStats.ProcessSetTitleMessage(e);
                    }
                }
                else if (e.Message.Type == Constants.PrivateUpdatePropertyInt64)
                {
                    CharacterStats.ProcessPropertyInt64Update(e);
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] ServerDispatch error: {ex.Message}");
            }
        }
    }
}
