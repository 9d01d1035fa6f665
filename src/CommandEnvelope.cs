using Newtonsoft.Json;

namespace MosswartMassacre
{
    /// <summary>
    /// Envelope for inbound server commands.
    /// </summary>
    public class CommandEnvelope
    {
        /// <summary>
        /// Matched case-insensitively against the logged-in character name; commands for any other
        /// player are dropped by the receive loop.
        /// </summary>
        [JsonProperty("player_name")]
        public string PlayerName { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }
    }
}
