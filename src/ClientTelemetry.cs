/*
 * Reports the current process's working-set memory, its handle count, and a CPU percentage sampled
 * over a short blocking wait.
 */
using System;
using System.Diagnostics;
using System.Threading;

public class ClientTelemetry
{
    private readonly Process _proc = Process.GetCurrentProcess();

    // Refresh drops the values the process object cached on its first read.
    public long MemoryBytes { get { _proc.Refresh(); return _proc.WorkingSet64; } }
    public int HandleCount  { get { _proc.Refresh(); return _proc.HandleCount; } }

    public float GetCpuUsage(int sampleMs = 500)
    {
        var cpu1 = _proc.TotalProcessorTime;
        var t1   = DateTime.UtcNow;
        Thread.Sleep(sampleMs);
        var cpu2 = _proc.TotalProcessorTime;
        var t2   = DateTime.UtcNow;
        // Wall time is multiplied by the core count, so 250 ms of CPU over a 500 ms sample on four
        // cores gives 250 / 2000 * 100 = 12.5, and the caller is blocked for sampleMs.
        double cpuMs   = (cpu2 - cpu1).TotalMilliseconds;
        double wallMs  = (t2 - t1).TotalMilliseconds * Environment.ProcessorCount;
        return (float)(cpuMs / wallMs * 100);      // 0‑100 %
    }
}
