using System;

namespace MosswartMassacre
{
    /// <summary>
    /// The session statistics that telemetry reports; PluginCore answers from its trackers.
    /// </summary>
    public interface IGameStats
    {
        int TotalKills { get; }
        double KillsPerHour { get; }
        int SessionDeaths { get; }
        int TotalDeaths { get; }
        int CachedPrismaticCount { get; }
        string CharTag { get; }
        DateTime StatsStartTime { get; }
    }
}
