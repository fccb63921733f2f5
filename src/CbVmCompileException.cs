using System;

/// <summary>
/// A compile error at a source line. Line 0 belongs to no particular line, and its message has no
/// "Line N:" prefix.
/// </summary>
internal sealed class CbVmCompileException : Exception
{
    internal readonly int Line;

    internal CbVmCompileException(int line, string message)
        : base(line > 0 ? "Line " + line.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + message : message)
    {
        Line = line;
    }
}
