/*
 * Turns RalnoTor CBP source into user-facing diagnostics and help text. Analyze runs the real
 * compiler on the source and turns a thrown compile error into at most one CbpDiagnostic, which
 * BuildDoctorText and BuildReport format alongside plain-language text keyed by engine status
 * codes 1 to 11. The other helpers check the same statement language themselves: line-based checks
 * for library lines and u256/save/return expressions, and CbpCheckerParser, a character scanner
 * that walks library, save, return and u256 statements. The scanner folds constant arithmetic as
 * BigInteger to catch 256-bit overflow, underflow and bad shift counts, and it remembers the
 * latest named u256 value. All checks report through CbpDiagnostic records holding a 1-based line,
 * an error-or-note flag, a message, a hint and the raw source line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class CbpDoctor
{
	/// <summary>
	/// Catalog of built-in library names, matched ordinally and case-sensitively by AnalyzeLibrary
	/// and CbpCheckerParser.IsKnownLibrary. A name missing from it only yields a note (isError
	/// false), never an error, so custom CB-* names still pass.
	/// </summary>
	private static readonly string[] KnownLibraries = new string[] {
		"CB-AI", "CB-AssetLoader", "CB-Batch", "CB-C", "CB-Cpp", "CB-CSharp", "CB-CSS", "CB-Data", "CB-DotNet", "CB-Files", "CB-Generation", "CB-GenerationOptimized", "CB-Go", "CB-GPU", "CB-HTML", "CB-Interop", "CB-Java", "CB-JavaScript", "CB-Kotlin", "CB-Library", "CB-Library.AI", "CB-Library.Compute", "CB-Library.Compression", "CB-Library.Config", "CB-Library.Cryptography", "CB-Library.DataStructures", "CB-Library.FPS", "CB-Library.Graphics", "CB-Library.Logging", "CB-Library.Serialization", "CB-Library.Testing", "CB-Library.Threaded", "CB-Library.Validation", "CB-Lua", "CB-Math", "CB-Math.Basic", "CB-Math.Linear", "CB-Math.Random", "CB-Matrix", "CB-Multimedia.Audio", "CB-Multimedia.Image", "CB-Multimedia.Video", "CB-Network", "CB-Networking.API", "CB-Networking.DNS", "CB-Networking.HTTP", "CB-Networking.Socket", "CB-Networking.WebSocket", "CB-Parsing", "CB-PHP", "CB-PowerShell", "CB-Physics", "CB-Python", "CB-Ruby", "CB-Runtime", "CB-Render", "CB-Rust", "CB-Security.Auth", "CB-Security.RateLimit", "CB-Security.RBAC", "CB-SQL", "CB-Swift", "CB-Storage", "CB-System.Env", "CB-System.OS", "CB-System.Timer", "CB-Tensor", "CB-TextToSpeech", "CB-TextToSpeech.Voices", "CB-Time", "CB-Time.Scheduler", "CB-TypeScript", "CB-UI", "CB-Understanding", "CB-Understanding.Image", "CB-Understanding.Language", "CB-Understanding.Logic", "CB-Vector", "CB-Wasm", "CB-AI.Heuristics", "CB-AI.Pattern", "CB-AI.Search", "CB-Cache.Local", "CB-Data.CSV", "CB-Data.TOML", "CB-Data.XML", "CB-Data.YAML", "CB-Database.Local", "CB-FileSystem.Path", "CB-FileSystem.Storage", "CB-FileSystem.Watch", "CB-Generation.Image", "CB-Generation.Response", "CB-Generation.Text", "CB-Graphics.2D", "CB-Graphics.3D", "CB-Graphics.Font"
	};
	/// <summary>
	/// 2^256 - 1, the largest u256 value. It serves as the overflow bound for literals and
	/// arithmetic, and as the bit mask that ApplyOperator uses to truncate results to 256 bits.
	/// </summary>
	private static readonly BigInteger MaxU256 = (BigInteger.One << 256) - BigInteger.One;

	/// <summary>
	/// Returns an empty list when the compiler accepts the source, otherwise exactly one
	/// diagnostic. A null source is compiled as the empty string.
	/// </summary>
	internal static List<CbpDiagnostic> Analyze(string source)
	{
		var diagnostics = new List<CbpDiagnostic>();
		try
		{
			// The compiled result is discarded; only whether compilation throws matters here.
			RalnoTorVmCompiler.CompilePackage(source ?? "", CbVmExecutionProfile.Default(), null);
		}
		catch (CbVmCompileException compileError)
		{
			int line = compileError.Line > 0 ? compileError.Line : 1;
			diagnostics.Add(new CbpDiagnostic(line, true, StripLinePrefix(compileError.Message), "This is the real RalnoTor compiler diagnostic. Fix this line, then run Checker again.", SourceLine(source, line)));
		}
		catch (Exception ex)
		{
			diagnostics.Add(new CbpDiagnostic(1, true, ex.Message, "The Checker uses the same compiler front end as Build. If this came from missing installed files, repair the RalnoTor install.", SourceLine(source, 1)));
		}
		return diagnostics;
	}

	private static string SourceLine(string source, int lineNumber)
	{
		if (lineNumber < 1) return "";
		var lines = (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split(new char[] { '\n' });
		return lineNumber <= lines.Length ? lines[lineNumber - 1] : "";
	}

	private static string StripLinePrefix(string message)
	{
		if (string.IsNullOrEmpty(message)) return "";
		var match = System.Text.RegularExpressions.Regex.Match(message, @"^Line\s+\d+:\s*(.*)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		return match.Success ? match.Groups[1].Value : message;
	}

	/// <summary>
	/// Expects line to begin with "library"; the part after that word is the name. The checks run
	/// in order: empty name, then a missing CB- prefix (both errors), then catalog membership,
	/// which only adds a note.
	/// </summary>
	private static void AnalyzeLibrary(string line, int lineNumber, string raw, List<CbpDiagnostic> diagnostics)
	{
		// TrimEnd(';') removes every trailing semicolon, so "library CB-HTML;;" still yields
		// "CB-HTML".
		var rest = line.Substring("library".Length).Trim().TrimEnd(';').Trim();
		if (rest.Length == 0)
		{
			diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Missing library name.", "Use library CB-Generation, library CB-HTML, or library CB-Parsing.", raw));
		}
		else if (!rest.StartsWith("CB-", StringComparison.Ordinal))
		{
			diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Library names must start with CB-.", "Example: library CB-Generation", raw));
		}
		else
		{
			bool known = false;
			for (int i = 0; i < KnownLibraries.Length; i++)
			{
				if (string.Equals(rest, KnownLibraries[i], StringComparison.Ordinal))
				{
					known = true;
					break;
				}
			}
			if (!known)
			{
				diagnostics.Add(new CbpDiagnostic(lineNumber, false, "Unknown CB library '" + rest + "'.", "Custom CB-* libraries are allowed; this is only a metadata label in the current compiler.", raw));
			}
		}
	}

	/// <summary>
	/// first is the statement's leading word and the remainder is treated as the expression. For
	/// "u256 x = 5 &lt;&lt;" the name "x" is split off and validated, leaving "5 &lt;&lt;", which
	/// is then flagged as ending with an operator.
	/// </summary>
	private static void AnalyzeExpressionTail(string line, string first, int lineNumber, string raw, List<CbpDiagnostic> diagnostics)
	{
		string expr = line.Substring(first.Length).Trim().TrimEnd(';').Trim();
		// Only u256 may carry an assignment. The split happens at the first '=', so anything after
		// a second '=' stays in the expression text.
		if (string.Equals(first, "u256", StringComparison.Ordinal) && expr.IndexOf('=') >= 0)
		{
			int eq = expr.IndexOf('=');
			string name = expr.Substring(0, eq).Trim();
			expr = expr.Substring(eq + 1).Trim();
			if (!IsIdentifier(name))
			{
				diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Invalid u256 name '" + name + "'.", "Use letters, numbers, and underscores. Names must start with a letter or underscore.", raw));
			}
		}
		else if (line.IndexOf('=') >= 0)
		{
			diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Only u256 named assignments can use =.", "Use u256 result = EXPR; or remove the equals sign.", raw));
		}

		if (expr.Length == 0)
		{
			diagnostics.Add(new CbpDiagnostic(lineNumber, true, "This statement has no value to compile.", "Add a number, constant, or named value after " + first + ".", raw));
		}
		else
		{
			char last = expr[expr.Length - 1];
			// Only the last character is checked, so the two-character shifts are caught by their
			// final '<' or '>'.
			if (last == '+' || last == '-' || last == '*' || last == '&' || last == '|' || last == '^' || last == '<' || last == '>')
			{
				diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Expression ends with an operator.", "Add a value after the operator.", raw));
			}
			CheckShiftCount(expr, "<<", lineNumber, raw, diagnostics);
			CheckShiftCount(expr, ">>", lineNumber, raw, diagnostics);
		}
	}

	/// <summary>
	/// Visits every occurrence of op in expr and reads the decimal digits (underscores allowed)
	/// that follow any whitespace. For "1 &lt;&lt; 2_56" the digits become "256" and an error is
	/// added. Hex counts such as 0x1FF only yield their leading "0", and values too large for int
	/// fail TryParse and add nothing.
	/// </summary>
	private static void CheckShiftCount(string expr, string op, int lineNumber, string raw, List<CbpDiagnostic> diagnostics)
	{
		int at = expr.IndexOf(op, StringComparison.Ordinal);
		while (at >= 0)
		{
			int p = at + op.Length;
			while (p < expr.Length && char.IsWhiteSpace(expr[p])) p++;
			int end = p;
			while (end < expr.Length && (char.IsDigit(expr[end]) || expr[end] == '_')) end++;
			if (end > p)
			{
				string digits = expr.Substring(p, end - p).Replace("_", "");
				int shift;
				if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out shift) && shift > 255)
				{
					diagnostics.Add(new CbpDiagnostic(lineNumber, true, "Shift count " + shift.ToString(CultureInfo.InvariantCulture) + " is too high.", "Use a shift count from 0 to 255.", raw));
				}
			}
			// The search resumes just past this operator, so overlapping text like "<<<" is
			// scanned once per full match.
			at = expr.IndexOf(op, at + op.Length, StringComparison.Ordinal);
		}
	}

	/// <summary>
	/// True as soon as any of / % [ ] { } appears. A '/' from a // comment still on the line counts
	/// as well.
	/// </summary>
	private static bool HasUnsupportedOperator(string line)
	{
		for (int i = 0; i < line.Length; i++)
		{
			char ch = line[i];
			if (ch == '/' || ch == '%' || ch == '[' || ch == ']' || ch == '{' || ch == '}')
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Ordinal and case-sensitive; "library" is not among these words.
	/// </summary>
	private static bool IsStatementStart(string word)
	{
		return string.Equals(word, "save", StringComparison.Ordinal) ||
			string.Equals(word, "return", StringComparison.Ordinal) ||
			string.Equals(word, "u256", StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns the text up to the first whitespace with trailing ';' removed, so "save;" gives
	/// "save". A line that starts with whitespace gives "".
	/// </summary>
	private static string FirstWord(string line)
	{
		int p = 0;
		while (p < line.Length && !char.IsWhiteSpace(line[p])) p++;
		return line.Substring(0, p).TrimEnd(';');
	}

	/// <summary>
	/// Cuts at whichever of '#' or "//" comes first. For "save 1 // a # b" the cut falls at "//".
	/// Quotes are not considered.
	/// </summary>
	private static string StripComment(string line)
	{
		int a = line.IndexOf('#');
		int b = line.IndexOf("//", StringComparison.Ordinal);
		int cut = -1;
		if (a >= 0) cut = a;
		if (b >= 0 && (cut < 0 || b < cut)) cut = b;
		return cut >= 0 ? line.Substring(0, cut) : line;
	}

	/// <summary>
	/// Uses char.IsLetter, which accepts any Unicode letter. CbpCheckerParser.IsIdentStart accepts
	/// only ASCII letters and '_'.
	/// </summary>
	private static bool IsIdentifier(string value)
	{
		if (string.IsNullOrEmpty(value)) return false;
		if (!(char.IsLetter(value[0]) || value[0] == '_')) return false;
		for (int i = 1; i < value.Length; i++)
		{
			if (!(char.IsLetterOrDigit(value[i]) || value[i] == '_')) return false;
		}
		return true;
	}

	/// <summary>
	/// Codes 1 to 11 have their own sentences; any other code, including 0, falls through to a
	/// generic message that shows the number.
	/// </summary>
	internal static string FriendlyStatus(int statusCode)
	{
		switch (statusCode)
		{
			case 1: return "A number got bigger than 256 bits.";
			case 2: return "A subtraction went below zero.";
			case 3: return "A value is outside the allowed range.";
			case 4: return "A value is too large to safely convert.";
			case 5: return "A runtime safety limit was exceeded.";
			case 6: return "The engine received missing data.";
			case 7: return "The output buffer was too small.";
			case 8: return "The file is not valid RalnoTor data.";
			case 9: return "This RalnoTor version is not supported.";
			case 10: return "CBP syntax has a problem.";
			case 11: return "CBP found a command it does not know.";
			default: return "RalnoTor returned engine status " + statusCode.ToString(CultureInfo.InvariantCulture) + ".";
		}
	}

	/// <summary>
	/// Only some codes have a specific hint; 5, 6, 7, 9 and unknown codes all share the default
	/// advice.
	/// </summary>
	internal static string FriendlyHint(int statusCode)
	{
		switch (statusCode)
		{
			case 1: return "Check lines using max, large hex values, multiplication, or left shift.";
			case 2: return "Check subtraction. u256 cannot go below zero.";
			case 3: return "Check shift counts. Current shifts must be from 0 to 255.";
			case 4: return "Check shift counts and conversion-sized values.";
			case 8: return "Try rebuilding the .cba or .cb file from source.";
			case 10: return "Look for the line diagnostic from the RalnoTor compiler.";
			case 11: return "Check the command spelling and the syntax reference.";
			default: return "Run the Checker tab or simplify the program one statement at a time.";
		}
	}

	/// <summary>
	/// operation and statusCode come from the caller's failed engine call. The source is recompiled
	/// through Analyze so the compiler's line diagnostic can appear under the friendly explanation.
	/// </summary>
	internal static string BuildReport(string operation, int statusCode, string source)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("Could not compile this program.");
		sb.AppendLine();
		sb.AppendLine("Problem:");
		sb.AppendLine(FriendlyStatus(statusCode));
		sb.AppendLine();
		sb.AppendLine("Try this:");
		sb.AppendLine(FriendlyHint(statusCode));

		List<CbpDiagnostic> issues = Analyze(source);
		if (issues.Count > 0)
		{
			sb.AppendLine();
			sb.AppendLine("Checker found:");
			// At most eight checker issues are listed; Analyze itself returns at most one.
			for (int i = 0; i < issues.Count && i < 8; i++)
			{
				CbpDiagnostic issue = issues[i];
				sb.AppendLine((issue.IsError ? "Error" : "Note") + " on line " + issue.Line.ToString(CultureInfo.InvariantCulture) + ": " + issue.Message);
				if (!string.IsNullOrEmpty(issue.SourceLine))
				{
					sb.AppendLine("  " + issue.SourceLine.Trim());
				}
				if (!string.IsNullOrEmpty(issue.Hint))
				{
					sb.AppendLine("  Fix: " + issue.Hint);
				}
			}
		}

		sb.AppendLine();
		// The symbolic name comes from LegacyStatusName, which shares numbering with
		// FriendlyStatus.
		sb.AppendLine("Engine detail: " + operation + " returned " + LegacyStatusName(statusCode) + " (" + statusCode.ToString(CultureInfo.InvariantCulture) + ")");
		return sb.ToString();
	}

	/// <summary>
	/// Maps status codes to CB_ERR_* names; 0 is CB_OK, and unlisted codes become "CB_ERR_"
	/// followed by the number.
	/// </summary>
	private static string LegacyStatusName(int statusCode)
	{
		switch (statusCode)
		{
			case 0: return "CB_OK";
			case 1: return "CB_ERR_OVERFLOW";
			case 2: return "CB_ERR_UNDERFLOW";
			case 3: return "CB_ERR_RANGE";
			case 4: return "CB_ERR_TRUNCATION";
			case 5: return "CB_ERR_LIMIT";
			case 6: return "CB_ERR_NULL";
			case 7: return "CB_ERR_BUFFER_TOO_SMALL";
			case 8: return "CB_ERR_INVALID_FORMAT";
			case 9: return "CB_ERR_VERSION";
			case 10: return "CB_ERR_SYNTAX";
			case 11: return "CB_ERR_UNKNOWN_KEYWORD";
			default: return "CB_ERR_" + statusCode.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// On success it returns a pass message plus the full reference text. Otherwise it lists every
	/// issue with no cap, each followed by a blank line, and the reference text is not included.
	/// </summary>
	internal static string BuildDoctorText(string source)
	{
		List<CbpDiagnostic> issues = Analyze(source);
		if (issues.Count == 0)
		{
			return "Checker passed.\r\nNo obvious CBP syntax problems found.\r\n\r\nThis does not guarantee the math will fit into 256 bits; compile still performs the real checked math.\r\n\r\n" + BuildCheckerReferenceText();
		}

		StringBuilder sb = new StringBuilder();
		sb.AppendLine("Checker found " + issues.Count.ToString(CultureInfo.InvariantCulture) + " thing(s) to check:");
		sb.AppendLine();
		for (int i = 0; i < issues.Count; i++)
		{
			CbpDiagnostic issue = issues[i];
			sb.AppendLine((issue.IsError ? "Error" : "Note") + " on line " + issue.Line.ToString(CultureInfo.InvariantCulture) + ": " + issue.Message);
			if (!string.IsNullOrEmpty(issue.SourceLine))
			{
				sb.AppendLine("  " + issue.SourceLine.Trim());
			}
			if (!string.IsNullOrEmpty(issue.Hint))
			{
				sb.AppendLine("  Fix: " + issue.Hint);
			}
			sb.AppendLine();
		}
		return sb.ToString();
	}

	/// <summary>
	/// The reference text ends with the library catalog from BuildLibraryCatalogText.
	/// </summary>
	internal static string BuildCheckerReferenceText()
	{
		return
			"CHECKER\r\n\r\n" +
			"Press Checker to parse the editor with the same RalnoTor compiler used by Build .cba.\r\n" +
			"Compile-time diagnostics include a line number and a plain-language correction.\r\n\r\n" +
			"What Checker catches before build\r\n" +
			"- missing statement boundaries, braces, parentheses, brackets, and expressions\r\n" +
			"- malformed strings, numeric literals, comments, and operators\r\n" +
			"- invalid library, function, parameter, and variable declarations\r\n" +
			"- malformed if/else, while, for, try/catch, return, break, and continue statements\r\n" +
			"- invalid function calls, array literals, indexing, assignments, and ternaries\r\n" +
			"- trailing source text and unexpected tokens\r\n\r\n" +
			"What Runtime catches while the app runs\r\n" +
			"- checked integer overflow and typed range errors\r\n" +
			"- division by zero and invalid shift counts\r\n" +
			"- invalid array/string indexes and empty array pop\r\n" +
			"- invalid random/time ranges and non-finite floating-point math\r\n" +
			"- readable file I/O failures, assertion failures, and unknown runtime calls\r\n" +
			"- accidental loops beyond the compiled 10-billion or 1-trillion safety budget\r\n\r\n" +
			"Runtime errors can be handled in CBP:\r\n" +
			"try {\r\n    u8 impossible = 256;\r\n} catch (error) {\r\n    println(\"Recovered: \" + error);\r\n}\r\n\r\n" +
			BuildLibraryCatalogText();
	}

	internal static string BuildLibraryCatalogText()
	{
		return
			"LIBRARY DECLARATIONS\r\n\r\n" +
			"A library declaration selects a built-in namespace or resolves a compiled .cbl module:\r\n" +
			"library CB-Name;\r\n\r\n" +
			"Built-in runtime namespaces\r\n" +
			"Console: print, println, input, input.number, console.*\r\n" +
			"Collections/text: len, array.push, array.pop, array.contains, array.index_of, array.join, array.reverse, string.trim, string.replace, string.split\r\n" +
			"Math/system: math.*, random.range, random.chance, time.*, file.*, ui.html\r\n" +
			"Native UI: init_window, handle_events, draw_rect, draw_line, draw_circle, draw_text, mouse and keyboard helpers, swap_buffers, should_close, cleanup\r\n" +
			"RalnoTor: CB-Math.*, CB-Bit.*, CB-Data.*, CB-AI.*, CB-Generation.*, CB-Parsing.*\r\n" +
			"Runtime linker: CB-Library.* selects compatible AI-or-FPS, Compute/Physics, Graphics, and Threaded targets.\r\n" +
			"Raw Runtime: CB-Runtime.raw_kernel and CB-Library.execution_path expose native Runtime service execution.\r\n" +
			"Physics: CB-Physics.integrate, CB-Physics.parallel_integrate, and CB-Physics.parallel_world provide optimized exact and threaded paths.\r\n\r\n" +
			"Custom namespaces\r\n" +
			"Functions can use a custom namespace in the same file:\r\n" +
			"fn GameCombat.hit(u256 max) -> u256 { return random.range(1, max + 1); }\r\n" +
			"Reusable functions can be compiled with: compile library input.cbp output.cbl\r\n" +
			"An app declaring library CB-Name; embeds a found CB-Name.cbl into its final .cba.\r\n\r\n" +
			"Current boundary\r\n" +
			"Asset textures, custom shaders, native plugins, package downloads, and editable .cbp source imports remain unavailable. Compiled .cbl reuse and adaptive Direct3D 12 procedural batches are supported.\r\n";
	}

	/// <summary>
	/// Single-pass scanner over one source string. pos is the character index and line is the
	/// 1-based line that Advance keeps in step with it. lines holds the source split the same way
	/// as SourceLine, so each diagnostic can echo its raw line. hasNamedSlot and namedSlotName
	/// remember the latest completed u256 assignment, which later identifiers are checked against.
	/// </summary>
	private sealed class CbpCheckerParser
	{
		private readonly string source;
		private readonly string[] lines;
		private readonly List<CbpDiagnostic> diagnostics;
		private int pos;
		private int line;
		private bool hasNamedSlot;
		private string namedSlotName;

		internal CbpCheckerParser(string sourceText, List<CbpDiagnostic> target)
		{
			source = sourceText ?? "";
			// Splitting on CRLF, CR and LF matches how Advance counts lines, so line always
			// indexes the right entry of lines.
			lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split(new char[] { '\n' });
			diagnostics = target;
			pos = 0;
			line = 1;
			hasNamedSlot = false;
			namedSlotName = "";
		}

		internal void ParseProgram()
		{
			bool saw = false;
			while (true)
			{
				SkipWsComments();
				if (AtEnd()) break;
				saw = true;
				int before = pos;
				ParseStatement();
				// Progress guard: if a statement consumed nothing, one character is skipped so the
				// loop cannot spin forever on the same position.
				if (pos == before) Advance();
			}
			if (!saw)
			{
				Add(1, false, "No statements found.", "The native compiler accepts this and emits zero, but most programs should use save, return, u256, or library.");
			}
		}

		/// <summary>
		/// Keywords match only when followed by a separator (see StartsWithKeyword), so "saved 1"
		/// and "save;" are both reported as unknown commands. library is tried first and has its
		/// own grammar; the other three share the value-and-operator path.
		/// </summary>
		private void ParseStatement()
		{
			int statementLine = line;
			if (StartsWithKeyword("library", 7))
			{
				pos += 7;
				ParseLibrary(statementLine);
				return;
			}
			string keyword = null;
			if (StartsWithKeyword("u256", 4))
			{
				keyword = "u256";
				pos += 4;
			}
			else if (StartsWithKeyword("save", 4))
			{
				keyword = "save";
				pos += 4;
			}
			else if (StartsWithKeyword("return", 6))
			{
				keyword = "return";
				pos += 6;
			}
			else
			{
				string word = ReadProblemWord();
				Add(statementLine, true, "Unknown command '" + word + "'.", "The native compiler only starts statements with library, save, return, or u256. Keywords are lowercase and must be followed by whitespace, a comment, or a new line.");
				RecoverToBoundary();
				return;
			}

			SkipWsComments();
			string assignmentName = null;
			bool hasAssignment = false;
			if (string.Equals(keyword, "u256", StringComparison.Ordinal))
			{
				hasAssignment = TryConsumeAssignment(statementLine, out assignmentName);
			}
			else if (Peek() == '=')
			{
				Add(statementLine, true, "Only u256 named assignments can use =.", "Use u256 result = EXPR; or remove the equals sign.");
				Advance();
				SkipWsComments();
			}

			BigInteger value;
			// The place text ("after u256" and so on) is inserted into ParseValue's "Missing
			// value" message.
			if (!ParseValue("after " + keyword, out value))
			{
				RecoverToBoundary();
				return;
			}
			ParseOperatorTail(value, hasAssignment, assignmentName);
		}

		/// <summary>
		/// Runs with pos just after "library", which StartsWithKeyword guarantees is followed by a
		/// separator or the end of input. The name must sit on the same line.
		/// </summary>
		private void ParseLibrary(int statementLine)
		{
			if (AtEnd())
			{
				Add(statementLine, true, "Missing library name.", "Use library CB-Generation; or another CB-* library name.");
				return;
			}
			// Only the very next character is tested here. "library  \n" passes this check, then
			// fails the identifier check after SkipInlineSpaces, giving "Invalid library name"
			// instead.
			if (IsNewLine(Peek()) || Peek() == '#')
			{
				Add(statementLine, true, "Missing library name.", "The native compiler expects the library name on the same line after library.");
				return;
			}
			if (Peek() == '/' && Peek(1) == '/')
			{
				Add(statementLine, true, "Missing library name.", "The native compiler expects the library name before the comment.");
				return;
			}
			SkipInlineSpaces();
			int nameLine = line;
			int start = pos;
			if (AtEnd() || !IsIdentStart(Peek()))
			{
				Add(nameLine, true, "Invalid library name.", "Library names must look like CB-HTML, CB-Generation, or CB-Python.");
				RecoverToBoundary();
				return;
			}
			// Name characters are letters, digits, '_', '-', and a '.' only when followed by an
			// identifier character. "CB-Math.Linear;" reads as "CB-Math.Linear", while a trailing
			// '.' stops the name before it.
			while (!AtEnd())
			{
				if (IsIdentTail(Peek()) || Peek() == '-')
				{
					Advance();
				}
				else if (Peek() == '.' && IsIdentTail(Peek(1)))
				{
					Advance();
					Advance();
				}
				else
				{
					break;
				}
			}
			string name = source.Substring(start, pos - start);
			if (!name.StartsWith("CB-", StringComparison.Ordinal))
			{
				Add(nameLine, true, "Library names must start with CB-.", "Use the project format: library CB-Generation; library CB-HTML; library CB-Python;");
			}
			else if (name.Length == 3)
			{
				Add(nameLine, true, "Library name is missing the part after CB-.", "Use a name such as CB-Math or CB-Generation.");
			}
			else if (!IsIdentStart(name[3]))
			{
				Add(nameLine, true, "Library name must have a readable name after CB-.", "Use a letter or underscore after CB-.");
			}
			else if (!IsKnownLibrary(name))
			{
				Add(nameLine, false, "Custom CB library '" + name + "' is not built in.", "Custom CB-* library labels are allowed. This name is not in the built-in catalog.");
			}

			SkipInlineSpaces();
			if (AtEnd()) return;
			if (Peek() == ';')
			{
				Advance();
				return;
			}
			// A newline or comment ends the statement but is left unconsumed, so the next
			// SkipWsComments in ParseProgram handles it.
			if (IsNewLine(Peek()) || Peek() == '#') return;
			if (Peek() == '/' && Peek(1) == '/') return;
			Add(line, true, "Unexpected text after library name.", "End the library line after the name, or add ; before another same-line statement.");
			RecoverToBoundary();
		}

		/// <summary>
		/// Returns true with the name and pos just past '=' and any following whitespace or
		/// comments. Otherwise pos goes back to where it started, so the leading word is parsed
		/// again as a value. The only exception is a bare "=", which is reported and consumed.
		/// </summary>
		private bool TryConsumeAssignment(int statementLine, out string assignmentName)
		{
			assignmentName = null;
			int save = pos;
			if (AtEnd() || !IsIdentStart(Peek()))
			{
				// At the end of input Peek returns '\0', so this branch only fires on an actual
				// '='.
				if (Peek() == '=')
				{
					Add(statementLine, true, "u256 assignment is missing a name.", "Use u256 result = EXPR;");
					Advance();
					SkipWsComments();
				}
				return false;
			}
			int nameStart = pos;
			while (!AtEnd() && IsIdentTail(Peek()))
			{
				Advance();
			}
			string name = source.Substring(nameStart, pos - nameStart);
			int afterName = pos;
			SkipInlineSpaces();
			if (!AtEnd() && Peek() == '=')
			{
				assignmentName = name;
				Advance();
				SkipWsComments();
				return true;
			}
			// For "u256 my-x = 3" the name read is "my", the next character is '-', and an '=' is
			// still ahead on the line, so this error is added and parsing restarts at "my". When
			// the '=' sits on the following line nothing is reported here.
			if (LineHasEqualsBeforeTerminator(afterName))
			{
				Add(statementLine, true, "Invalid u256 assignment name or spacing.", "The compiler accepts u256 name = EXPR; where name uses letters, numbers, and underscores only.");
			}
			pos = save;
			return false;
		}

		/// <summary>
		/// Folds left to right with no precedence: "2 + 3 * 4" evaluates as (2 + 3) * 4 = 20, so
		/// overflow checks follow that order. The assignment is recorded only when the statement
		/// reaches a normal end: end of input, newline, comment, or ';'.
		/// </summary>
		private void ParseOperatorTail(BigInteger current, bool hasAssignment, string assignmentName)
		{
			while (true)
			{
				SkipInlineSpaces();
				if (AtEnd())
				{
					StoreAssignment(hasAssignment, assignmentName);
					return;
				}
				if (IsNewLine(Peek()))
				{
					Advance();
					StoreAssignment(hasAssignment, assignmentName);
					return;
				}
				// SkipLineComment stops before the newline, which ParseProgram then skips.
				if (Peek() == '#')
				{
					SkipLineComment();
					StoreAssignment(hasAssignment, assignmentName);
					return;
				}
				if (Peek() == '/' && Peek(1) == '/')
				{
					SkipLineComment();
					StoreAssignment(hasAssignment, assignmentName);
					return;
				}
				if (Peek() == ';')
				{
					Advance();
					StoreAssignment(hasAssignment, assignmentName);
					return;
				}
				// Another keyword on the same line without ';' is reported, and nothing is
				// consumed, so ParseProgram parses that keyword as the next statement.
				if (IsStatementStartHere())
				{
					Add(line, true, "Missing statement boundary before the next statement.", "Put the next statement on a new line or add ; between same-line statements. Example: save 1; save 2;");
					return;
				}
				int opLine = line;
				string op = ReadOperator();
				// ReadOperator may already have added a more specific diagnostic. This general one
				// is added for every null result, and the rest of the line is then skipped.
				if (op == null)
				{
					Add(opLine, true, "Expected an operator or statement end.", "Supported operators are +, -, *, &, |, ^, <<, and >>. End the statement with a newline or ;.");
					RecoverToBoundary();
					return;
				}
				// Whitespace, newlines and comments are skipped after an operator, so "save 1 +"
				// followed by "2" on the next line is one statement.
				SkipWsComments();
				if (AtEnd() || Peek() == ';')
				{
					// This returns without consuming the ';' and without recording the assignment.
					Add(opLine, true, "Expression ends with an operator.", "Add a value after " + op + ".");
					return;
				}
				BigInteger right;
				if (!ParseValue("after " + op, out right))
				{
					RecoverToBoundary();
					return;
				}
				current = ApplyOperator(current, right, op, opLine);
			}
		}

		/// <summary>
		/// Only complete u256 assignments reach this point. Each one replaces the slot name, and
		/// any assignment after the first adds a note.
		/// </summary>
		private void StoreAssignment(bool hasAssignment, string assignmentName)
		{
			if (!hasAssignment) return;
			if (hasNamedSlot)
			{
				Add(line, false, "This legacy fallback check saw another named value.", "The RalnoTor compiler supports many variables.");
			}
			hasNamedSlot = true;
			namedSlotName = assignmentName ?? "";
		}

		/// <summary>
		/// Checks, in order: end of input, an operator symbol where a value should be, the
		/// constants max, zero and one, identifiers, numbers, and parentheses. On false the caller
		/// skips to the next boundary.
		/// </summary>
		private bool ParseValue(string place, out BigInteger value)
		{
			value = BigInteger.Zero;
			SkipWsComments();
			int valueLine = line;
			if (AtEnd())
			{
				Add(valueLine, true, "Missing value " + place + ".", "Use a number, zero, one, max, or a named value.");
				return false;
			}
			char ch = Peek();
			if (ch == '+' || ch == '-' || ch == '*' || ch == '&' || ch == '|' || ch == '^' || ch == '<' || ch == '>' || ch == '=')
			{
				Add(valueLine, true, "Missing value " + place + ".", "The compiler expected a number, constant, or named value before this symbol.");
				return false;
			}
			// The constants are tried before identifiers, and TryConsumeConstant requires a whole
			// word, so "maxed" is read as an identifier rather than as max.
			if (TryConsumeConstant("max", MaxU256, out value)) return true;
			if (TryConsumeConstant("zero", BigInteger.Zero, out value)) return true;
			if (TryConsumeConstant("one", BigInteger.One, out value)) return true;
			if (IsIdentStart(ch))
			{
				string name = ReadIdentifier();
				// Named values always evaluate to zero here, so "u256 x = max" followed by "save x
				// + 1" reports no overflow. A name other than the remembered one is still
				// accepted, with a note.
				if (hasNamedSlot)
				{
					value = BigInteger.Zero;
					if (!string.Equals(name, namedSlotName, StringComparison.Ordinal))
					{
						Add(valueLine, false, "Named value '" + name + "' uses the current named slot.", "The RalnoTor compiler supports many variables.");
					}
					return true;
				}
				Add(valueLine, true, "Unknown named value '" + name + "'.", "Only zero, one, max, or a previously assigned u256 name can be used here.");
				return false;
			}
			if (char.IsDigit(ch) || ch == '_')
			{
				return ParseNumber(out value);
			}
			// One parenthesis is consumed and false is returned, so the caller skips the rest of
			// the line after this note.
			if (ch == '(' || ch == ')')
			{
				Add(valueLine, false, "Parentheses are supported by the enhanced compiler.", "Native fallback may reject this, but Studio Build .cba supports it.");
				Advance();
				return false;
			}
			Add(valueLine, true, "Unexpected value token '" + ch + "'.", "Use decimal, 0x hex, 0b binary, zero, one, max, or a named value.");
			Advance();
			return false;
		}

		/// <summary>
		/// Reads a decimal, 0x hex or 0b binary literal, skipping '_' anywhere, so "0x1F" gives 31
		/// and "1_000" gives 1000. Returns false on a bad digit, no digits, letters stuck to the
		/// number, or a value above 256 bits.
		/// </summary>
		private bool ParseNumber(out BigInteger value)
		{
			value = BigInteger.Zero;
			int numberLine = line;
			int tokenStart = pos;
			int radix = 10;
			if (Peek() == '0' && (Peek(1) == 'x' || Peek(1) == 'X'))
			{
				radix = 16;
				Advance();
				Advance();
			}
			else if (Peek() == '0' && (Peek(1) == 'b' || Peek(1) == 'B'))
			{
				radix = 2;
				Advance();
				Advance();
			}
			bool sawDigit = false;
			bool hadOverflow = false;
			while (!AtEnd())
			{
				char ch = Peek();
				if (ch == '_')
				{
					Advance();
					continue;
				}
				// DigitValue accepts hex letters in every base, so "12a" stops at 'a' with an
				// invalid-digit error rather than the stuck-to-text error, while "12g" ends the
				// digits and reaches the stuck-to-text check.
				int digit = DigitValue(ch);
				if (digit < 0) break;
				if (digit >= radix)
				{
					Add(numberLine, true, "Digit '" + ch + "' is not valid for this number base.", radix == 2 ? "Binary literals can only use 0 and 1." : "Check the literal prefix and digits.");
					Advance();
					return false;
				}
				sawDigit = true;
				value = value * radix + digit;
				// Overflow is reported once per literal, but the loop keeps consuming digits so
				// the whole literal is skipped.
				if (!hadOverflow && value > MaxU256)
				{
					Add(numberLine, true, "Number literal is bigger than 256 bits.", "Use a smaller literal. max is the largest allowed u256 value.");
					hadOverflow = true;
				}
				Advance();
			}
			if (!sawDigit)
			{
				// For a bare "0x" this shows "0x"; Math.Max keeps the quoted text at least one
				// character long.
				string raw = source.Substring(tokenStart, Math.Max(1, pos - tokenStart));
				Add(numberLine, true, "Number literal '" + raw + "' has no digits.", "Add digits after 0x/0b, or remove stray underscores.");
				return false;
			}
			if (!AtEnd() && IsIdentStart(Peek()))
			{
				string tail = ReadIdentifier();
				Add(numberLine, true, "Number is stuck to text '" + tail + "'.", "Put an operator or whitespace between numbers and names.");
				return false;
			}
			return !hadOverflow;
		}

		/// <summary>
		/// Values are never negative and stay within 256 bits, because literals over the limit are
		/// rejected and every result is masked. Overflow is reported, then truncated: max + 1
		/// reports an error and continues as 0.
		/// </summary>
		private BigInteger ApplyOperator(BigInteger left, BigInteger right, string op, int opLine)
		{
			BigInteger result = left;
			if (op == "+")
			{
				result = left + right;
				if (result > MaxU256)
				{
					Add(opLine, true, "Addition overflows 256 bits.", "The native compiler returns CB_ERR_OVERFLOW for this expression.");
				}
			}
			else if (op == "-")
			{
				// Underflow is reported and the result clamped to zero, so later checks in the
				// same statement start from 0.
				if (left < right)
				{
					Add(opLine, true, "Subtraction underflows below zero.", "u256 cannot store negative numbers.");
					result = BigInteger.Zero;
				}
				else
				{
					result = left - right;
				}
			}
			else if (op == "*")
			{
				result = left * right;
				if (result > MaxU256)
				{
					Add(opLine, true, "Multiplication overflows 256 bits.", "Use smaller operands or split the operation.");
				}
			}
			else if (op == "&")
			{
				result = left & right;
			}
			else if (op == "|")
			{
				result = left | right;
			}
			else if (op == "^")
			{
				result = left ^ right;
			}
			else if (op == "<<" || op == ">>")
			{
				// The range check runs before the cast, so (int)right always holds a value from 0
				// to 255. An out-of-range shift reports an error and leaves left unchanged.
				if (right > 255)
				{
					Add(opLine, true, "Shift count is outside 0..255.", "The native compiler returns CB_ERR_RANGE for shifts above 255.");
					return left;
				}
				int shift = (int)right;
				if (op == "<<")
				{
					result = left << shift;
					// For example 2 << 255 equals 2^256, which is reported and then masked to 0.
					if (result > MaxU256)
					{
						Add(opLine, true, "Left shift overflows 256 bits.", "Shift fewer bits or use a smaller value.");
					}
				}
				else
				{
					result = left >> shift;
				}
			}
			return result & MaxU256;
		}

		/// <summary>
		/// Consumes and returns one of + - * &amp; | ^ &lt;&lt; &gt;&gt;. Otherwise it returns
		/// null. For ** or a single '&lt;' or '&gt;' it adds an error and consumes what it read.
		/// For a listed unsupported symbol it adds an error and consumes that symbol. Any other
		/// character is left in place with no diagnostic.
		/// </summary>
		private string ReadOperator()
		{
			char ch = Peek();
			if (ch == '+') { Advance(); return "+"; }
			if (ch == '-') { Advance(); return "-"; }
			if (ch == '*')
			{
				Advance();
				if (!AtEnd() && Peek() == '*')
				{
					Add(line, true, "Power operator ** is not supported yet.", "Use repeated multiplication or a future CB-Math call.");
					Advance();
					return null;
				}
				return "*";
			}
			if (ch == '&') { Advance(); return "&"; }
			if (ch == '|') { Advance(); return "|"; }
			if (ch == '^') { Advance(); return "^"; }
			if (ch == '<')
			{
				Advance();
				if (!AtEnd() && Peek() == '<')
				{
					Advance();
					return "<<";
				}
				Add(line, true, "Single < is not an operator.", "Use << for left shift.");
				return null;
			}
			if (ch == '>')
			{
				Advance();
				if (!AtEnd() && Peek() == '>')
				{
					Advance();
					return ">>";
				}
				Add(line, true, "Single > is not an operator.", "Use >> for right shift.");
				return null;
			}
			if (ch == '/' || ch == '%' || ch == '[' || ch == ']' || ch == '{' || ch == '}' || ch == ',' || ch == '.' || ch == ':')
			{
				Add(line, true, "Unsupported operator or symbol '" + ch + "'.", "Supported operators are +, -, *, &, |, ^, <<, and >>.");
				Advance();
				return null;
			}
			return null;
		}

		/// <summary>
		/// Matches name only as a whole word: "max1" and "maxi" fail because the next character is
		/// an identifier character. pos moves only on success.
		/// </summary>
		private bool TryConsumeConstant(string name, BigInteger constant, out BigInteger value)
		{
			value = BigInteger.Zero;
			if (!StartsWith(name)) return false;
			int after = pos + name.Length;
			if (after < source.Length && IsIdentTail(source[after])) return false;
			pos = after;
			value = constant;
			return true;
		}

		/// <summary>
		/// Returns "" without moving when the current character cannot start an identifier.
		/// </summary>
		private string ReadIdentifier()
		{
			int start = pos;
			if (!AtEnd() && IsIdentStart(Peek()))
			{
				Advance();
				while (!AtEnd() && IsIdentTail(Peek()))
				{
					Advance();
				}
			}
			return source.Substring(start, pos - start);
		}

		/// <summary>
		/// Reads up to whitespace or ';' for the unknown-command message. When it reads nothing, as
		/// at a ';', the single current character is returned.
		/// </summary>
		private string ReadProblemWord()
		{
			int start = pos;
			while (!AtEnd() && !char.IsWhiteSpace(Peek()) && Peek() != ';')
			{
				Advance();
			}
			if (pos == start) return Peek().ToString();
			return source.Substring(start, pos - start);
		}

		/// <summary>
		/// Consumes up to and including the next ';' or newline, so parsing resumes at the next
		/// statement. A CRLF pair is consumed as one step by Advance.
		/// </summary>
		private void RecoverToBoundary()
		{
			while (!AtEnd())
			{
				if (Peek() == ';')
				{
					Advance();
					return;
				}
				if (IsNewLine(Peek()))
				{
					Advance();
					return;
				}
				Advance();
			}
		}

		/// <summary>
		/// Scans forward from scanStart without moving pos, and stops at ';', a newline, '#' or
		/// "//".
		/// </summary>
		private bool LineHasEqualsBeforeTerminator(int scanStart)
		{
			int p = scanStart;
			while (p < source.Length)
			{
				char ch = source[p];
				if (ch == '=') return true;
				if (ch == ';' || ch == '\r' || ch == '\n' || ch == '#') return false;
				if (ch == '/' && p + 1 < source.Length && source[p + 1] == '/') return false;
				p++;
			}
			return false;
		}

		/// <summary>
		/// Uses the same four keywords and separator rule as ParseStatement, so what counts as a
		/// missing boundary matches what would start a new statement.
		/// </summary>
		private bool IsStatementStartHere()
		{
			return StartsWithKeyword("library", 7) ||
				StartsWithKeyword("save", 4) ||
				StartsWithKeyword("return", 6) ||
				StartsWithKeyword("u256", 4);
		}

		/// <summary>
		/// length is the keyword's own length; callers pass it explicitly alongside the text.
		/// </summary>
		private bool StartsWithKeyword(string keyword, int length)
		{
			if (!StartsWith(keyword)) return false;
			int after = pos + length;
			return IsSeparatorAt(after);
		}

		private bool StartsWith(string text)
		{
			if (pos + text.Length > source.Length) return false;
			return string.CompareOrdinal(source, pos, text, 0, text.Length) == 0;
		}

		/// <summary>
		/// The end of the source, space, tab, CR, LF, '#' and "//" count as separators. ';' does
		/// not.
		/// </summary>
		private bool IsSeparatorAt(int index)
		{
			if (index >= source.Length) return true;
			char ch = source[index];
			if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '#') return true;
			return ch == '/' && index + 1 < source.Length && source[index + 1] == '/';
		}

		private bool IsKnownLibrary(string value)
		{
			for (int i = 0; i < KnownLibraries.Length; i++)
			{
				if (string.Equals(value, KnownLibraries[i], StringComparison.Ordinal)) return true;
			}
			return false;
		}

		/// <summary>
		/// Crosses newlines, unlike SkipInlineSpaces, so it is used only where a statement or value
		/// may continue onto later lines.
		/// </summary>
		private void SkipWsComments()
		{
			while (!AtEnd())
			{
				char ch = Peek();
				if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n')
				{
					Advance();
					continue;
				}
				if (ch == '#')
				{
					SkipLineComment();
					continue;
				}
				if (ch == '/' && Peek(1) == '/')
				{
					SkipLineComment();
					continue;
				}
				break;
			}
		}

		private void SkipInlineSpaces()
		{
			while (!AtEnd() && (Peek() == ' ' || Peek() == '\t'))
			{
				Advance();
			}
		}

		/// <summary>
		/// Stops before the newline, leaving it for the caller, which treats it as a statement end.
		/// </summary>
		private void SkipLineComment()
		{
			while (!AtEnd() && !IsNewLine(Peek()))
			{
				Advance();
			}
		}

		private bool AtEnd()
		{
			return pos >= source.Length;
		}

		private char Peek()
		{
			return Peek(0);
		}

		/// <summary>
		/// Returns '\0' past the end, so lookahead like Peek(1) needs no bounds check.
		/// </summary>
		private char Peek(int offset)
		{
			int at = pos + offset;
			return at >= source.Length ? '\0' : source[at];
		}

		/// <summary>
		/// A no-op at the end of input. CRLF is consumed as one step and counts one line, and a
		/// lone CR also counts one, matching the lines split in the constructor.
		/// </summary>
		private void Advance()
		{
			if (AtEnd()) return;
			char ch = source[pos++];
			if (ch == '\r')
			{
				if (pos < source.Length && source[pos] == '\n')
				{
					pos++;
				}
				line++;
			}
			else if (ch == '\n')
			{
				line++;
			}
		}

		private static bool IsNewLine(char ch)
		{
			return ch == '\r' || ch == '\n';
		}

		/// <summary>
		/// ASCII letters and '_' only; other Unicode letters do not start an identifier here.
		/// </summary>
		private static bool IsIdentStart(char ch)
		{
			return ch == '_' || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
		}

		private static bool IsIdentTail(char ch)
		{
			return IsIdentStart(ch) || (ch >= '0' && ch <= '9');
		}

		/// <summary>
		/// Gives 0 to 15 for decimal and hex digits in either case, and -1 otherwise, whatever the
		/// radix; ParseNumber rejects values at or above its radix.
		/// </summary>
		private static int DigitValue(char ch)
		{
			if (ch >= '0' && ch <= '9') return ch - '0';
			if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
			if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
			return -1;
		}


		/// <summary>
		/// Copies the raw source line for targetLine into the diagnostic, or "" when the line
		/// number is out of range.
		/// </summary>
		private void Add(int targetLine, bool isError, string message, string hint)
		{
			string rawLine = "";
			if (targetLine >= 1 && targetLine <= lines.Length)
			{
				rawLine = lines[targetLine - 1];
			}
			diagnostics.Add(new CbpDiagnostic(targetLine, isError, message, hint, rawLine));
		}
	}
}
