using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke class of RalnoTor.dll, the native runtime library.
/// </summary>
internal static class RalnoTorRuntimeNative
{
    private const string Library = "RalnoTor.dll";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int RalnoTor_ValidateBuffer(byte[] bytes, UInt64 length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern UInt64 RalnoTor_MixKernel(UInt64 iterations, UInt64 seed);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectoryW(string path);

    /// <summary>
    /// Makes the bundle folder that CopyRuntimeBundle writes (bin\x64 beside the exe, or
    /// &lt;exe&gt;.runtime\bin\x64) the native search path where the platform has one; elsewhere the
    /// copy beside the exe is found.
    /// </summary>
    internal static void AddSearchPath()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        var exe = Assembly.GetExecutingAssembly().Location;
        var dir = Path.GetDirectoryName(exe) ?? "";
        var candidates = new[]
        {
            Path.Combine(dir, "bin", "x64"),
            Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".runtime", "bin", "x64")
        };
        foreach (var candidate in candidates)
        {
            if (!File.Exists(Path.Combine(candidate, Library))) continue;
            SetDllDirectoryW(candidate);
            return;
        }
    }
}
