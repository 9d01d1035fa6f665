/*
 * While started, sends a countdown every 30 seconds for each of three fixed quests in the quest
 * manager's list to the WebSocket. Each tick first checks that the WebSocket is enabled and that
 * quest data exists. It keeps one entry per matching quest ID and turns its expiry time into
 * remaining seconds and then short text. Each send is handed to a background task. Start and Stop
 * own the timer, and verbose logging reports each step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace MosswartMassacre
{
    internal class QuestStreamingService
    {
        private readonly IPluginLogger _logger;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimerElapsed runs off
        /// the game thread.
        /// </summary>
        private System.Timers.Timer _timer;

        internal QuestStreamingService(IPluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>Starts the quest streaming timer on a 30-second interval.</summary>
        internal void Start()
        {
            _timer = new System.Timers.Timer(Constants.QuestStreamingIntervalMs);
            _timer.Elapsed += OnTimerElapsed;
            // AutoReset keeps the timer firing every interval until Stop.
            _timer.AutoReset = true;
            _timer.Start();
        }

        /// <summary>Stops and disposes the quest streaming timer.</summary>
        internal void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                // The handler is detached before Dispose. The field is then cleared, so IsRunning
                // reads false and a repeated Stop does nothing.
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        internal bool IsRunning => _timer != null && _timer.Enabled;

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (PluginSettings.Instance?.VerboseLogging == true)
                {
                    _logger?.Log("[QUEST-STREAM] Timer fired, checking conditions...");
                }

                if (!PluginCore.WebSocketEnabled)
                {
                    if (PluginSettings.Instance?.VerboseLogging == true)
                    {
                        _logger?.Log("[QUEST-STREAM] WebSocket not enabled, skipping");
                    }
                    return;
                }

                var questManager = PluginCore.questManager;
                if (questManager?.QuestList == null || questManager.QuestList.Count == 0)
                {
                    if (PluginSettings.Instance?.VerboseLogging == true)
                    {
                        _logger?.Log($"[QUEST-STREAM] No quest data available (null: {questManager?.QuestList == null}, count: {questManager?.QuestList?.Count ?? 0})");
                    }
                    return;
                }

                // Get current Unix timestamp
                long currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Filter for Overpower and Augmentation quests only
                var priorityQuests = questManager.QuestList
                    .Where(q => IsHighPriorityQuest(q.Id))
                    .GroupBy(q => q.Id)
                    .Select(g => g.First())
                    .ToList();

                // The count is taken after grouping by ID, so duplicate list entries for one quest
                // send a single countdown.
                if (PluginSettings.Instance?.VerboseLogging == true)
                {
                    _logger?.Log($"[QUEST-STREAM] Found {priorityQuests.Count} priority quests to stream");
                }

                // Send each priority quest individually to WebSocket
                foreach (var quest in priorityQuests)
                {
                    // Each quest has its own try, so a failure naming or formatting one quest is
                    // logged and the rest are still sent.
                    try
                    {
                        string friendlyName = questManager.GetFriendlyQuestName(quest.Id);
                        // Both values are Unix seconds. An expiry 90 seconds ahead gives 90, and a
                        // past expiry gives a negative value that formats as READY.
                        long remainingSeconds = quest.ExpireTime - currentTime;
                        string countdown = FormatCountdown(remainingSeconds);

                        // The send is started with Task.Run and not awaited, so the loop moves on
                        // without waiting for the WebSocket.
                        if (PluginSettings.Instance?.VerboseLogging == true)
                        {
                            _logger?.Log($"[QUEST-STREAM] Sending: {friendlyName} - {countdown}");
                        }

                        // Fire and forget async call
                        _ = Task.Run(() => WebSocket.SendQuestDataAsync(friendlyName, countdown));
                    }
                    catch (Exception ex)
                    {
                        _logger?.Log($"[QUEST-STREAM] Error streaming quest {quest.Id}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"[QUEST-STREAM] Error in timer handler: {ex.Message}");
            }
        }

        /// <summary>Checks if the given quest ID is a high-priority quest (Overpower, Augmentation, or Insatiable).</summary>
        internal static bool IsHighPriorityQuest(string questId)
        {
            // Uses exact, case-sensitive comparison against three IDs; null or any other ID
            // returns false.
            return questId == "stipendtimer_0812" ||
                   questId == "augmentationblankgemacquired" ||
                   questId == "insatiableeaterjaw";
        }

        /// <summary>Formats seconds remaining into a human-readable countdown string.</summary>
        internal static string FormatCountdown(long seconds)
        {
            // Zero or a negative count means the expiry has already passed.
            if (seconds <= 0)
            {
                return "READY";
            }

            // Only the two largest units are shown: 90061 seconds gives "1d 01h", 3725 gives "1h
            // 02m", 125 gives "2m 05s" and 45 gives "45s".
            TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
            if (timeSpan.TotalDays >= 1)
            {
                // The cast truncates TotalDays, so 47 hours shows as "1d 23h".
                return $"{(int)timeSpan.TotalDays}d {timeSpan.Hours:D2}h";
            }
            else if (timeSpan.TotalHours >= 1)
            {
                return $"{timeSpan.Hours}h {timeSpan.Minutes:D2}m";
            }
            else if (timeSpan.TotalMinutes >= 1)
            {
                return $"{timeSpan.Minutes}m {timeSpan.Seconds:D2}s";
            }
            else
            {
                return $"{timeSpan.Seconds}s";
            }
        }
    }
}
