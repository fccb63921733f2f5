/*
 * Checks the compiler and runtime end to end through their command lines, along with a few
 * in-process calls to the compile functions. Most tests use a fresh temp folder: they write a
 * source file, run a subcommand through Cli, and assert on the exit code, the output and the files
 * written. Hello reads a name from stdin and greets it, and several tests reuse it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class CompilerTests
{
    private const string Hello = "fn main() {\n    string name = input(\"Name? \")\n    println(\"Hello, \" + name + \"!\")\n}\n";

    [Fact]
    public void CompiledAppRunsInTheRuntime()
    {
        var dir = Cli.TempDir();
        var run = Cli.CompileAndRun(dir, Hello, "Ada\n");
        Assert.Equal(0, run.Exit);
        // input prints its prompt without a newline, so the prompt and the greeting share one
        // line.
        Assert.Contains("Name? Hello, Ada!", run.Out);
    }

    [Fact]
    public void ExeTargetRunsOnItsOwnWithTheBundledNativeLibrary()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "app.cbp"), Hello);
        var compiled = Cli.Compile(dir, "exe", "app.cbp", Path.Combine("out", "app.exe"));
        Assert.True(compiled.Exit == 0, compiled.Err);
        // The exe target puts the native library both beside the exe and in app.runtime\bin\x64,
        // the second folder AddSearchPath looks in.
        Assert.True(File.Exists(Path.Combine(dir, "out", "RalnoTor.dll")));
        Assert.True(File.Exists(Path.Combine(dir, "out", "app.runtime", "bin", "x64", "RalnoTor.dll")));
        Assert.True(File.Exists(Path.Combine(dir, "out", "app.dll")));
        // Runs in the out folder, with app.dll and the native library beside the exe.
        var run = Cli.Run(Path.Combine(dir, "out"), Path.Combine(dir, "out", "app.exe"), "Bo\n");
        Assert.Equal(0, run.Exit);
        Assert.Contains("Hello, Bo!", run.Out);
    }

    [Fact]
    public void DllTargetEndsWithThePackageMagicAndLength()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "app.cbp"), Hello);
        Assert.Equal(0, Cli.Compile(dir, "dll", "app.cbp", "module.dll").Exit);
        var bytes = File.ReadAllBytes(Path.Combine(dir, "module.dll"));
        var package = RalnoTorVmCompiler.CompilePackage(Hello);
        // A dll ends with a 12-byte trailer: the ASCII bytes CBDL, then the package length as an
        // Int64. The package itself sits just before the trailer, so a package of N bytes starts
        // at length - 12 - N.
        Assert.Equal("CBDL", Encoding.ASCII.GetString(bytes, bytes.Length - 12, 4));
        Assert.Equal(package.LongLength, BitConverter.ToInt64(bytes, bytes.Length - 8));
        // Matching a package built in process also shows that the same source compiles to the same
        // bytes.
        Assert.Equal(package, bytes.Skip(bytes.Length - 12 - package.Length).Take(package.Length).ToArray());
    }

    [Fact]
    public void AppCallsAFunctionOfACompiledLibraryBesideIt()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "lib.cbp"), "fn Shapes.area(w, h) { return w * h }\n");
        // The file is named CB-Shapes.cbl so that library CB-Shapes; in the app, compiled in the
        // same folder, finds it; 6 * 7 gives 42.
        Assert.Equal(0, Cli.Compile(dir, "library", "lib.cbp", "CB-Shapes.cbl").Exit);
        var run = Cli.CompileAndRun(dir, "library CB-Shapes;\nprintln(Shapes.area(6, 7))\n", "");
        Assert.Contains("42", run.Out);
    }

    [Fact]
    public void LibrarySourceWithStatementsIsRefused()
    {
        var error = Assert.Throws<CbVmCompileException>(() => RalnoTorVmCompiler.CompileLibraryPackage("println(1)\nfn f() { return 1 }\n", null, null));
        Assert.Equal("Line 1: Compiled .cbl libraries may contain library declarations and functions only. Move executable statements into an app fn main().", error.Message);
    }

    [Fact]
    public void SmallGivesADeflatedVersion4PackageThatStillRuns()
    {
        var dir = Cli.TempDir();
        var run = Cli.CompileAndRun(dir, "println(\"small \" + (2 + 3))\n", "", "small");
        Assert.Contains("small 5", run.Out);
        var payload = RalnoTorVmCompiler.UnpackBlob(File.ReadAllBytes(Path.Combine(dir, "app.cba")));
        // Byte 4 of the payload is 4 for this package, and the four bytes from offset 5 hold the
        // profile flags as a UInt32.
        Assert.Equal(4, payload[4]);
        Assert.Equal((uint)CbVmProfileFlags.Small, BitConverter.ToUInt32(payload, 5));
        CbVmExecutionProfile profile;
        RalnoTorVmRuntime.ReadExecutable(payload, out profile);
        // ReadExecutable must read the same flags back into a profile.
        Assert.True(profile.Small);
    }

    [Fact]
    public void StackedWordsSetTheProfileAndConflictsAreRefused()
    {
        var dir = Cli.TempDir();
        // The explicit threads 3 and max_memory 512 are what the program prints, as "3 512".
        var run = Cli.CompileAndRun(dir, "println(CB-Runtime.thread_count() + \" \" + CB-Runtime.ram_budget_mb())\n", "", "threads", "3", "max_memory", "512", "compute");
        Assert.Contains("3 512", run.Out);
        var refused = Cli.Compile(dir, "ai", "fps", "app.cbp", "x.cba");
        Assert.NotEqual(0, refused.Exit);
        Assert.Contains("The ai and fps subcommands cannot be stacked.", refused.Err);
        Assert.Contains("CB_ERR_SYNTAX (10)", refused.Err);
        // Small together with Chunky is also refused in process, as a compile exception.
        Assert.Throws<CbVmCompileException>(() => RalnoTorVmCompiler.CompilePackage("println(1)", new CbVmExecutionProfile { Flags = CbVmProfileFlags.Small | CbVmProfileFlags.Chunky }));
    }

    [Fact]
    public void MsiStackedWithExeRunsTheWixStandIn()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "app.cbp"), Hello);
        var compiled = Cli.Compile(dir, "exe", "msi", "app.cbp", Path.Combine("out", "app.exe"));
        var msi = Path.Combine(dir, "out", "app.msi");
        // The installer is written beside the exe, as app.msi.
        Assert.Contains("MSI: " + msi, compiled.Out);
        using (var archive = ZipFile.OpenRead(msi))
        {
            Assert.Contains("app.exe", archive.Entries.Select(e => e.FullName));
        }
        // Given a .cba path, TryWriteMsi returns this message instead of running the tool.
        Assert.Equal("MSI skipped: msi can only be stacked with compile exe.", RalnoTorCompileOutput.TryWriteMsi("app.cba"));
        // A rebuild keeps the UpgradeCode, so the new installer upgrades the one before it.
        var wxs = Path.Combine(dir, "out", "app.wxs");
        var first = File.ReadAllText(wxs);
        Assert.Contains("MSI: " + msi, Cli.Compile(dir, "exe", "msi", "app.cbp", Path.Combine("out", "app.exe")).Out);
        // Takes a fixed 52-character span that starts at UpgradeCode=, so two builds can be
        // compared on that attribute alone.
        Func<string, string> upgradeCode = text => text.Substring(text.IndexOf("UpgradeCode=", StringComparison.Ordinal), 52);
        Assert.Equal(upgradeCode(first), upgradeCode(File.ReadAllText(wxs)));
        // A failing tool that writes much error output is reported, not waited on for ever.
        var wix = Path.Combine(dir, "wix.exe");
        // A shell script named wix.exe writes 200000 'e' characters to stderr and exits with 1.
        // That much output would fill a pipe if stderr were not drained during the wait.
        File.WriteAllText(wix, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\nexit 1\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + wix + "\"").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the script's folder first on PATH makes TryWriteMsi run it. The finally block
        // restores the old PATH.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        try
        {
            var build = System.Threading.Tasks.Task.Run(() => RalnoTorCompileOutput.TryWriteMsi(Path.Combine(dir, "app.exe")));
            Assert.True(build.Wait(60000), "The build hung on the tool's output.");
            // The whole stderr text is carried into the result after "MSI failed: ".
            Assert.Equal("MSI failed: " + new string('e', 200000), build.Result);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void CheckAcceptsAGoodSourceAndReportsABadLine()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "good.cbp"), Hello);
        File.WriteAllText(Path.Combine(dir, "bad.cbp"), "println(1)\nvar x = (2 +\nprintln(x)");
        var good = Cli.Run(dir, Cli.Compiler, "", "check", "good.cbp");
        Assert.Equal(0, good.Exit);
        Assert.StartsWith("Checker passed.", good.Out);
        var bad = Cli.Run(dir, Cli.Compiler, "", "check", "bad.cbp");
        Assert.NotEqual(0, bad.Exit);
        Assert.Contains("Error on line 3: Expected ')'.\n  println(x)\n", bad.Out);
    }

    [Fact]
    public void UnknownFunctionIsACompileErrorWithItsLine()
    {
        var error = Assert.Throws<CbVmCompileException>(() => RalnoTorVmCompiler.CompilePackage("println(1)\nnope(2)\n"));
        Assert.Equal(2, error.Line);
        Assert.Equal("Line 2: Unknown function 'nope'. Check the spelling or add a function definition.", error.Message);
    }

    [Fact]
    public void DecompilePrintsTheTreeOfAnAppAndALibrary()
    {
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "app.cbp"), "var items = [1, 2]\nprintln(items[0] > 1 ? \"many\" : \"one\")\n");
        File.WriteAllText(Path.Combine(dir, "lib.cbp"), "fn twice(n) { return n * 2 }\n");
        Assert.Equal(0, Cli.Compile(dir, "app.cbp", "app.cba").Exit);
        Assert.Equal(0, Cli.Compile(dir, "library", "lib.cbp", "lib.cbl").Exit);
        var app = Cli.Run(dir, Cli.Compiler, "", "decompile", "app.cba").Out;
        Assert.Contains("# RalnoTor CBVM Disassembly", app);
        // The printout gives each node's kind with its text and extra fields, and indents children
        // two more spaces.
        Assert.Contains("  variable text=\"items\" extra=\"var\"\n    array\n", app);
        Assert.Contains("ternary", app);
        Assert.Contains("reference text=\"items\"", app);
        var library = Cli.Run(dir, Cli.Compiler, "", "decompile", "lib.cbl").Out;
        Assert.Contains("# RalnoTor CBLB Library Disassembly", library);
        Assert.Contains("function text=\"twice\"", library);
    }

    [Fact]
    public void PackWritesTheResourcePackageAndModelAssets()
    {
        var dir = Cli.TempDir();
        var project = Path.Combine(dir, "project");
        Directory.CreateDirectory(project);
        File.WriteAllText(Path.Combine(project, "notes.txt"), "hello");
        File.WriteAllText(Path.Combine(project, "ship.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        var packed = Cli.Run(dir, Cli.Compiler, "", "pack", "project", "dist", "My Game");
        Assert.Equal(0, packed.Exit);
        var package = Path.Combine(dir, "dist", "assets", "My_Game.resources.cb");
        // pack prints the full path of the package it wrote, and the space in My Game becomes an
        // underscore in the file name.
        Assert.Equal(Path.GetFullPath(package), packed.Out.Trim());
        var bytes = File.ReadAllBytes(package);
        Assert.Equal("CBRP", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(bytes, 8));
        // An .obj file also gives a model pair, ship.cb and ship.dll, under models.
        Assert.True(File.Exists(Path.Combine(dir, "dist", "models", "ship.cb")));
        Assert.True(File.Exists(Path.Combine(dir, "dist", "models", "ship.dll")));
    }

    [Fact]
    public void UnknownWordOrMissingPathPrintsTheUsage()
    {
        var dir = Cli.TempDir();
        var unknown = Cli.Compile(dir, "turbo", "a.cbp", "a.cba");
        Assert.NotEqual(0, unknown.Exit);
        // An unknown word makes compile print its usage to stderr and fail; check with no path
        // fails as well.
        Assert.Contains("Usage: \"RalnoTor Compiler.exe\" compile", unknown.Err);
        Assert.NotEqual(0, Cli.Run(dir, Cli.Compiler, "", "check").Exit);
    }
}
