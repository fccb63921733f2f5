using System;

/// <summary>
/// One Checker finding: an error or a note at a source line, with a hint and the line's text.
/// </summary>
internal sealed class CbpDiagnostic
{
	internal readonly int Line;
	internal readonly bool IsError;
	internal readonly string Message;
	internal readonly string Hint;
	internal readonly string SourceLine;

	internal CbpDiagnostic(int line, bool isError, string message, string hint, string sourceLine)
	{
		Line = line;
		IsError = isError;
		Message = message;
		Hint = hint;
		SourceLine = sourceLine;
	}
}
