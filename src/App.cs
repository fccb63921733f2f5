using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Numerics;

/// <summary>
/// Underlying values are fixed explicitly, so changing a number changes stored or compared kinds.
/// </summary>
internal enum CbValueKind : Int32 { Null = 0, Integer = 1, Float = 2, Boolean = 3, String = 4, Array = 5 }
internal struct CbGpuRenderCommand { internal Int32 Kind, X1, Y1, X2, Y2; internal UInt32 Color; internal Int32 Width; }
internal struct CbGpuRenderOperation { internal Int32 Kind, Count, Frame; internal UInt32 ColorA, ColorB; internal Int32 ExplicitOffset; }
/// <summary>
/// Statement kinds use 1–15 and expression kinds start at 30, so the two groups can be told apart
/// by range.
/// </summary>
internal static class CbNodeKind
{
    internal const Byte Program = 1, Block = 2, Library = 3, Function = 4, Parameter = 5, VariableDeclaration = 6, ExpressionStatement = 7, If = 8, While = 9, For = 10, Return = 11, Break = 12, Continue = 13, TryCatch = 14, Save = 15,
    Literal = 30, Variable = 31, Array = 32, Index = 33, Call = 34, Unary = 35, Binary = 36, Assign = 37, Ternary = 38;
}
class LookupTables {
    internal static Dictionary<string, int> NameIndex;
}
/// <summary>
/// Flags enum: each profile option is a distinct bit, so options combine with bitwise OR and are
/// tested with HasFlag or a mask; None (0) means no options set.
/// </summary>
[Flags]
internal enum CbVmProfileFlags : UInt32
{
    None = 0,
    Small = 1 << 0,
    Ai = 1 << 1,
    Fps = 1 << 2,
    Compute = 1 << 3,
    Graphics = 1 << 4,
    Threaded = 1 << 5,
    LinkedRuntimes = 1 << 6,
    Uncapped = 1 << 7,
    UsageHigh = 1 << 8,
    GameIntro = 1 << 9,
    Chunky = 1 << 10
}
/// <summary>
/// The compiler's start: compile, check, decompile and pack.
/// </summary>
internal static class App
{
    /// <summary>
    /// Any of these words in Compile sets the target. If several appear, the last one wins.
    /// </summary>
    private static readonly string[] Targets = { "cba", "exe", "dll", "library" };
    /// <summary>
    /// Each word becomes a flag by dropping underscores and parsing case-insensitively, so
    /// "usage_high" parses as UsageHigh. LinkedRuntimes has no word here and cannot be set from the
    /// command line.
    /// </summary>
    private static readonly string[] ProfileWords = { "small", "ai", "fps", "compute", "graphics", "threaded", "usage_high", "uncapped", "game_intro", "chunky" };

    [STAThread]
    public static int Main(string[] args)
    {
        // Null or empty args give an empty command, which matches nothing and falls through to
        // Usage.
        string command = args != null && args.Length > 0 ? args[0] : "";
        try
        {
            // At least three arguments ensure that the input and output paths exist after the
            // command word.
            if (command == "compile" && args.Length >= 3) return Compile(args);
            if (command == "check" && args.Length == 2) return Check(args[1]);
            if (command == "decompile" && args.Length == 2)
            {
                Console.Write(RalnoTorVmCompiler.DecompilePackage(File.ReadAllBytes(args[1])));
                return 0;
            }
            if (command == "pack" && (args.Length == 3 || args.Length == 4)) return Pack(args[1], args[2], args.Length == 4 ? args[3] : null);
        }
        catch (Exception ex)
        {
            // Compile errors are handled inside Compile. Only other exceptions, such as a missing
            // input file, reach this handler and yield 1.
            Console.Error.WriteLine("RalnoTor Compiler failed.\r\n" + ex.Message);
            return 1;
        }
        return Usage();
    }

