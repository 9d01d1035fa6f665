/*
 * Counts kills for a stats session by matching each chat line given to CheckForKill against fixed
 * death-message patterns. It derives kills per five minutes and per hour from the time since the
 * session start. Start runs a one-second timer that pushes elapsed time and those three figures
 * through the constructor callbacks, and each detected kill pushes them at once. OnDeath counts
 * session deaths, total deaths and the rare count are set from outside, and RestartStats begins a
 * new session.
 */
using System;
using System.Text.RegularExpressions;

namespace MosswartMassacre
{
    internal class KillTracker
    {
        private readonly IPluginLogger _logger;
        private int _totalKills = 0;
        /// <summary>
        /// Both timestamps start at construction. Until RestartStats runs, the rates measure from
        /// when the tracker was created, and LastKillTime reads the construction time before any
        /// kill.
        /// </summary>
        private DateTime _lastKillTime = DateTime.Now;
        private DateTime _statsStartTime = DateTime.Now;
        /// <summary>
        /// Kill and rate fields are written by the timer and the chat handler, both on the game
        /// thread, so they need no locking.
        /// </summary>
        private double _killsPer5Min = 0;
        private double _killsPerHour = 0;
        private int _sessionDeaths = 0; // Deaths this session
        private int _totalDeaths = 0; // Total deaths from character stats
        private System.Windows.Forms.Timer _updateTimer;
        /// <summary>
        /// Receives total kills, kills per five minutes and kills per hour, in that order.
        /// </summary>
        private readonly Action<int, double, double> _onStatsUpdated;
        private readonly Action<TimeSpan> _onElapsedUpdated;

        internal int TotalKills => _totalKills;
        internal double KillsPerHour => _killsPerHour;
        internal double KillsPer5Min => _killsPer5Min;
        internal int SessionDeaths => _sessionDeaths;
        internal int TotalDeaths => _totalDeaths;
        /// <summary>
        /// A plain settable value; this class only zeroes it in RestartStats.
        /// </summary>
        internal int RareCount { get; set; } = 0;
        internal DateTime StatsStartTime => _statsStartTime;
        internal DateTime LastKillTime => _lastKillTime;

        internal KillTracker(IPluginLogger logger, Action<int, double, double> onStatsUpdated, Action<TimeSpan> onElapsedUpdated)
        {
            _logger = logger;
            _onStatsUpdated = onStatsUpdated;
            _onElapsedUpdated = onElapsedUpdated;
        }

        /// <summary>
        /// Each pattern is anchored with ^ and $, so the whole chat line must match one of these
        /// phrasings. The targetname group is captured but nothing here reads it.
        /// </summary>
        private static readonly string[] KillPatterns = new string[]
        {
            @"^You flatten (?<targetname>.+)'s body with the force of your assault!$",
            @"^You bring (?<targetname>.+) to a fiery end!$",
            @"^You beat (?<targetname>.+) to a lifeless pulp!$",
            @"^You smite (?<targetname>.+) mightily!$",
            @"^You obliterate (?<targetname>.+)!$",
            @"^You run (?<targetname>.+) through!$",
            @"^You reduce (?<targetname>.+) to a sizzling, oozing mass!$",
            @"^You knock (?<targetname>.+) into next Morningthaw!$",
            @"^You split (?<targetname>.+) apart!$",
            @"^You cleave (?<targetname>.+) in twain!$",
            @"^You slay (?<targetname>.+) viciously enough to impart death several times over!$",
            @"^You reduce (?<targetname>.+) to a drained, twisted corpse!$",
            @"^Your killing blow nearly turns (?<targetname>.+) inside-out!$",
            @"^Your attack stops (?<targetname>.+) cold!$",
            @"^Your lightning coruscates over (?<targetname>.+)'s mortal remains!$",
            @"^Your assault sends (?<targetname>.+) to an icy death!$",
            @"^You killed (?<targetname>.+)!$",
            @"^The thunder of crushing (?<targetname>.+) is followed by the deafening silence of death!$",
            @"^The deadly force of your attack is so strong that (?<targetname>.+)'s ancestors feel it!$",
            @"^(?<targetname>.+)'s seared corpse smolders before you!$",
            @"^(?<targetname>.+) is reduced to cinders!$",
            @"^(?<targetname>.+) is shattered by your assault!$",
            @"^(?<targetname>.+) catches your attack, with dire consequences!$",
            @"^(?<targetname>.+) is utterly destroyed by your attack!$",
            @"^(?<targetname>.+) suffers a frozen fate!$",
            @"^(?<targetname>.+)'s perforated corpse falls before you!$",
            @"^(?<targetname>.+) is fatally punctured!$",
            @"^(?<targetname>.+)'s death is preceded by a sharp, stabbing pain!$",
            @"^(?<targetname>.+) is torn to ribbons by your assault!$",
            @"^(?<targetname>.+) is liquified by your attack!$",
            @"^(?<targetname>.+)'s last strength dissolves before you!$",
            @"^Electricity tears (?<targetname>.+) apart!$",
            @"^Blistered by lightning, (?<targetname>.+) falls!$",
            @"^(?<targetname>.+)'s last strength withers before you!$",
            @"^(?<targetname>.+) is dessicated by your attack!$",
            @"^(?<targetname>.+) is incinerated by your assault!$"
        };

