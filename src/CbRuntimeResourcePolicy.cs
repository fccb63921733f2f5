using System;
using System.Diagnostics;

/// <summary>
/// Puts the guarded CPU and RAM budget on the process with what .NET offers on every platform.
/// </summary>
internal static class CbRuntimeResourcePolicy {
    internal static int HardwareThreadCount {
        get { return Environment.ProcessorCount; }
    }

    /// <summary>
    /// The threads the process may run on; the hardware thread count where the platform reports no
    /// affinity.
    /// </summary>
    internal static int CurrentAffinityThreadCount {
        get {
            try {
                using (Process current = Process.GetCurrentProcess()) {
                    ulong mask = unchecked((ulong)current.ProcessorAffinity.ToInt64());
                    int count = 0;
                    for (; mask != 0; mask &= mask - 1) count++;
                    return count > 0 ? count : HardwareThreadCount;
                }
            } catch (Exception) {
                return HardwareThreadCount;
            }
        }
    }

    /// <summary>
    /// Runs the process below normal priority on the guarded share of the hardware threads.
    /// </summary>
    internal static void ApplyCpuBudget() {
        int threads = Math.Max(1, HardwareThreadCount * CbVmExecutionProfile.Default().CpuUsageGoalPercent / 100);
        using (Process current = Process.GetCurrentProcess()) {
            try { current.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
            try { if (threads < 64) current.ProcessorAffinity = new IntPtr((1L << threads) - 1); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Caps the working set at the guarded RAM budget where the platform allows it.
    /// </summary>
    internal static void ApplyRamBudget() {
        long bytes = CbVmExecutionProfile.Default().EffectiveMaxMemoryMb * 1048576L;
        using (Process current = Process.GetCurrentProcess()) {
            try { current.MaxWorkingSet = new IntPtr(bytes); } catch (Exception) { }
        }
    }
}