    /// <summary>
    /// The words between compile and the two paths stack in any order; the target defaults to cba.
    /// </summary>
    private static int Compile(string[] args)
    {
        string target = "cba";
        bool msi = false;
        var profile = CbVmExecutionProfile.Default();
        // The loop stops before the last two arguments, which are always the input and output. For
        // example, "compile exe threads 4 a.cbp out" has six args, so i runs from 1 to 3. At i=2,
        // "threads" reads 4 from i=3 and skips it.
        for (int i = 1; i < args.Length - 2; i++)
        {
            string word = args[i].ToLowerInvariant();
            int number;
            if (Array.IndexOf(Targets, word) >= 0) target = word;
            else if (word == "msi") msi = true;
            else if (Array.IndexOf(ProfileWords, word) >= 0) profile.Flags |= (CbVmProfileFlags)Enum.Parse(typeof(CbVmProfileFlags), word.Replace("_", ""), true);
            else if ((word == "max_memory" || word == "threads") && i + 1 < args.Length - 2 && int.TryParse(args[i + 1], out number) && number >= 0)
            {
                if (word == "max_memory") profile.MaxMemoryMb = number;
                else profile.ThreadCount = number;
                i++;
            }
            else return Usage();
        }
        string input = args[args.Length - 2];
        // Only the output is made absolute, so the printed path and the MSI step see a full path.
        // The source directory is taken from the input's full path.
        string output = Path.GetFullPath(args[args.Length - 1]);
        string source = File.ReadAllText(input);
        string sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(input));
        try
        {
            byte[] package = target == "library"
                ? RalnoTorVmCompiler.CompileLibraryPackage(source, profile, sourceDirectory)
                : RalnoTorVmCompiler.CompilePackage(source, profile, sourceDirectory);
            RalnoTorCompileOutput.WriteTarget(target, output, package);
        }
        catch (CbVmCompileException error)
        {
            Console.Error.WriteLine(error.Message);
            Console.Error.WriteLine();
            // After the compiler's message, the doctor report for the same source is printed,
            // tagged with exit code 10.
            Console.Error.Write(CbpDoctor.BuildReport("compile", 10, source));
            return 10;
        }
        // The MSI step runs only after the package was written. Its result is printed before the
        // output path.
        if (msi) Console.WriteLine(RalnoTorCompileOutput.TryWriteMsi(output));
        Console.WriteLine(output);
        return 0;
    }

    private static int Check(string input)
    {
        string source = File.ReadAllText(input);
        Console.Write(CbpDoctor.BuildDoctorText(source));
        // The source is analyzed twice: once for the printed text and once for the exit code. Any
        // finding gives 10.
        return CbpDoctor.Analyze(source).Count == 0 ? 0 : 10;
    }

    private static int Pack(string projectFolder, string outputFolder, string name)
    {
        // Protection is cleared before compiling and reapplied afterwards, so the build can
        // overwrite earlier outputs.
        RalnoTorGameResourcePack.ClearBuildProtection(outputFolder);
        RalnoTorGameResourcePack.CompileProject(projectFolder, outputFolder, name);
        RalnoTorGameResourcePack.ProtectBuildOutputs(outputFolder);
        // A blank or missing name falls back to "game" when the expected package path is rebuilt.
        string package = Path.Combine(outputFolder, "assets", RalnoTorGameResourcePack.SafeSegment(string.IsNullOrWhiteSpace(name) ? "game" : name) + ".resources.cb");
        if (!File.Exists(package))
        {
            Console.Error.WriteLine("RalnoTor Compiler found nothing to pack in " + projectFolder + ".");
            return 1;
        }
        Console.WriteLine(Path.GetFullPath(package));
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine(
            "RalnoTor Compiler\r\n" +
            "Usage: \"RalnoTor Compiler.exe\" compile [cba|exe|dll|library] [msi] [small|ai|fps|compute|graphics|threaded|usage_high|uncapped|game_intro|chunky ...] [max_memory MB] [threads N] input.cbp output\r\n" +
            "       \"RalnoTor Compiler.exe\" check input.cbp\r\n" +
            "       \"RalnoTor Compiler.exe\" decompile package.cba|library.cbl\r\n" +
            "       \"RalnoTor Compiler.exe\" pack projectFolder outputFolder [name]");
        // Usage returns 10, the same code as a compile error.
        return 10;
    }
}
