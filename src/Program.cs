/*
 * Launches a package file named on the command line or, if none is given, a package appended to
 * this executable. Run parses the flags and loads the bytes. It has the native library validate
 * the whole buffer, then reads the root entry's payload offset and length from fixed header
 * fields. After the intro screen, the first payload byte picks a path: a 256-bit value printed to
 * the console, an inline payload run by the VM or tagged as UI or text, or a plain summary. Exit
 * codes are 10 for usage, the validation status if nonzero, 8 for any exception, otherwise 0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Root payload tag for a value made of the tag byte followed by 32 value bytes.
    /// </summary>
    private const byte TagU256 = 0x13;
    /// <summary>
    /// Root payload tag for a length-prefixed inline byte payload, handled by
    /// TryLaunchInlinePayload.
    /// </summary>
    private const byte TagBytesInline = 0x32;
    /// <summary>
    /// Four-byte marker that starts the 12-byte footer TryReadEmbeddedPackage looks for at the end
    /// of the executable.
    /// </summary>
    private static readonly byte[] EmbeddedExeMagic = Encoding.ASCII.GetBytes("CBEX");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        return Run(args);
    }

    private static int Run(string[] args)
    {
        // Failures here are swallowed, so profiling never blocks a launch.
        StartRuntimeProfileOptimization();
        // Runs before the first call into RalnoTorRuntimeNative below.
        RalnoTorRuntimeNative.AddSearchPath();
        var wait = false;
        var dryRun = false;
        string path = null;
        byte[] embeddedPackage = null;
        var hasEmbeddedPackage = false;

        // Flags match case-insensitively in either the slash or double-dash form. The first other
        // argument becomes the path, later ones are ignored, and a null args array is treated as
        // empty.
        for (var i = 0; args != null && i < args.Length; i++)
        {
            if (String.Equals(args[i], "/wait", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(args[i], "--wait", StringComparison.OrdinalIgnoreCase))
            {
                wait = true;
            }
            else if (String.Equals(args[i], "/dry-run", StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(args[i], "--dry-run", StringComparison.OrdinalIgnoreCase))
            {
                dryRun = true;
            }
            else if (path == null)
            {
                path = args[i];
            }
        }

        // The embedded package is tried only when no path was given. Then wait is forced off, and
        // path becomes the executable itself, so messages and the UI file name use the
        // executable's name.
        if (String.IsNullOrEmpty(path) && TryReadEmbeddedPackage(out embeddedPackage))
        {
            hasEmbeddedPackage = true;
            wait = false;
            path = Assembly.GetExecutingAssembly().Location;
        }

        // The file-existence check is skipped for an embedded package because its bytes are
        // already in memory.
        if (String.IsNullOrEmpty(path) || (embeddedPackage == null && !File.Exists(path)))
        {
            ReportError(
                "RalnoTor Runtime\r\n" +
                "Usage: \"RalnoTor Runtime.exe\" [/wait] [/dry-run] app.cba",
                false);
            Pause(wait);
            return 10;
        }

        try
        {
            var bytes = embeddedPackage ?? File.ReadAllBytes(path);
            // Any nonzero status refuses the launch and becomes the process exit code.
            var status = RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(bytes, (UInt64)bytes.LongLength);
            if (status != 0)
            {
                ReportError(
                    "RalnoTor Runtime refused to launch this file.\r\n" +
                    "Validation status: " + status.ToString(CultureInfo.InvariantCulture),
                    hasEmbeddedPackage);
                Pause(wait);
                return status;
            }

            // Offsets are read only after validation. A read past the end of the buffer throws and
            // lands in the catch below as exit code 8.
            var rootPayloadOffset = GetRootPayloadOffset(bytes);
            var rootPayloadLength = GetRootPayloadLength(bytes);
            var rootTag = bytes[rootPayloadOffset];
            // The intro screen runs before every payload path, including the fallback summary.
            PlayRuntimePackageScreen(dryRun);

            if (rootTag == TagU256)
            {
                ApplyGuardedResourcePolicy();
                LaunchConsoleU256(path, bytes, rootPayloadOffset, rootPayloadLength);
                Pause(wait);
                return 0;
            }

            // An inline payload that is neither VM code nor tagged text returns false and falls
            // through to the generic summary.
            if (rootTag == TagBytesInline &&
                TryLaunchInlinePayload(path, bytes, rootPayloadOffset, rootPayloadLength, wait, dryRun))
            {
                return 0;
            }

            Console.WriteLine("RALNOTOR APP LAUNCHED");
            Console.WriteLine();
            Console.WriteLine("File: " + path);
            Console.WriteLine("Bytes: " + bytes.LongLength.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("Root tag: 0x" + rootTag.ToString("X2", CultureInfo.InvariantCulture));
            Console.WriteLine();
            Console.WriteLine("Runtime status: validated app artifact.");
            Pause(wait);
            return 0;
        }
        catch (Exception ex)
        {
            // Every exception from loading, parsing or launching ends here with its message and
            // exit code 8.
            ReportError(
                "RalnoTor Runtime failed to launch.\r\n" + ex.Message,
                hasEmbeddedPackage);
            Pause(wait);
            return 8;
        }
    }

    private static void StartRuntimeProfileOptimization()
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalnoTor",
                "RuntimeProfile");
            Directory.CreateDirectory(root);
            ProfileOptimization.SetProfileRoot(root);
            ProfileOptimization.StartProfile("RalnoTorRuntime.startup.profile");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Footer layout is the 4 magic bytes, then an 8-byte length in machine byte order, with the
    /// package bytes directly before the footer. Example: a 10,000-byte file has its footer at
    /// 9,988, and a length of 1,000 copies bytes 8,988 to 9,987. Any read error returns false.
    /// </summary>
    private static bool TryReadEmbeddedPackage(out byte[] package)
    {
        package = null;
        var exe = Assembly.GetExecutingAssembly().Location;
        try
        {
            var bytes = File.ReadAllBytes(exe);
            if (bytes.Length < 12) return false;
            var footerOffset = bytes.Length - 12;
            for (var i = 0; i < EmbeddedExeMagic.Length; i++)
            {
                if (bytes[footerOffset + i] != EmbeddedExeMagic[i]) return false;
            }

            var length = BitConverter.ToInt64(bytes, footerOffset + 4);
            // Packages under 417 bytes are rejected, and a length above footerOffset would start
            // before the file, so it is rejected too.
            if (length < 417 || length > footerOffset) return false;
            package = new byte[(int)length];
            Array.Copy(bytes, footerOffset - (int)length, package, 0, package.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void PlayRuntimePackageScreen(bool dryRun)
    {
        RalnoTorRuntimeNative.AddSearchPath();
        // Generation-0 collection that does not block or compact; errors are ignored.
        try { GC.Collect(0, GCCollectionMode.Optimized, false, false); } catch { }
        // A dry run reports the screen and never opens a window.
        if (dryRun)
        {
            Console.WriteLine("RalnoTor Runtime Package screen: verified.");
            return;
        }

        try
        {
            Application.EnableVisualStyles();
            using (var logo = LoadIntroLogo())
            using (var form = new RalnoTorIntroForm(logo))
            {
                form.ShowDialog();
            }
        }
        catch
        {
            // Any failure to build or show the window falls back to a text line so the launch
            // continues.
            Console.WriteLine("RALNOTOR INTRO");
        }
    }

    /// <summary>
    /// Returns the first logo found, or null if none exists. The embedded asset is tried first,
    /// then the candidate paths in the order listed.
    /// </summary>
    private static Image LoadIntroLogo()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? baseDir;
        var exeBase = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
        var embedded = FindEmbeddedIntroLogo();
        if (!String.IsNullOrEmpty(embedded) && File.Exists(embedded))
        {
            using (var raw = Image.FromFile(embedded))
            {
                // Copying into a new Bitmap lets the source file be released when raw is disposed,
                // since Image.FromFile keeps the file open.
                return new Bitmap(raw);
            }
        }
        var assetsFirst = new[]
        {
            Path.Combine(exeDir, "assets", "RalnoTor.png"),
            Path.Combine(exeDir, exeBase + ".runtime", "assets", "RalnoTor.png"),
            Path.Combine(exeDir, exeBase + ".runtime", "bin", "x64", "assets", "RalnoTor.png"),
            Path.Combine(baseDir, "assets", "RalnoTor.png"),
            Path.Combine(baseDir, "..", "assets", "RalnoTor.png"),
            Path.Combine(baseDir, "..", "..", "dist", "stage", "assets", "RalnoTor.png"),
            Path.Combine(baseDir, "..", "..", "..", "dist", "stage", "assets", "RalnoTor.png"),
            Path.Combine(Environment.CurrentDirectory, "Studio", "dist", "stage", "assets", "RalnoTor.png"),
            Path.Combine(Environment.CurrentDirectory, "Game", "dist", "stage", "assets", "RalnoTor.png"),
            Path.Combine(Environment.CurrentDirectory, "Studio", "assets", "logos", "RalnoTor LOGO #2.png")
        };

        foreach (var candidate in assetsFirst)
        {
            // GetFullPath resolves the ".." segments before the existence check.
            var path = Path.GetFullPath(candidate);
            if (!File.Exists(path)) continue;
            using (var raw = Image.FromFile(path))
            {
                return new Bitmap(raw);
            }
        }
        return null;
    }

    private static string FindEmbeddedIntroLogo()
    {
        try
        {
            return RalnoTorEmbeddedAssets.FindEmbeddedAsset("Runtime", "RalnoTor.png");
        }
        catch
        {
            // An empty result is treated by LoadIntroLogo as not found.
            return "";
        }
    }

    /// <summary>
    /// Always writes to standard error. A message box is added only for embedded packages or when
    /// the executable name contains "Game Host".
    /// </summary>
    private static void ReportError(string message, bool embedded)
    {
        Console.Error.WriteLine(message);
        var exeName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
        if (!embedded && exeName.IndexOf("Game Host", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        try
        {
            // 0x10 is MB_ICONERROR with a single OK button. A failure to show the box is ignored.
            MessageBoxW(
                IntPtr.Zero,
                message,
                "RalnoTor Runtime",
                0x00000010);
        }
        catch
        {
        }
    }

    private static void LaunchConsoleU256(string path, byte[] bytes, int payloadOffset, int payloadLength)
    {
        // Requires the tag byte plus 32 value bytes.
        if (payloadLength < 1 + 32)
        {
            throw new InvalidDataException("The u256 payload is incomplete.");
        }

        var value = ReadU256(bytes, payloadOffset + 1);

        Console.WriteLine("RALNOTOR APP LAUNCHED");
        Console.WriteLine();
        Console.WriteLine("File: " + path);
        Console.WriteLine("Bytes: " + bytes.LongLength.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("Root tag: 0x" + TagU256.ToString("X2", CultureInfo.InvariantCulture));
        Console.WriteLine();
        Console.WriteLine("App result u256");
        Console.WriteLine("Decimal: " + value.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("Hex: 0x" + ToHex256(value));
        Console.WriteLine();
        Console.WriteLine("Runtime status: launched and validated.");
    }

    /// <summary>
    /// Payload layout is the tag byte, an 8-byte little-endian length at +1, and the value starting
    /// at +33. Returns false only for non-VM data without a recognised text prefix. Every handled
    /// case returns true.
    /// </summary>
    private static bool TryLaunchInlinePayload(
        string path,
        byte[] bytes,
        int payloadOffset,
        int payloadLength,
        bool wait,
        bool dryRun)
    {
        if (payloadLength < 33)
        {
            throw new InvalidDataException("The inline payload is incomplete.");
        }

        var innerLength = ReadUInt64(bytes, payloadOffset + 1);
        if (innerLength > Int32.MaxValue)
        {
            throw new InvalidDataException("The inline payload is too large for this runtime.");
        }

        var count = (int)innerLength;
        var valueOffset = payloadOffset + 33;
        // Bounds are written as subtractions so they cannot overflow int. Example: payloadLength
        // 100 allows count up to 67, and the copy must also fit in the array.
        if (count > payloadLength - 33 || valueOffset > bytes.Length - count)
        {
            throw new InvalidDataException("The inline payload length is invalid.");
        }

        var inner = new byte[count];
        Array.Copy(bytes, valueOffset, inner, 0, count);

        if (RalnoTorVmRuntime.IsExecutable(inner))
        {
            var vm = RalnoTorVmRuntime.Execute(inner, Console.In, Console.Out, dryRun);
            // Precedence is HTML UI first, then native UI, then the saved value. Only the last
            // branch pauses.
            if (!String.IsNullOrEmpty(vm.UiHtml))
            {
                LaunchUi(path, vm.UiHtml, dryRun);
            }
            else if (vm.NativeUiUsed)
            {
                Console.WriteLine(dryRun
                    ? "RalnoTor Runtime verified the native app UI."
                    : "RalnoTor Runtime closed the native app UI.");
                Console.WriteLine("File: " + path);
                Console.WriteLine("Window: " + vm.NativeUiTitle);
                if (!String.IsNullOrEmpty(vm.NativeUiFramePath)) Console.WriteLine("Preview: " + vm.NativeUiFramePath);
            }
            else
            {
                if (vm.SavedValue != null && vm.SavedValue.Kind != CbValueKind.Null)
                {
                    Console.WriteLine("Saved: " + RalnoTorVmRuntime.FormatValue(vm.SavedValue));
                }
                Pause(wait);
            }
        }
        else
        {
            var text = Encoding.UTF8.GetString(inner);
            if (text.StartsWith("CBUI\r\n", StringComparison.Ordinal) ||
                text.StartsWith("CBUI\n", StringComparison.Ordinal))
            {
                ApplyGuardedResourcePolicy();
                // 6 and 5 are the lengths of "CBUI\r\n" and "CBUI\n".
                var prefixLength = text.StartsWith("CBUI\r\n", StringComparison.Ordinal) ? 6 : 5;
                LaunchUi(path, text.Substring(prefixLength), dryRun);
            }
            else if (text.StartsWith("CBOUT\r\n", StringComparison.Ordinal) ||
                     text.StartsWith("CBOUT\n", StringComparison.Ordinal))
            {
                ApplyGuardedResourcePolicy();
                // 7 and 6 are the lengths of "CBOUT\r\n" and "CBOUT\n".
                var prefixLength = text.StartsWith("CBOUT\r\n", StringComparison.Ordinal) ? 7 : 6;
                Console.Write(text.Substring(prefixLength));
                // Adds a final newline so the pause prompt or shell prompt starts on its own line.
                if (!text.EndsWith("\n", StringComparison.Ordinal))
                {
                    Console.WriteLine();
                }
                Pause(wait);
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies the CPU budget, then the RAM budget, before the console value, text output and
    /// markup UI paths.
    /// </summary>
    private static void ApplyGuardedResourcePolicy()
    {
        CbRuntimeResourcePolicy.ApplyCpuBudget();
        CbRuntimeResourcePolicy.ApplyRamBudget();
    }

    /// <summary>
    /// Writes the HTML to a fixed temp folder, named after the package, as UTF-8 without a BOM. A
    /// later launch of a file with the same name overwrites it. A dry run writes the file but does
    /// not open it.
    /// </summary>
    private static void LaunchUi(string path, string html, bool dryRun)
    {
        var dir = Path.Combine(Path.GetTempPath(), "RalnoTor", "runtime-ui");
        Directory.CreateDirectory(dir);
        var uiPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".html");
        File.WriteAllText(uiPath, html, new UTF8Encoding(false));
        if (!dryRun)
        {
            // Shell execute opens the file with the system's default handler for .html.
            Process.Start(new ProcessStartInfo(uiPath) { UseShellExecute = true });
        }
        Console.WriteLine(dryRun ? "RalnoTor Runtime detected the app UI." : "RalnoTor Runtime launched the app UI.");
        Console.WriteLine("File: " + path);
        Console.WriteLine("UI: " + uiPath);
    }

    /// <summary>
    /// The header holds the directory offset at byte 48 and the root entry index at byte 144.
    /// Entries are 128 bytes, and the payload offset sits 16 bytes into an entry. Example:
    /// directory 512 and index 2 give an entry at 768, so the offset is read at 784.
    /// </summary>
    private static int GetRootPayloadOffset(byte[] bytes)
    {
        var directoryOffset = ReadUInt64(bytes, 48);
        var rootEntryIndex = ReadUInt64(bytes, 144);
        // The result is used as an absolute offset into the package, and the root payload fields
        // sit 16 and 48 bytes past it. checked makes an overflowing offset throw instead of
        // wrapping. The exception reaches the catch in Run and yields exit code 8.
        var rootEntryOffset = checked(directoryOffset + rootEntryIndex * 128UL);
        return checked((int)ReadUInt64(bytes, checked((int)rootEntryOffset) + 16));
    }

    /// <summary>
    /// Same entry lookup as GetRootPayloadOffset, but reads the length 48 bytes into the entry; in
    /// the example above that is byte 816.
    /// </summary>
    private static int GetRootPayloadLength(byte[] bytes)
    {
        var directoryOffset = ReadUInt64(bytes, 48);
        var rootEntryIndex = ReadUInt64(bytes, 144);
        var rootEntryOffset = checked(directoryOffset + rootEntryIndex * 128UL);
        return checked((int)ReadUInt64(bytes, checked((int)rootEntryOffset) + 48));
    }

    /// <summary>
    /// Little-endian read of 8 bytes, so bytes 01 02 followed by six zeros give 513. An offset
    /// within 8 bytes of the end throws IndexOutOfRangeException.
    /// </summary>
    private static UInt64 ReadUInt64(byte[] bytes, int offset)
    {
        return (UInt64)bytes[offset] |
            ((UInt64)bytes[offset + 1] << 8) |
            ((UInt64)bytes[offset + 2] << 16) |
            ((UInt64)bytes[offset + 3] << 24) |
            ((UInt64)bytes[offset + 4] << 32) |
            ((UInt64)bytes[offset + 5] << 40) |
            ((UInt64)bytes[offset + 6] << 48) |
            ((UInt64)bytes[offset + 7] << 56);
    }

    private static BigInteger ReadU256(byte[] bytes, int offset)
    {
        // The 33rd byte stays zero so BigInteger, which reads little-endian two's complement,
        // treats the value as unsigned. Example: 32 bytes of 0xFF give 2^256-1 instead of -1.
        var buffer = new byte[33];
        Array.Copy(bytes, offset, buffer, 0, 32);
        return new BigInteger(buffer);
    }

    /// <summary>
    /// ToByteArray is little-endian, so walking indexes 31 down to 0 yields 64 big-endian hex
    /// digits with zero padding, and any sign byte at index 32 is dropped. Example: 255 gives 62
    /// zeros followed by FF.
    /// </summary>
    private static string ToHex256(BigInteger value)
    {
        var bytes = value.ToByteArray();
        var sb = new StringBuilder(64);
        for (var i = 31; i >= 0; i--)
        {
            var b = i < bytes.Length ? bytes[i] : (byte)0;
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static void Pause(bool wait)
    {
        if (!wait) return;
        // Skips the prompt when input is redirected, since there is no key to wait for.
        if (Console.IsInputRedirected) return;

        Console.WriteLine();
        Console.Write("Press any key to close...");
        try
        {
            Console.ReadKey(true);
        }
        catch (InvalidOperationException)
        {
            // ReadKey throws this when no console is attached, and the pause is then skipped.
            return;
        }
        Console.WriteLine();
    }
}
