/*
 * Helps the tests reach the repository, its build output and its programs. Root is found once, by
 * climbing from the test binary's folder to the folder that holds RalnoTor.Programs.props. Build
 * and the two program paths are derived from Root. Run starts a program under mono, feeds it stdin
 * and captures both output streams. Compile and CompileAndRun add the compile word and file names
 * on top of Run, while Execute runs a package in this process with no child process. Tests in this
 * assembly do not run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built programs as a user does, and the compiler and VM in process.
/// </summary>
internal static class Cli
{
    internal static readonly string Root = FindRoot();
    internal static readonly string Build = Path.Combine(Root, "build");
    internal static readonly string Compiler = Path.Combine(Build, "RalnoTor Compiler.exe");
    internal static readonly string Runtime = Path.Combine(Build, "RalnoTor Runtime.exe");

    private static string FindRoot()
    {
        // Climbs one parent at a time; reaching the top of the file system without the props file
        // throws.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "RalnoTor.Programs.props"))) return dir.FullName;
        }
        throw new InvalidOperationException("The repository root was not found.");
    }

    internal static string TempDir()
    {
        // Each call gets a fresh GUID-named folder, so tests never see each other's files; nothing
        // here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "ralnotor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal sealed class Result
    {
        internal int Exit;
        internal string Out;
        internal string Err;
    }

    /// <summary>
    /// Runs a program under mono in dir, with the WiX stand-in on PATH.
    /// </summary>
    internal static Result Run(string dir, string exe, string stdin, params string[] args)
    {
        var arguments = "\"" + exe + "\"";
        // Each argument is wrapped in double quotes so paths with spaces stay whole. Quotes inside
        // an argument are not escaped.
        foreach (var arg in args) arguments += " \"" + arg + "\"";
        var psi = new ProcessStartInfo("mono", arguments)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The stubs wix folder goes first on PATH, so the msi step finds that wix before any
        // other.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "wix") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using (var process = Process.Start(psi))
        {
            // Stdin is written and closed before output is read, so a program that reads to end of
            // input does not block.
            process.StandardInput.Write(stdin ?? "");
            process.StandardInput.Close();
            // Stderr drains in the background while stdout is read to the end. That way neither
            // pipe can fill up and stall the child.
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Line endings are turned into \n, so assertions can use \n alone.
            return new Result { Exit = process.ExitCode, Out = stdout.Replace("\r\n", "\n"), Err = stderr.Result.Replace("\r\n", "\n") };
        }
    }

    internal static Result Compile(string dir, params string[] args)
    {
        var all = new string[args.Length + 1];
        all[0] = "compile";
        Array.Copy(args, 0, all, 1, args.Length);
        return Run(dir, Compiler, "", all);
    }

    /// <summary>
    /// Writes source to app.cbp in dir, compiles it with the words given and runs it with /dry-run.
    /// </summary>
    internal static Result CompileAndRun(string dir, string source, string stdin, params string[] words)
    {
        File.WriteAllText(Path.Combine(dir, "app.cbp"), source);
        var args = new string[words.Length + 2];
        Array.Copy(words, args, words.Length);
        // The words come first, then the source and output names, for example compile threads 3
        // app.cbp app.cba.
        args[words.Length] = "app.cbp";
        args[words.Length + 1] = "app.cba";
        var compiled = Compile(dir, args);
        Assert.True(compiled.Exit == 0, compiled.Err);
        return Run(dir, Runtime, stdin, "/dry-run", "app.cba");
    }

    /// <summary>
    /// Compiles source and runs its payload in this process as Program does after validation.
    /// </summary>
    internal static string Execute(string source, string stdin = "", CbVmExecutionProfile profile = null)
    {
        // Compiles to a package, unpacks its payload and hands it to the VM with stdin and stdout
        // kept in memory.
        var payload = RalnoTorVmCompiler.UnpackBlob(RalnoTorVmCompiler.CompilePackage(source, profile));
        var output = new StringWriter();
        RalnoTorVmRuntime.Execute(payload, new StringReader(stdin), output, true);
        return output.ToString().Replace("\r\n", "\n");
    }
}
