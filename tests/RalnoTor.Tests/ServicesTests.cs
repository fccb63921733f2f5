/*
 * These tests write packages into temp directories and launch the runtime in dry-run mode to check
 * exit codes and printed results. They also call the native validator directly to check its status
 * numbers. The remaining tests cover the math kernels, the tagged index query backends,
 * cleanup_memory and the effective limits derived from profile flags.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class ServicesTests
{
    /// <summary>
    /// Each call uses a fresh temp directory, writes the bytes as app.cba and runs the runtime with
    /// /dry-run.
    /// </summary>
    private static Cli.Result Launch(byte[] package)
    {
        var dir = Cli.TempDir();
        File.WriteAllBytes(Path.Combine(dir, "app.cba"), package);
        return Cli.Run(dir, Cli.Runtime, "", "/dry-run", "app.cba");
    }

    [Fact]
    public void RuntimeRefusesTruncatedOrAlteredPackages()
    {
        var package = RalnoTorVmCompiler.CompilePackage("println(1)");
        var truncated = new byte[package.Length - 1];
        Array.Copy(package, truncated, truncated.Length);
        var refused = Launch(truncated);
        // A package one byte short is refused with exit code 8, and that status is also printed to
        // stderr. Changing a single byte at offset 300 gives the same exit code.
        Assert.Equal(8, refused.Exit);
        Assert.Contains("RalnoTor Runtime refused to launch this file.\nValidation status: 8", refused.Err);
        package[300] = 7;
        Assert.Equal(8, Launch(package).Exit);
    }

    [Fact]
    public void RuntimeRunsU256AndCboutPackagesOfThePackBlobLayout()
    {
        // PackBlob is given an empty payload, then a few bytes are set directly at fixed offsets.
        // The dry run prints a root tag of 0x13 and the u256 result in decimal.
        var u256 = RalnoTorVmCompiler.PackBlob(new byte[0]);
        u256[384] = 0x13;
        u256[385] = 42;
        u256[416] = 1;
        var run = Launch(u256);
        Assert.Equal(0, run.Exit);
        Assert.Contains("Root tag: 0x13\n\nApp result u256\nDecimal: 452312848583266388373324160190187140051835877600158453279131187530910662698\n", run.Out);
        // A payload whose first line is CBOUT has the rest printed as-is after the verification
        // line.
        var output = Launch(RalnoTorVmCompiler.PackBlob(Encoding.UTF8.GetBytes("CBOUT\nplain text")));
        Assert.Equal(0, output.Exit);
        Assert.EndsWith("verified.\nplain text\n", output.Out);
    }

    [Fact]
    public void NativeValidationFollowsTheStatusTable()
    {
        var package = RalnoTorVmCompiler.PackBlob(Encoding.ASCII.GetBytes("payload"));
        // Status table as asserted: a valid package gives 0, a zero length gives 6, byte 4 set to
        // 1 gives 9, and an extra trailing byte or a changed byte at offset 304 gives 8.
        Assert.Equal(0, RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(package, (ulong)package.Length));
        Assert.Equal(6, RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(new byte[1], 0));
        var version = (byte[])package.Clone();
        version[4] = 1;
        Assert.Equal(9, RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(version, (ulong)version.Length));
        var longer = new byte[package.Length + 1];
        Array.Copy(package, longer, package.Length);
        Assert.Equal(8, RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(longer, (ulong)longer.Length));
        var record = (byte[])package.Clone();
        record[304]++;
        Assert.Equal(8, RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(record, (ulong)record.Length));
    }

    [Fact]
    public void NativeKernelMatchesOneThreadOfTheParallelKernel()
    {
        var source = "println(CB-Math.kernel(5000, 11))\nprintln(CB-Runtime.raw_kernel(5000, 11))\nprintln(CB-Math.kernel_parallel(5000, 11))\n";
        // The kernel, the raw runtime kernel and the parallel kernel must print the same nonzero
        // value for the same arguments under the default single-thread profile.
        var lines = Cli.Execute(source).Split('\n');
        Assert.Equal(lines[0], lines[1]);
        Assert.Equal(lines[0], lines[2]);
        Assert.NotEqual("0", lines[0]);
        var threads = new CbVmExecutionProfile { ThreadCount = 4 };
        var parallel = "println(CB-Math.kernel_parallel(2000000, 7))";
        // With 4 threads the parallel kernel must give the same output on two runs.
        Assert.Equal(Cli.Execute(parallel, "", threads), Cli.Execute(parallel, "", threads));
    }

    [Fact]
    public void TaggedIndexBackendsReturnTheSameTopRecords()
    {
        var dir = Cli.TempDir().Replace("\\", "/");
        // Four tagged records. For the query "red,blue,fast", gamma matches 3 tags and alpha
        // matches 2, so the top two are gamma then alpha. The default, CPU and GPU query paths
        // must agree. Repeating a query against the built index raises cache_hits, and score_tags
        // gives 1 for the red mask and 0 for the empty one.
        File.WriteAllText(Path.Combine(dir, "data.txt"), "alpha @TAG:red,fast\nbeta @TAG:blue\ngamma @TAG:red,blue,fast\ndelta @TAG:slow\n");
        var data = "\"" + dir + "/data.txt\", \"" + dir + "/data.idx\"";
        var source = "CB-GenerationOptimized.build_index(" + data + ")\n" +
            "println(CB-GenerationOptimized.query(" + data + ", \"red,blue,fast\", 2))\n" +
            "println(CB-GenerationOptimized.last_backend())\n" +
            "println(CB-GenerationOptimized.query_cpu(" + data + ", \"red,blue,fast\", 2))\n" +
            "println(CB-GenerationOptimized.query_gpu(" + data + ", \"red,blue,fast\", 2))\n" +
            "var hits = CB-GenerationOptimized.cache_hits()\n" +
            "println(CB-GenerationOptimized.query(" + data + ", \"blue\", 5))\n" +
            "println(CB-GenerationOptimized.cache_hits() > hits)\n" +
            "println(CB-GenerationOptimized.pick(" + data + ", \"blue\", 1))\n" +
            "println(CB-GPU.score_tags([CB-GenerationOptimized.tag_mask(\"red\"), 0], CB-GenerationOptimized.tag_mask(\"red\")))\n";
        Assert.Equal("[gamma @TAG:red,blue,fast, alpha @TAG:red,fast]\nralnotor-native-index\n[gamma @TAG:red,blue,fast, alpha @TAG:red,fast]\n[gamma @TAG:red,blue,fast, alpha @TAG:red,fast]\n[beta @TAG:blue, gamma @TAG:red,blue,fast]\ntrue\ngamma @TAG:red,blue,fast\n[1, 0]\n", Cli.Execute(source));
    }

    [Fact]
    public void CleanupMemoryReturnsItsEightNumbers()
    {
        // The result has 8 entries, and entries 0 and 5 must be positive.
        var values = Cli.Execute("var m = CB-Runtime.cleanup_memory()\nprintln(len(m))\nprintln(m[0] > 0 && m[5] > 0)\n");
        Assert.Equal("8\ntrue\n", values);
    }

    [Fact]
    public void ProfileRulesGiveTheEffectiveLimits()
    {
        // The default profile uses 1 thread, and the Threaded flag uses the hardware thread count.
        // Uncapped gives unlimited memory (0) unless MaxMemoryMb is set, and it targets 100% CPU.
        // UsageHigh raises the CPU goal and the loop limit to 1000000000000.
        Assert.True(CbVmExecutionProfile.Default().IsDefault);
        Assert.Equal(CbRuntimeResourcePolicy.HardwareThreadCount, new CbVmExecutionProfile { Flags = CbVmProfileFlags.Threaded }.EffectiveThreadCount);
        Assert.Equal(1, CbVmExecutionProfile.Default().EffectiveThreadCount);
        Assert.Equal(0, new CbVmExecutionProfile { Flags = CbVmProfileFlags.Uncapped }.EffectiveMaxMemoryMb);
        Assert.Equal(64, new CbVmExecutionProfile { Flags = CbVmProfileFlags.Uncapped, MaxMemoryMb = 64 }.EffectiveMaxMemoryMb);
        Assert.Equal(100, new CbVmExecutionProfile { Flags = CbVmProfileFlags.Uncapped }.CpuUsageGoalPercent);
        Assert.True(new CbVmExecutionProfile { Flags = CbVmProfileFlags.UsageHigh }.CpuUsageGoalPercent > CbVmExecutionProfile.Default().CpuUsageGoalPercent);
        Assert.Equal("1000000000000", Cli.Execute("println(CB-Runtime.loop_limit())", "", new CbVmExecutionProfile { Flags = CbVmProfileFlags.UsageHigh }).Trim());
    }
}
