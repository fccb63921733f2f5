using System;

/// <summary>
/// The execution profile a package is compiled with: the subcommand flags, and the max_memory and
/// threads settings (0 = not set).
/// </summary>
internal sealed class CbVmExecutionProfile
{
    // RAM cap in MB of a guarded package that sets no max_memory.
    private const int GuardedMaxMemoryMb = 4096;
    // Share of the machine's hardware threads that a guarded package aims to use.
    private const int GuardedCpuUsageGoalPercent = 75;
    // The same for a usage_high package.
    private const int UsageHighCpuUsageGoalPercent = 95;

    internal CbVmProfileFlags Flags;
    internal int MaxMemoryMb;
    internal int ThreadCount;

    internal static CbVmExecutionProfile Default()
    {
        return new CbVmExecutionProfile();
    }

    internal bool IsDefault { get { return Flags == CbVmProfileFlags.None && MaxMemoryMb == 0 && ThreadCount == 0; } }
    internal bool Small { get { return Has(CbVmProfileFlags.Small); } }
    internal bool Ai { get { return Has(CbVmProfileFlags.Ai); } }
    internal bool Fps { get { return Has(CbVmProfileFlags.Fps); } }
    internal bool Compute { get { return Has(CbVmProfileFlags.Compute); } }
    internal bool Graphics { get { return Has(CbVmProfileFlags.Graphics); } }
    internal bool Threaded { get { return Has(CbVmProfileFlags.Threaded); } }
    internal bool LinkedRuntimes { get { return Has(CbVmProfileFlags.LinkedRuntimes); } }
    internal bool Uncapped { get { return Has(CbVmProfileFlags.Uncapped); } }
    internal bool UsageHigh { get { return Has(CbVmProfileFlags.UsageHigh); } }
    internal bool GameIntro { get { return Has(CbVmProfileFlags.GameIntro); } }
    internal bool Chunky { get { return Has(CbVmProfileFlags.Chunky); } }

    internal int EffectiveThreadCount
    {
        get { return ThreadCount > 0 ? ThreadCount : Threaded ? CbRuntimeResourcePolicy.HardwareThreadCount : 1; }
    }

    /// <summary>
    /// 0 means no cap.
    /// </summary>
    internal int EffectiveMaxMemoryMb
    {
        get { return MaxMemoryMb > 0 ? MaxMemoryMb : Uncapped ? 0 : GuardedMaxMemoryMb; }
    }

    internal int CpuUsageGoalPercent
    {
        get { return Uncapped ? 100 : UsageHigh ? UsageHighCpuUsageGoalPercent : GuardedCpuUsageGoalPercent; }
    }

    private bool Has(CbVmProfileFlags flag)
    {
        return (Flags & flag) == flag;
    }
}
