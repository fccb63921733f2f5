using System;
using System.Collections.Generic;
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