        /// <summary>Starts the kill tracking timer that updates stats every second.</summary>
        internal void Start()
        {
            // A Forms timer made on the game thread ticks every second there, so a tick never runs
            // beside the chat handler or a reset.
            _updateTimer = new System.Windows.Forms.Timer { Interval = Constants.StatsUpdateIntervalMs };
            _updateTimer.Tick += UpdateStats;
            _updateTimer.Start();
        }

        /// <summary>Stops and disposes the kill tracking timer.</summary>
        internal void Stop()
        {
            // Clearing the field makes a second Stop do nothing.
            if (_updateTimer != null)
            {
                _updateTimer.Stop();
                _updateTimer.Dispose();
                _updateTimer = null;
            }
        }

        /// <summary>Checks a chat message for kill patterns. Returns true if a kill was detected.</summary>
        internal bool CheckForKill(string text)
        {
            // A line counts as at most one kill. Rates are recomputed at once, so the callback
            // shows the new total without waiting for the next tick.
            if (IsKilledByMeMessage(text))
            {
                _totalKills++;
                _lastKillTime = DateTime.Now;
                CalculateKillsPerInterval();
                _onStatsUpdated?.Invoke(_totalKills, _killsPer5Min, _killsPerHour);
                return true;
            }
            return false;
        }

        /// <summary>Records a player death for session tracking.</summary>
        internal void OnDeath()
        {
            _sessionDeaths++;
        }

        /// <summary>Sets the total deaths count from character stats.</summary>
        internal void SetTotalDeaths(int totalDeaths)
        {
            _totalDeaths = totalDeaths;
        }

        /// <summary>Resets all kill, death, and rare counters for a fresh session.</summary>
        internal void RestartStats()
        {
            // _lastKillTime and _totalDeaths keep their values. The callback below is raised so
            // listeners see zeros before the next tick.
            _totalKills = 0;
            RareCount = 0;
            _sessionDeaths = 0; // Reset session deaths only, not total deaths
            _statsStartTime = DateTime.Now;
            _killsPer5Min = 0;
            _killsPerHour = 0;
            // The log reads the counters after the reset, so it always reports zero session
            // deaths.
            _logger?.Log($"Stats have been reset. Session deaths: {_sessionDeaths}, Total deaths: {_totalDeaths}");
            _onStatsUpdated?.Invoke(_totalKills, _killsPer5Min, _killsPerHour);
        }

        private void UpdateStats(object sender, EventArgs e)
        {
            try
            {
                // Elapsed time is pushed before the rates are recomputed and pushed.
                TimeSpan timeSpan = DateTime.Now - _statsStartTime;
                _onElapsedUpdated?.Invoke(timeSpan);
                
                // Update kills per interval calculations
                CalculateKillsPerInterval();
                _onStatsUpdated?.Invoke(_totalKills, _killsPer5Min, _killsPerHour);
            }
            catch (Exception ex)
            {
                // Failures, including ones thrown by the callbacks, are logged and the timer keeps
                // ticking.
                _logger?.Log("Error updating stats: " + ex.Message);
            }
        }

        private void CalculateKillsPerInterval()
        {
            // For example, 30 kills after 12 minutes is 2.5 a minute, which gives 12.5 per five
            // minutes and 150 per hour.
            double timeElapsedMinutes = (DateTime.Now - _statsStartTime).TotalMinutes;
            // With no elapsed time the previous rates are kept instead of dividing by zero. Right
            // after RestartStats those rates are 0.
            if (timeElapsedMinutes > 0)
            {
                _killsPer5Min = (_totalKills / timeElapsedMinutes) * 5;
                _killsPerHour = (_totalKills / timeElapsedMinutes) * 60;
            }
        }

        private bool IsKilledByMeMessage(string text)
        {
            // Patterns are tried in order, and the first match ends the search.
            foreach (string pattern in KillPatterns)
            {
                if (Regex.IsMatch(text, pattern))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
