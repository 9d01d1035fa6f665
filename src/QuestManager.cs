using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Decal.Adapter;

namespace MosswartMassacre
{
    /// <summary>
    /// Reads the character's quests: RefreshQuests asks the game with /myquests and each line it
    /// answers in the quest form becomes one entry.
    /// </summary>
    public class QuestManager : IDisposable
    {
        public class Quest
        {
            public string Id { get; set; }
            public int Solves { get; set; }
            public long Timestamp { get; set; }
            public string Description { get; set; }
            public int MaxSolves { get; set; }
            public long Delta { get; set; }
            /// <summary>Unix seconds when the quest can be done again: last solve plus delay.</summary>
            public long ExpireTime => Timestamp + Delta;
        }

        // <quest id> - <solves> solves (<unix time of last solve>)"<description>" <max solves> <delay seconds>
        private static readonly Regex QuestLine = new Regex(
            @"^(?<id>\S+) - (?<solves>\d+) solves \((?<time>\d+)\)""(?<desc>.*)"" (?<max>-?\d+) (?<delay>-?\d+)$",
            RegexOptions.Compiled);

        private static readonly Dictionary<string, string> FriendlyNames = new Dictionary<string, string>
        {
            { "stipendtimer_0812", "Overpower Stipend" },
            { "augmentationblankgemacquired", "Blank Augmentation Gem" },
            { "insatiableeaterjaw", "Insatiable Eater Jaw" },
        };

        private readonly object _lock = new object();
        private readonly List<Quest> _quests = new List<Quest>();
        private bool _disposed;

        public QuestManager()
        {
            CoreManager.Current.ChatBoxMessage += OnChatBoxMessage;
        }

        /// <summary>A copy of the quests read so far.</summary>
        public List<Quest> QuestList
        {
            get { lock (_lock) return new List<Quest>(_quests); }
        }

        /// <summary>Forgets the quests and asks the game for them again.</summary>
        public void RefreshQuests()
        {
            lock (_lock) _quests.Clear();
            CoreManager.Current.Actions.InvokeChatParser("/myquests");
        }

        private void OnChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
            var m = QuestLine.Match(e.Text.TrimEnd('\r', '\n'));
            if (!m.Success) return;
            var quest = new Quest
            {
                Id = m.Groups["id"].Value,
                Solves = int.Parse(m.Groups["solves"].Value, CultureInfo.InvariantCulture),
                Timestamp = long.Parse(m.Groups["time"].Value, CultureInfo.InvariantCulture),
                Description = m.Groups["desc"].Value,
                MaxSolves = int.Parse(m.Groups["max"].Value, CultureInfo.InvariantCulture),
                Delta = long.Parse(m.Groups["delay"].Value, CultureInfo.InvariantCulture),
            };
            lock (_lock)
            {
                _quests.RemoveAll(q => q.Id == quest.Id);
                _quests.Add(quest);
            }
        }

        /// <summary>A readable name for the priority quests; the id itself for others.</summary>
        public string GetFriendlyQuestName(string id)
        {
            return FriendlyNames.TryGetValue(id, out string name) ? name : id;
        }

        /// <summary>Unix seconds as local date and time.</summary>
        public string FormatTimeStamp(long unixSeconds)
        {
            if (unixSeconds <= 0) return "Never";
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>A length of time, for example "1d 2h 5m" or "45s".</summary>
        public string FormatSeconds(long seconds)
        {
            if (seconds <= 0) return "0s";
            var t = TimeSpan.FromSeconds(seconds);
            var parts = new List<string>();
            if (t.Days > 0) parts.Add($"{t.Days}d");
            if (t.Hours > 0) parts.Add($"{t.Hours}h");
            if (t.Minutes > 0) parts.Add($"{t.Minutes}m");
            if (t.Seconds > 0 && t.TotalHours < 1) parts.Add($"{t.Seconds}s");
            return string.Join(" ", parts);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CoreManager.Current.ChatBoxMessage -= OnChatBoxMessage;
        }
    }
}
