using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;

/// <summary>
/// The process's memory figures, and the cleanup behind CB-Runtime.cleanup_memory.
/// </summary>
internal static class CbRuntimeMemory {
    internal static CbRuntimeMemorySnapshot Snapshot() {
        using (Process current = Process.GetCurrentProcess()) {
            return new CbRuntimeMemorySnapshot {
                WorkingSetBytes = current.WorkingSet64,
                PagedBytes = current.PagedMemorySize64,
                PrivateBytes = current.PrivateMemorySize64,
                PageFaultCount = ReadPageFaultCount()
            };
        }
    }

    /// <summary>
    /// Compacts the managed heap, large objects included, between two snapshots.
    /// </summary>
    internal static CbRuntimeMemoryCleanupResult CompactAndTrim() {
        CbRuntimeMemorySnapshot before = Snapshot();
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        return new CbRuntimeMemoryCleanupResult { Before = before, After = Snapshot() };
    }

    /// <summary>
    /// Minor plus major faults from /proc/self/stat; 0 where the platform has no such file.
    /// </summary>
    private static long ReadPageFaultCount() {
        try {
            string stat = File.ReadAllText("/proc/self/stat");
            // The fields after the parenthesised command name start with the state, field 3.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return long.Parse(fields[7], CultureInfo.InvariantCulture) + long.Parse(fields[9], CultureInfo.InvariantCulture);
        } catch (Exception) {
            return 0;
        }
    }
}

internal struct CbRuntimeMemorySnapshot {
    internal long WorkingSetBytes;
    internal long PagedBytes;
    internal long PrivateBytes;
    internal long PageFaultCount;
}

internal sealed class CbRuntimeMemoryCleanupResult {
    internal CbRuntimeMemorySnapshot Before;
    internal CbRuntimeMemorySnapshot After;
}
