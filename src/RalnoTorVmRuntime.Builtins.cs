/*
 * Runs the script's calls to built-in functions: the function name is tested against a long chain
 * of string comparisons, and the first match turns its CbValue arguments into .NET values and
 * produces a CbValue result. TryCallHotBuiltin is checked before the chain, so any name it handles
 * never reaches the branches below. Branches work with the console streams, the file system, the
 * ui object, the GPU and native index bridges, and the tagged index cache. Some also read or write
 * VM state: profile, gpuBudgetBytes, generationOptimizedLastBackend, result and the shared Random.
 * Several names are aliases that run identical code, and a name no branch matches ends in a
 * CbVmRuntimeException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Numerics;
using System.Security.Cryptography;

internal static partial class RalnoTorVmRuntime {
    private sealed partial class CbVm {
        /// <summary>
        /// Each name is compared with ordinal string equality, so names are case-sensitive and the
        /// first matching branch wins. A new builtin must go before the final throw, and a name
        /// that repeats an earlier one would never run. Each branch checks the argument count
        /// before it touches args, so the indexing that follows stays within the list.
        /// </summary>
        private CbValue CallBuiltin(string name, List<CbValue> args) {
            // Filled only when the hot dispatcher reports a match; otherwise it is ignored.
            CbValue hot;
            // The hot dispatcher runs before the chain, so it takes priority over any branch below
            // with the same name.
            if (TryCallHotBuiltin(name, args, out hot)) return hot;
            // Each argument is formatted and written with nothing between them, so print("a", "b")
            // writes "ab". Both names return Null, and zero arguments write nothing.
            if (name == "print" || name == "console.print") { for (int i = 0; i < args.Count; i++) output.Write(Format(args[i])); return CbValue.Null; }
            // Writes the arguments the same way as print, then ends the line once after all of
            // them; with no arguments it writes only the line break.
            if (name == "println" || name == "console.println") { for (int i = 0; i < args.Count; i++) output.Write(Format(args[i])); output.WriteLine(); return CbValue.Null; }
            // Only the first argument is used, as a prompt written before the read, and any others
            // are ignored. At end of input ReadLine returns null, which becomes an empty string
            // here.
            if (name == "input" || name == "console.readLine") { if (args.Count > 0) output.Write(Format(args[0])); return CbValue.FromString(input.ReadLine() ?? ""); }
            // Reads one line, trims it and hands it to ParseNumber; at end of input ParseNumber
            // receives an empty string.
            if (name == "input.number" || name == "console.readNumber") { if (args.Count > 0) output.Write(Format(args[0])); return ParseNumber((input.ReadLine() ?? "").Trim()); }
            // The argument goes through the same Format used for printing, so the string matches
            // what print would write.
            if (name == "to_string") { RequireArgs(name, args, 1); return CbValue.FromString(Format(args[0])); }
            // Each parse_ builtin formats its argument to text, trims it, parses it with
            // ParseNumber and converts the result to the type named in the last argument. A value
            // that is already a number is therefore read back from its formatted text.
            if (name == "parse_u256") { RequireArgs(name, args, 1); return ConvertForType(ParseNumber(Format(args[0]).Trim()), "u256"); }
            if (name == "parse_i256") { RequireArgs(name, args, 1); return ConvertForType(ParseNumber(Format(args[0]).Trim()), "i256"); }
            // Same path as parse_u256; only the target type name given to ConvertForType differs.
            if (name == "parse_f64") { RequireArgs(name, args, 1); return ConvertForType(ParseNumber(Format(args[0]).Trim()), "f64"); }
            if (name == "parse_f128") { RequireArgs(name, args, 1); return ConvertForType(ParseNumber(Format(args[0]).Trim()), "f128"); }
            if (name == "parse_f256") { RequireArgs(name, args, 1); return ConvertForType(ParseNumber(Format(args[0]).Trim()), "f256"); }
            // The _or variants pass the raw text argument, the fallback in the second argument and
            // the target type to ParseNumberOr instead of parsing here.
            if (name == "parse_u256_or") { RequireArgs(name, args, 2); return ParseNumberOr(args[0], args[1], "u256"); }
            if (name == "parse_i256_or") { RequireArgs(name, args, 2); return ParseNumberOr(args[0], args[1], "i256"); }
            if (name == "parse_f64_or") { RequireArgs(name, args, 2); return ParseNumberOr(args[0], args[1], "f64"); }
            if (name == "parse_f128_or") { RequireArgs(name, args, 2); return ParseNumberOr(args[0], args[1], "f128"); }
            if (name == "parse_f256_or") { RequireArgs(name, args, 2); return ParseNumberOr(args[0], args[1], "f256"); }
            // Arrays report their element count and strings their length in UTF-16 code units; any
            // other kind gives 0 rather than an error, so len(5) is 0.
            if (name == "len") { RequireArgs(name, args, 1); return IntegerValue(args[0].Kind == CbValueKind.Array ? args[0].Array.Count : args[0].Kind == CbValueKind.String ? args[0].String.Length : 0); }
            if (name == "assert") {
                // Accepts the condition alone or the condition plus a message.
                RequireArgsRange(name, args, 1, 2);
                // A condition that is not truthy throws with the formatted second argument as its
                // message, or with the default text when only one argument was given.
                if (!Truthy(args[0])) throw new CbVmRuntimeException(args.Count == 2 ? Format(args[1]) : "Assertion failed.");
                return CbValue.Null;
            }
            // Appends in place and returns the same array value, so the caller's array and the
            // returned one both show the new element.
            if (name == "array.push") { RequireArgs(name, args, 2); RequireArray(args[0]).Add(args[1]); return args[0]; }
            // Removes and returns the last element, changing the array in place.
            if (name == "array.pop") {
                RequireArgs(name, args, 1);
                List<CbValue> values = RequireArray(args[0]);
                // An empty array is rejected before indexing, because Count - 1 would be -1.
                if (values.Count == 0) throw new CbVmRuntimeException("Cannot pop an empty array.");
                CbValue last = values[values.Count - 1];
                values.RemoveAt(values.Count - 1);
                return last;
            }
            // Takes a start and an optional count and returns a new list, leaving the source array
            // unchanged.
            if (name == "array.slice") {
                RequireArgsRange(name, args, 2, 3);
                List<CbValue> values = RequireArray(args[0]);
                // SliceIndex receives the array length as its bound, and the count defaults to
                // everything after start.
                int start = SliceIndex(args[1], values.Count, "array.slice start");
                // Example: with five elements and start 2, leaving out the count gives 5 - 2 = 3,
                // so elements 2, 3 and 4 are returned.
                int count = args.Count == 3 ? SliceCount(args[2], values.Count - start, "array.slice count") : values.Count - start;
                // GetRange copies the chosen elements into a new list, so later pushes to either
                // array do not affect the other, though the elements themselves are shared.
                return CbValue.FromArray(values.GetRange(start, count));
            }
            // Scans from the front with Equal and stops at the first match; an empty array gives
            // False.
            if (name == "array.contains") { RequireArgs(name, args, 2); List<CbValue> values = RequireArray(args[0]); for (int i = 0; i < values.Count; i++) if (Equal(values[i], args[1])) return CbValue.True; return CbValue.False; }
            // Returns the index of the first equal element, or -1 when no element matches or the
            // array is empty.
            if (name == "array.index_of") { RequireArgs(name, args, 2); List<CbValue> values = RequireArray(args[0]); for (int i = 0; i < values.Count; i++) if (Equal(values[i], args[1])) return IntegerValue(i); return IntegerValue(-1); }
            // Every element and the separator go through Format, so mixed kinds can be joined; an
            // empty array gives an empty string.
            if (name == "array.join") { RequireArgs(name, args, 2); List<CbValue> values = RequireArray(args[0]); string[] parts = new string[values.Count]; for (int i = 0; i < values.Count; i++) parts[i] = Format(values[i]); return CbValue.FromString(string.Join(Format(args[1]), parts)); }
            // Reverses in place and returns the same array value, not a copy.
            if (name == "array.reverse") { RequireArgs(name, args, 1); RequireArray(args[0]).Reverse(); return args[0]; }
            // Uses the invariant culture, so the result does not change with the machine's
            // language settings.
            if (name == "string.upper") { RequireArgs(name, args, 1); return CbValue.FromString(Format(args[0]).ToUpperInvariant()); }
            if (name == "string.lower") { RequireArgs(name, args, 1); return CbValue.FromString(Format(args[0]).ToLowerInvariant()); }
            // Both sides are formatted to text first and compared with case-sensitive ordinal
            // matching.
            if (name == "string.contains") { RequireArgs(name, args, 2); return CbValue.FromBoolean(Format(args[0]).Contains(Format(args[1]))); }
            // Ordinal comparison is passed explicitly, so the culture does not affect the match.
            if (name == "string.starts_with") { RequireArgs(name, args, 2); return CbValue.FromBoolean(Format(args[0]).StartsWith(Format(args[1]), StringComparison.Ordinal)); }
            if (name == "string.ends_with") { RequireArgs(name, args, 2); return CbValue.FromBoolean(Format(args[0]).EndsWith(Format(args[1]), StringComparison.Ordinal)); }
            // Works like array.slice but on UTF-16 code units of the formatted text.
            if (name == "string.substring") {
                RequireArgsRange(name, args, 2, 3);
                string text = Format(args[0]);
                int start = SliceIndex(args[1], text.Length, "string.substring start");
                // Example: for "hello" with start 1 and no count, the count is 5 - 1 = 4 and the
                // result is "ello".
                int count = args.Count == 3 ? SliceCount(args[2], text.Length - start, "string.substring count") : text.Length - start;
                return CbValue.FromString(text.Substring(start, count));
            }
            // Trims white space from both ends of the formatted text.
            if (name == "string.trim") { RequireArgs(name, args, 1); return CbValue.FromString(Format(args[0]).Trim()); }
            // Every occurrence of the second argument is replaced with the third.
            if (name == "string.replace") { RequireArgs(name, args, 3); return CbValue.FromString(Format(args[0]).Replace(Format(args[1]), Format(args[2]))); }
            // StringSplitOptions.None keeps empty pieces, so "a,,b" split on "," gives three
            // elements with an empty string in the middle. Each piece becomes a string value in a
            // new array.
            if (name == "string.split") { RequireArgs(name, args, 2); string[] parts = Format(args[0]).Split(new string[] { Format(args[1]) }, StringSplitOptions.None); List<CbValue> values = new List<CbValue>(parts.Length); for (int i = 0; i < parts.Length; i++) values.Add(CbValue.FromString(parts[i])); return CbValue.FromArray(values); }
            // Ordinal search that returns -1 when the second string does not occur.
            if (name == "string.index_of") { RequireArgs(name, args, 2); return IntegerValue(Format(args[0]).IndexOf(Format(args[1]), StringComparison.Ordinal)); }
            // The count is bounded first, then the output length is worked out in long so the
            // product cannot overflow int. Guarded profiles reject more than 10,000,000 characters
            // and every profile rejects more than int.MaxValue. Example: a 20-character text
            // repeated 600,000 times needs 12,000,000 characters and throws unless the profile is
            // uncapped. The StringBuilder is sized once from the checked length.
            if (name == "string.repeat") { RequireArgs(name, args, 2); string text = Format(args[0]); int count = BoundedInt(args[1], "string.repeat count", 0, UsageMaximum(1000000)); long outputLength = (long)text.Length * count; if ((!profile.Uncapped && outputLength > 10000000) || outputLength > int.MaxValue) throw new CbVmRuntimeException(profile.Uncapped ? "string.repeat output exceeds the Runtime string representation limit." : "string.repeat output exceeds 10,000,000 characters."); StringBuilder sb = new StringBuilder((int)outputLength); for (int i = 0; i < count; i++) sb.Append(text); return CbValue.FromString(sb.ToString()); }
            // A Float argument keeps its kind and uses Math.Abs on the double; every other kind
            // goes through AsInteger and comes back as an integer.
            if (name == "math.abs" || name == "CB-Math.abs") { RequireArgs(name, args, 1); return args[0].Kind == CbValueKind.Float ? FloatValue(Math.Abs(args[0].Float)) : IntegerValue(BigInteger.Abs(AsInteger(args[0]))); }
            // Returns one of the original arguments unchanged, so its kind is kept; on a tie
            // Compare gives 0 and the first argument is returned.
            if (name == "math.min" || name == "CB-Math.min") { RequireArgs(name, args, 2); return Compare(args[0], args[1]) <= 0 ? args[0] : args[1]; }
            // On a tie the first argument is returned, the same as math.min.
            if (name == "math.max" || name == "CB-Math.max") { RequireArgs(name, args, 2); return Compare(args[0], args[1]) >= 0 ? args[0] : args[1]; }
            // Arguments are value, low and high: a value below low gives low, above high gives
            // high, and otherwise the value itself. Example: clamp(5, 1, 3) passes the low test,
            // fails the high test and returns 3. When low is above high, the low test runs first.
            if (name == "math.clamp" || name == "CB-Math.clamp") { RequireArgs(name, args, 3); return Compare(args[0], args[1]) < 0 ? args[1] : Compare(args[0], args[2]) > 0 ? args[2] : args[0]; }
            // The argument is converted to double, so a negative input gives NaN as a Float value.
            if (name == "math.sqrt" || name == "CB-Math.sqrt") { RequireArgs(name, args, 1); return FloatValue(Math.Sqrt(AsDouble(args[0]))); }
            // The fallback is returned unchanged, with its own kind, when the root is NaN or
            // infinite. Example: sqrt_or(-4, 0) returns 0.
            if (name == "math.sqrt_or" || name == "CB-Math.sqrt_or") { RequireArgs(name, args, 2); double value = Math.Sqrt(AsDouble(args[0])); return double.IsNaN(value) || double.IsInfinity(value) ? args[1] : FloatValue(value); }
            // Division and its fallback are left entirely to DivideOr.
            if (name == "math.divide_or" || name == "CB-Math.divide_or") { RequireArgs(name, args, 3); return DivideOr(args[0], args[1], args[2]); }
            // The value is floored as a double and then turned into a BigInteger; BigInteger's
            // double constructor throws OverflowException for NaN or infinity.
            if (name == "math.floor" || name == "CB-Math.floor") { RequireArgs(name, args, 1); return IntegerValue(new BigInteger(Math.Floor(AsDouble(args[0])))); }
            if (name == "math.ceil" || name == "CB-Math.ceil") { RequireArgs(name, args, 1); return IntegerValue(new BigInteger(Math.Ceiling(AsDouble(args[0])))); }
            // MidpointRounding.AwayFromZero sends halves away from zero, so 2.5 becomes 3 and -2.5
            // becomes -3.
            if (name == "math.round" || name == "CB-Math.round") { RequireArgs(name, args, 1); return IntegerValue(new BigInteger(Math.Round(AsDouble(args[0]), MidpointRounding.AwayFromZero))); }
            // A Float on either side gives a double result from Math.Pow. Otherwise BigInteger.Pow
            // runs with an exponent bounded to 0 through UsageMaximum(1000000). Example: pow(2,
            // 10) gives the integer 1024, while pow(2, -1) with two integers is rejected by the
            // bound.
            if (name == "math.pow" || name == "CB-Math.pow") { RequireArgs(name, args, 2); return args[0].Kind == CbValueKind.Float || args[1].Kind == CbValueKind.Float ? FloatValue(Math.Pow(AsDouble(args[0]), AsDouble(args[1]))) : IntegerValue(BigInteger.Pow(AsInteger(args[0]), BoundedInt(args[1], "math.pow integer exponent", 0, UsageMaximum(1000000)))); }
            // The argument is taken as a double in radians, the unit Math.Sin uses.
            if (name == "math.sin" || name == "CB-Math.sin") { RequireArgs(name, args, 1); return FloatValue(Math.Sin(AsDouble(args[0]))); }
            if (name == "math.cos" || name == "CB-Math.cos") { RequireArgs(name, args, 1); return FloatValue(Math.Cos(AsDouble(args[0]))); }
            if (name == "math.tan" || name == "CB-Math.tan") { RequireArgs(name, args, 1); return FloatValue(Math.Tan(AsDouble(args[0]))); }
            // Natural logarithm, so zero gives negative infinity and negative input gives NaN.
            if (name == "math.log" || name == "CB-Math.log") { RequireArgs(name, args, 1); return FloatValue(Math.Log(AsDouble(args[0]))); }
            if (name == "math.exp" || name == "CB-Math.exp") { RequireArgs(name, args, 1); return FloatValue(Math.Exp(AsDouble(args[0]))); }
            // Computes start + (end - start) * t without clamping t. Example: lerp(10, 20, 0.5)
            // gives 15, and t = 2 extrapolates to 30.
            if (name == "math.lerp" || name == "CB-Math.lerp") { RequireArgs(name, args, 3); double start = AsDouble(args[0]); return FloatValue(start + (AsDouble(args[1]) - start) * AsDouble(args[2])); }
            // Three names share this path. The iteration count is bounded to be non-negative,
            // which makes the cast to ulong keep its value, and the work is done by
            // CbRawRuntimeBridge.MixKernel.
            if (name == "math.kernel" || name == "CB-Math.kernel" || name == "CB-Runtime.raw_kernel") { RequireArgs(name, args, 2); return IntegerValue(CbRawRuntimeBridge.MixKernel((ulong)BoundedLong(args[0], name + " iterations", 0, UsageMaximum(1000000000000L)), RequireU64(args[1], name + " seed"))); }
            // Takes the same bounds and seed as math.kernel but runs through ParallelKernel
            // instead of the raw bridge.
            if (name == "CB-Math.kernel_parallel") { RequireArgs(name, args, 2); return IntegerValue(ParallelKernel(BoundedLong(args[0], name + " iterations", 0, UsageMaximum(1000000000000L)), RequireU64(args[1], name + " seed"))); }
            // Random.Next treats max as exclusive, so range(1, 4) yields 1, 2 or 3. The shared
            // Random is locked because System.Random is not thread-safe.
            if (name == "random.range") { RequireArgs(name, args, 2); int min = BoundedInt(args[0], "random.range min", int.MinValue, int.MaxValue), max = BoundedInt(args[1], "random.range max", int.MinValue, int.MaxValue); if (max <= min) throw new CbVmRuntimeException("random.range max must be greater than min."); lock (Random) return IntegerValue(Random.Next(min, max)); }
            // NextDouble returns values from 0 up to but not including 1, so a chance of 0 is
            // never true and a chance of 1 is always true.
            if (name == "random.chance") { RequireArgs(name, args, 1); double value = AsDouble(args[0]); if (value < 0 || value > 1) throw new CbVmRuntimeException("random.chance expects a value from 0..1."); lock (Random) return CbValue.FromBoolean(Random.NextDouble() < value); }
            // Wall-clock milliseconds since the Unix epoch in UTC, so the value can jump if the
            // system clock is changed.
            if (name == "time.nowMs") { RequireArgs(name, args, 0); return IntegerValue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
            // PrepareUpcomingFpsLoop runs before the monotonic microsecond reading is taken.
            if (name == "time.nowUs") { RequireArgs(name, args, 0); PrepareUpcomingFpsLoop(); return IntegerValue(MonotonicMicroseconds()); }
            // Blocks the VM thread for the bounded number of milliseconds; 0 is allowed.
            if (name == "time.sleep") { RequireArgs(name, args, 1); Thread.Sleep(BoundedInt(args[0], "time.sleep milliseconds", 0, int.MaxValue)); return CbValue.Null; }
            if (name == "file.exists") { RequireArgs(name, args, 1); return CbValue.FromBoolean(File.Exists(Format(args[0]))); }
            // Reading goes through ReadTextFile rather than straight to File, unlike
            // file.appendText.
            if (name == "file.readText") { RequireArgs(name, args, 1); return CbValue.FromString(ReadTextFile(Format(args[0]))); }
            if (name == "file.writeText") { RequireArgs(name, args, 2); WriteTextFile(Format(args[0]), Format(args[1])); return CbValue.Null; }
            // File.AppendAllText creates the file when it does not exist and adds the text to the
            // end otherwise.
            if (name == "file.appendText") { RequireArgs(name, args, 2); File.AppendAllText(Format(args[0]), Format(args[1])); return CbValue.Null; }
            // Both names report which runtime mode the profile selects, as one of two fixed
            // strings.
            if (name == "CB-Library.runtime_mode" || name == "CB-Runtime.runtime_mode") { RequireArgs(name, args, 0); return CbValue.FromString(profile.LinkedRuntimes ? "linked-installed-runtimes" : "embedded-generic-plan"); }
            // Reports uncapped or guarded from the same profile flag that the size limits below
            // check.
            if (name == "CB-Library.resource_mode" || name == "CB-Runtime.resource_mode") { RequireArgs(name, args, 0); return CbValue.FromString(profile.Uncapped ? "uncapped" : "guarded"); }
            // Always returns the same fixed string.
            if (name == "CB-Library.execution_path" || name == "CB-Runtime.execution_path") { RequireArgs(name, args, 0); return CbValue.FromString("raw-runtime-services+compatibility-loader"); }
            // The result of CleanupMemory is returned directly.
            if (name == "CB-Runtime.cleanup_memory") { RequireArgs(name, args, 0); return CleanupMemory(); }
            // Each memory builtin takes its own snapshot, so values read by separate calls can
            // come from different moments.
            if (name == "CB-Runtime.working_set_bytes") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeMemory.Snapshot().WorkingSetBytes); }
            if (name == "CB-Runtime.paged_bytes") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeMemory.Snapshot().PagedBytes); }
            if (name == "CB-Runtime.private_bytes") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeMemory.Snapshot().PrivateBytes); }
            if (name == "CB-Runtime.page_fault_count") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeMemory.Snapshot().PageFaultCount); }
            // Both names return the text from ActiveRuntimes.
            if (name == "CB-Library.active_runtimes" || name == "CB-Runtime.active_runtimes") { RequireArgs(name, args, 0); return CbValue.FromString(ActiveRuntimes()); }
            // The profile's effective thread count, not the machine's hardware count.
            if (name == "CB-Library.thread_count" || name == "CB-Runtime.thread_count") { RequireArgs(name, args, 0); return IntegerValue(profile.EffectiveThreadCount); }
            if (name == "CB-Library.hardware_threads" || name == "CB-Runtime.hardware_threads") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeResourcePolicy.HardwareThreadCount); }
            // Both names always return 0.
            if (name == "CB-Library.cpu_thread_budget" || name == "CB-Runtime.cpu_thread_budget") { RequireArgs(name, args, 0); return IntegerValue(0); }
            if (name == "CB-Library.affinity_threads" || name == "CB-Runtime.affinity_threads") { RequireArgs(name, args, 0); return IntegerValue(CbRuntimeResourcePolicy.CurrentAffinityThreadCount); }
            // Four names return the same profile value.
            if (name == "CB-Library.cpu_budget_percent" || name == "CB-Library.cpu_usage_goal_percent" || name == "CB-Runtime.cpu_budget_percent" || name == "CB-Runtime.cpu_usage_goal_percent") { RequireArgs(name, args, 0); return IntegerValue(profile.CpuUsageGoalPercent); }
            if (name == "CB-Library.ram_budget_mb" || name == "CB-Runtime.ram_budget_mb") { RequireArgs(name, args, 0); return IntegerValue(profile.EffectiveMaxMemoryMb); }
            // Names the memory limit mode from the profile's Uncapped flag.
            if (name == "CB-Library.ram_limit_mode" || name == "CB-Runtime.ram_limit_mode") { RequireArgs(name, args, 0); return CbValue.FromString(profile.Uncapped ? "uncapped" : "windows-job+runtime-check"); }
            // Uncapped profiles report 0 and guarded ones a fixed 8192; this does not read
            // gpuBudgetBytes, which CB-GPU.set_budget_mb changes.
            if (name == "CB-Library.vram_budget_mb" || name == "CB-Runtime.vram_budget_mb") { RequireArgs(name, args, 0); return IntegerValue(profile.Uncapped ? 0 : 8192); }
            // Returns the VM's loopIterationLimit field.
            if (name == "CB-Library.loop_limit" || name == "CB-Runtime.loop_limit") { RequireArgs(name, args, 0); return IntegerValue(loopIterationLimit); }
            // Same bounds and call as CB-Math.kernel_parallel under two other names.
            if (name == "CB-Library.parallel_kernel" || name == "CB-Runtime.parallel_kernel") { RequireArgs(name, args, 2); return IntegerValue(ParallelKernel(BoundedLong(args[0], name + " iterations", 0, UsageMaximum(1000000000000L)), RequireU64(args[1], name + " seed"))); }
            // The first three arguments go to ParallelPhysics as doubles, with at least one body
            // and a non-negative step count.
            if (name == "CB-Library.parallel_physics" || name == "CB-Runtime.parallel_physics") { RequireArgs(name, args, 5); return FloatValue(ParallelPhysics(AsDouble(args[0]), AsDouble(args[1]), AsDouble(args[2]), BoundedInt(args[3], name + " bodies", 1, UsageMaximum(100000000)), BoundedLong(args[4], name + " steps", 0, UsageMaximum(1000000000L)))); }
            // The world builtin bounds its width and height to 1 through 1,000,000 whatever the
            // profile, while the body and step limits go through UsageMaximum.
            if (name == "CB-Library.parallel_physics_world" || name == "CB-Runtime.parallel_physics_world") { RequireArgs(name, args, 5); return ParallelPhysicsWorld(BoundedInt(args[0], name + " bodies", 1, UsageMaximum(100000000)), BoundedLong(args[1], name + " steps", 0, UsageMaximum(1000000000L)), BoundedInt(args[2], name + " width", 1, 1000000), BoundedInt(args[3], name + " height", 1, 1000000), RequireU64(args[4], name + " seed")); }
            // The three workload counts may be zero, unlike the body count in the physics
            // builtins, which starts at 1.
            if (name == "CB-Library.parallel_game_step" || name == "CB-Runtime.parallel_game_step") { RequireArgs(name, args, 4); return ParallelGameStep(BoundedInt(args[0], name + " graphics items", 0, UsageMaximum(100000000)), BoundedInt(args[1], name + " physics bodies", 0, UsageMaximum(100000000)), BoundedInt(args[2], name + " AI nodes", 0, UsageMaximum(100000000)), RequireU64(args[3], name + " seed")); }
            if (name == "CB-Storage.exists") { RequireArgs(name, args, 1); return CbValue.FromBoolean(File.Exists(Format(args[0]))); }
            // Writes through WriteRalnoTorText rather than File directly.
            if (name == "CB-Storage.write_text") { RequireArgs(name, args, 2); WriteRalnoTorText(Format(args[0]), Format(args[1])); return CbValue.Null; }
            // Reads through ReadRalnoTorText, the counterpart of CB-Storage.write_text.
            if (name == "CB-Storage.read_text") { RequireArgs(name, args, 1); return CbValue.FromString(ReadRalnoTorText(Format(args[0]))); }
            // If the file is missing the fallback is returned; other read failures still come from
            // ReadRalnoTorText.
            if (name == "CB-Storage.read_text_or") { RequireArgs(name, args, 2); string path = Format(args[0]); return CbValue.FromString(File.Exists(path) ? ReadRalnoTorText(path) : Format(args[1])); }
            // The same plain existence check as file.exists and CB-Storage.exists.
            if (name == "CB-AssetLoader.exists") { RequireArgs(name, args, 1); return CbValue.FromBoolean(File.Exists(Format(args[0]))); }
            // Each asset query passes the formatted path to its own helper.
            if (name == "CB-AssetLoader.is_supported") { RequireArgs(name, args, 1); return CbValue.FromBoolean(IsSupportedAssetPath(Format(args[0]))); }
            if (name == "CB-AssetLoader.kind") { RequireArgs(name, args, 1); return CbValue.FromString(AssetKind(Format(args[0]))); }
            if (name == "CB-AssetLoader.extension") { RequireArgs(name, args, 1); return CbValue.FromString(AssetExtension(Format(args[0]))); }
            if (name == "CB-AssetLoader.mime") { RequireArgs(name, args, 1); return CbValue.FromString(AssetMime(Format(args[0]))); }
            // The size comes back as an integer value from AssetSizeBytes.
            if (name == "CB-AssetLoader.size_bytes") { RequireArgs(name, args, 1); return IntegerValue(AssetSizeBytes(Format(args[0]))); }
            // The builtin name is passed along with the path.
            if (name == "CB-AssetLoader.read_text") { RequireArgs(name, args, 1); return CbValue.FromString(ReadAssetText(Format(args[0]), name)); }
            // Like CB-Storage.read_text_or, the fallback is used only when the file is missing.
            if (name == "CB-AssetLoader.read_text_or") { RequireArgs(name, args, 2); string path = Format(args[0]); return CbValue.FromString(File.Exists(path) ? ReadAssetText(path, name) : Format(args[1])); }
            // The file content comes back as Base64 text from ReadAssetBase64.
            if (name == "CB-AssetLoader.read_base64") { RequireArgs(name, args, 1); return CbValue.FromString(ReadAssetBase64(Format(args[0]))); }
            // The optional second argument caps the bytes read, from 0 to UsageMaximum(1048576);
            // without it the cap is that maximum.
            if (name == "CB-AssetLoader.read_bytes") { RequireArgsRange(name, args, 1, 2); return ReadAssetBytes(Format(args[0]), args.Count == 2 ? BoundedInt(args[1], name + " max bytes", 0, UsageMaximum(1048576)) : UsageMaximum(1048576)); }
            // The result is the string that CopyAsset returns.
            if (name == "CB-AssetLoader.copy") { RequireArgs(name, args, 2); return CbValue.FromString(CopyAsset(Format(args[0]), Format(args[1]))); }
            if (name == "CB-AssetLoader.manifest") { RequireArgs(name, args, 1); return CbValue.FromString(AssetManifest(Format(args[0]))); }
            if (name == "CB-AssetLoader.supported_extensions") { RequireArgs(name, args, 0); return CbValue.FromString(SupportedAssetExtensions()); }
            // The GPU is probed again on every call, and the out values are thrown away here.
            if (name == "CB-GPU.available") { RequireArgs(name, args, 0); ulong mem; string gpuName; return CbValue.FromBoolean(CbGpuBridge.TryProbe(out mem, out gpuName)); }
            // Gives the fixed text "unavailable" when the probe fails.
            if (name == "CB-GPU.name") { RequireArgs(name, args, 0); ulong mem; string gpuName; return CbValue.FromString(CbGpuBridge.TryProbe(out mem, out gpuName) ? gpuName : "unavailable"); }
            // A fixed string; it does not depend on the probe.
            if (name == "CB-GPU.backend") { RequireArgs(name, args, 0); return CbValue.FromString("Direct3D12-temporary"); }
            // Bytes are turned into MiB by integer division, so 8,589,934,592 bytes gives 8192,
            // and a failed probe gives 0.
            if (name == "CB-GPU.vram_total_mb") { RequireArgs(name, args, 0); ulong mem; string gpuName; return IntegerValue(CbGpuBridge.TryProbe(out mem, out gpuName) ? (long)(mem / (1024UL * 1024UL)) : 0L); }
            // ulong.MaxValue in gpuBudgetBytes stands for an unlimited budget on uncapped profiles
            // and is reported as 0; otherwise the byte budget is divided down to whole MiB.
            if (name == "CB-GPU.budget_mb") { RequireArgs(name, args, 0); return IntegerValue(profile.Uncapped && gpuBudgetBytes == ulong.MaxValue ? 0UL : gpuBudgetBytes / (1024UL * 1024UL)); }
            // Guarded profiles accept 1 through 8192 MiB and uncapped ones 0 through int.MaxValue,
            // where 0 stores ulong.MaxValue. Example: 512 stores 536,870,912 bytes and returns
            // 512, the same value CB-GPU.budget_mb would report next.
            if (name == "CB-GPU.set_budget_mb") { RequireArgs(name, args, 1); int budget = BoundedInt(args[0], "CB-GPU budget", profile.Uncapped ? 0 : 1, profile.Uncapped ? int.MaxValue : 8192); gpuBudgetBytes = profile.Uncapped && budget == 0 ? ulong.MaxValue : (ulong)budget * 1048576UL; return IntegerValue(profile.Uncapped && gpuBudgetBytes == ulong.MaxValue ? 0UL : gpuBudgetBytes / (1024UL * 1024UL)); }
            // Every array element must convert to a u64 mask before the bridge runs. The scores
            // return as integers in the same order, along with the current gpuBudgetBytes. In this
            // branch, output names the local result list, not the console writer used by print.
            if (name == "CB-GPU.score_tags") { RequireArgs(name, args, 2); List<CbValue> values = RequireArray(args[0]); ulong[] masks = new ulong[values.Count]; for (int i = 0; i < masks.Length; i++) masks[i] = RequireU64(values[i], "CB-GPU.score_tags mask"); uint[] scores = CbGpuBridge.ScoreTags(masks, RequireU64(args[1], "CB-GPU.score_tags query mask"), gpuBudgetBytes); List<CbValue> output = new List<CbValue>(scores.Length); for (int i = 0; i < scores.Length; i++) output.Add(IntegerValue(scores[i])); return CbValue.FromArray(output); }
            // The second argument is the source path. An index already cached under its full path
            // is disposed and removed, and the native cache is cleared before Build, so the next
            // lookup reloads the rebuilt data. The integer Build returns is the result.
            if (name == "CB-GenerationOptimized.build_index") { RequireArgs(name, args, 2); string source = Format(args[1]); string full = System.IO.Path.GetFullPath(source); CbTaggedIndex oldIndex; if (taggedIndexCache.TryGetValue(full, out oldIndex)) { oldIndex.Dispose(); taggedIndexCache.Remove(full); } CbNativeIndexBridge.ClearCache(); return IntegerValue(CbTaggedIndex.Build(Format(args[0]), source)); }
            // GetTaggedIndex loads or reuses the index for the path before its Count is read.
            if (name == "CB-GenerationOptimized.count") { RequireArgs(name, args, 1); return IntegerValue(GetTaggedIndex(Format(args[0])).Count); }
            // Static helper that works on the formatted text alone, without any loaded index.
            if (name == "CB-GenerationOptimized.tag_mask") { RequireArgs(name, args, 1); return IntegerValue(CbTaggedIndex.TagMask(Format(args[0]))); }
            // The managed index is loaded first, then the native bridge is warmed with the same
            // full path.
            if (name == "CB-GenerationOptimized.warm") { RequireArgs(name, args, 1); string source = Format(args[0]); GetTaggedIndex(source); return IntegerValue(CbNativeIndexBridge.Warm(System.IO.Path.GetFullPath(source))); }
            // Releases every cached tagged index through DisposeTaggedIndexes.
            if (name == "CB-GenerationOptimized.clear_cache") { RequireArgs(name, args, 0); DisposeTaggedIndexes(); return CbValue.Null; }
            // These counters are read from the native bridge and are not reset here;
            // CB-GenerationOptimized.clear_cache does not clear the native bridge cache directly.
            if (name == "CB-GenerationOptimized.cache_hits") { RequireArgs(name, args, 0); return IntegerValue(CbNativeIndexBridge.CacheHits); }
            if (name == "CB-GenerationOptimized.cache_misses") { RequireArgs(name, args, 0); return IntegerValue(CbNativeIndexBridge.CacheMisses); }
            if (name == "CB-GenerationOptimized.records_scanned") { RequireArgs(name, args, 0); return IntegerValue(CbNativeIndexBridge.RecordsScanned); }
            // The selector is 0 for query, 1 for query_gpu and 2 for query_cpu. The arguments are
            // the query text, the source path, the mask text and a limit from 1 to
            // UsageMaximum(1024). The backend Query reports is stored for last_backend.
            if (name == "CB-GenerationOptimized.query" || name == "CB-GenerationOptimized.query_gpu" || name == "CB-GenerationOptimized.query_cpu") { RequireArgs(name, args, 4); int selector = name == "CB-GenerationOptimized.query_gpu" ? 1 : name == "CB-GenerationOptimized.query_cpu" ? 2 : 0; List<CbValue> output = GetTaggedIndex(Format(args[1])).Query(Format(args[0]), Format(args[2]), BoundedInt(args[3], name + " limit", 1, UsageMaximum(1024)), selector, gpuBudgetBytes, out generationOptimizedLastBackend); return CbValue.FromArray(output); }
            // The index is loaded once and queried once per mask, always with selector 0, giving
            // an array of result arrays in mask order. last_backend ends up holding the backend of
            // the last mask, and an empty mask list leaves it unchanged.
            if (name == "CB-GenerationOptimized.query_batch") { RequireArgs(name, args, 4); string query = Format(args[0]); CbTaggedIndex loaded = GetTaggedIndex(Format(args[1])); List<CbValue> masks = RequireArray(args[2]); int limit = BoundedInt(args[3], name + " limit", 1, UsageMaximum(1024)); List<CbValue> all = new List<CbValue>(masks.Count); for (int i = 0; i < masks.Count; i++) all.Add(CbValue.FromArray(loaded.Query(query, Format(masks[i]), limit, 0, gpuBudgetBytes, out generationOptimizedLastBackend))); return CbValue.FromArray(all); }
            // Like query, but passes the fourth argument as an integer to Pick and returns its
            // value directly.
            if (name == "CB-GenerationOptimized.pick") { RequireArgs(name, args, 4); return GetTaggedIndex(Format(args[1])).Pick(Format(args[0]), Format(args[2]), AsInteger(args[3]), 0, gpuBudgetBytes, out generationOptimizedLastBackend); }
            // Holds the backend reported by the most recent query, batch or pick call.
            if (name == "CB-GenerationOptimized.last_backend") { RequireArgs(name, args, 0); return CbValue.FromString(generationOptimizedLastBackend); }
            // The frequency is bounded to 37 through 32767 Hz, the range Console.Beep accepts, and
            // the duration to 1 through 10000 ms.
            if (name == "CB-Audio.beep") { RequireArgs(name, args, 2); TryBeep(BoundedInt(args[0], "CB-Audio.beep frequency", 37, 32767), BoundedInt(args[1], "CB-Audio.beep duration", 1, 10000)); return CbValue.Null; }
            // Returns whether TryPlayWav reported success.
            if (name == "CB-Audio.play_wav") { RequireArgs(name, args, 1); return CbValue.FromBoolean(TryPlayWav(Format(args[0]))); }
            if (name == "CB-Network.http_get") { RequireArgs(name, args, 1); return CbValue.FromString(HttpGetText(Format(args[0]))); }
            // Posts the body with a fixed content type; CB-Networking.HTTP.post sends the same
            // type.
            if (name == "CB-Network.http_post") { RequireArgs(name, args, 2); return CbValue.FromString(HttpPostText(Format(args[0]), Format(args[1]), "application/x-ralnotor")); }
            // The result of TryPing becomes a boolean value.
            if (name == "CB-Network.ping") { RequireArgs(name, args, 1); return CbValue.FromBoolean(TryPing(Format(args[0]))); }
            if (name == "CB-Networking.HTTP.get") { RequireArgs(name, args, 1); return CbValue.FromString(HttpGetText(Format(args[0]))); }
            // The second argument is the fallback handed to HttpGetTextOr.
            if (name == "CB-Networking.HTTP.get_or") { RequireArgs(name, args, 2); return CbValue.FromString(HttpGetTextOr(Format(args[0]), Format(args[1]))); }
            if (name == "CB-Networking.HTTP.post") { RequireArgs(name, args, 2); return CbValue.FromString(HttpPostText(Format(args[0]), Format(args[1]), "application/x-ralnotor")); }
            // Unlike post, the caller supplies the third string, and the content type is not fixed
            // here.
            if (name == "CB-Networking.HTTP.post_or") { RequireArgs(name, args, 3); return CbValue.FromString(HttpPostTextOr(Format(args[0]), Format(args[1]), Format(args[2]))); }
            // Only builds the header text; no request is sent. CB-Networking.API.require_token
            // checks against this exact format.
            if (name == "CB-Networking.HTTP.bearer") { RequireArgs(name, args, 1); return CbValue.FromString("Authorization: Bearer " + Format(args[0])); }
            if (name == "CB-Networking.HTTP.accept") { RequireArgs(name, args, 1); return CbValue.FromString("Accept: " + Format(args[0])); }
            // Joining the base and the path is left to JoinEndpoint.
            if (name == "CB-Networking.HTTP.endpoint") { RequireArgs(name, args, 2); return CbValue.FromString(JoinEndpoint(Format(args[0]), Format(args[1]))); }
            // Builds the method in upper case, a space, the URL, a newline and the body. Example:
            // ("get", "/a", "x") gives "GET /a\nx".
            if (name == "CB-Networking.HTTP.request") { RequireArgs(name, args, 3); return CbValue.FromString(Format(args[0]).ToUpperInvariant() + " " + Format(args[1]) + "\n" + Format(args[2])); }
            // The same method-and-URL text as API.route, without a body.
            if (name == "CB-Networking.HTTP.cache_key") { RequireArgs(name, args, 2); return CbValue.FromString(Format(args[0]).ToUpperInvariant() + " " + Format(args[1])); }
            // The status must be from 0 to 999, and only 200 through 299 counts as success.
            if (name == "CB-Networking.HTTP.is_success") { RequireArgs(name, args, 1); long code = BoundedLong(args[0], "CB-Networking.HTTP.is_success status", 0, 999); return CbValue.FromBoolean(code >= 200 && code <= 299); }
            if (name == "CB-Networking.API.route") { RequireArgs(name, args, 2); return CbValue.FromString(Format(args[0]).ToUpperInvariant() + " " + Format(args[1])); }
            // The arguments are method, path, method, path: methods are compared ignoring case and
            // paths exactly.
            if (name == "CB-Networking.API.match") { RequireArgs(name, args, 4); return CbValue.FromBoolean(string.Equals(Format(args[0]), Format(args[2]), StringComparison.OrdinalIgnoreCase) && string.Equals(Format(args[1]), Format(args[3]), StringComparison.Ordinal)); }
            // The status may be any value from 0 to 999, while API.error limits it to 400 through
            // 599.
            if (name == "CB-Networking.API.response") { RequireArgs(name, args, 3); return CbValue.FromString(ApiResponse(BoundedLong(args[0], "CB-Networking.API.response status", 0, 999), Format(args[1]), Format(args[2]))); }
            if (name == "CB-Networking.API.ok") { RequireArgs(name, args, 1); return CbValue.FromString(ApiResponse(200, "application/x-ralnotor", Format(args[0]))); }
            if (name == "CB-Networking.API.error") { RequireArgs(name, args, 2); return CbValue.FromString(ApiResponse(BoundedLong(args[0], "CB-Networking.API.error status", 400, 599), "text/plain", Format(args[1]))); }
            // A fixed 200 response with a fixed body.
            if (name == "CB-Networking.API.health") { RequireArgs(name, args, 0); return CbValue.FromString(ApiResponse(200, "application/x-ralnotor", "ok=true;service=ralnotor")); }
            // True only when the header equals "Authorization: Bearer " plus the token exactly, so
            // the text from HTTP.bearer(t) passes for the same t.
            if (name == "CB-Networking.API.require_token") { RequireArgs(name, args, 2); return CbValue.FromBoolean(string.Equals(Format(args[0]), "Authorization: Bearer " + Format(args[1]), StringComparison.Ordinal)); }
            // Overwrites result.UiHtml, so the last call before the run ends wins.
            if (name == "ui.html") { RequireArgs(name, args, 1); result.UiHtml = Format(args[0]); return CbValue.Null; }
            // Width and height are each bounded to 1 through 16384 before the window is created.
            if (name == "init_window") { RequireArgs(name, args, 3); ui.InitWindow(BoundedInt(args[0], "init_window width", 1, 16384), BoundedInt(args[1], "init_window height", 1, 16384), Format(args[2])); return CbValue.Null; }
            // clear is an alias that only sets the background colour.
            if (name == "set_background_color" || name == "clear") { RequireArgs(name, args, 1); ui.SetBackground(Rgb(args[0], name)); return CbValue.Null; }
            if (name == "handle_events") { RequireArgs(name, args, 0); ui.HandleEvents(); return CbValue.Null; }
            // Coordinates and sizes go through ScreenInt and the colour through Rgb, which
            // receives the builtin name.
            if (name == "draw_rect") { RequireArgs(name, args, 5); ui.DrawRect(ScreenInt(args[0], "draw_rect x"), ScreenInt(args[1], "draw_rect y"), ScreenInt(args[2], "draw_rect width"), ScreenInt(args[3], "draw_rect height"), Rgb(args[4], name)); return CbValue.Null; }
            // The font size is bounded to 1 through 512.
            if (name == "draw_text") { RequireArgs(name, args, 5); ui.DrawText(ScreenInt(args[0], "draw_text x"), ScreenInt(args[1], "draw_text y"), Format(args[2]), Rgb(args[3], name), BoundedInt(args[4], "draw_text font size", 1, 512)); return CbValue.Null; }
            if (name == "draw_line") { RequireArgs(name, args, 6); ui.DrawLine(ScreenInt(args[0], "draw_line x1"), ScreenInt(args[1], "draw_line y1"), ScreenInt(args[2], "draw_line x2"), ScreenInt(args[3], "draw_line y2"), Rgb(args[4], name), BoundedInt(args[5], "draw_line width", 1, 512)); return CbValue.Null; }
            // The third argument is the circle's diameter.
            if (name == "draw_circle") { RequireArgs(name, args, 4); ui.DrawCircle(ScreenInt(args[0], "draw_circle x"), ScreenInt(args[1], "draw_circle y"), ScreenInt(args[2], "draw_circle diameter"), Rgb(args[3], name)); return CbValue.Null; }
            if (name == "is_mouse_over") { RequireArgs(name, args, 4); return CbValue.FromBoolean(ui.IsMouseOver(ScreenInt(args[0], "is_mouse_over x"), ScreenInt(args[1], "is_mouse_over y"), ScreenInt(args[2], "is_mouse_over width"), ScreenInt(args[3], "is_mouse_over height"))); }
            // The is_mouse_ and mouse_ builtins and their CB-Mouse counterparts below call the
            // same ui members.
            if (name == "is_mouse_clicked") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.IsMouseClicked()); }
            if (name == "is_mouse_down") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.IsMouseDown()); }
            if (name == "mouse_x") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseX); }
            if (name == "mouse_y") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseY); }
            if (name == "mouse_dx") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseDeltaX); }
            if (name == "mouse_dy") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseDeltaY); }
            // Any truthy value locks the cursor.
            if (name == "lock_cursor") { RequireArgs(name, args, 1); ui.SetCursorLocked(Truthy(args[0])); return CbValue.Null; }
            if (name == "CB-Mouse.x") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseX); }
            if (name == "CB-Mouse.y") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseY); }
            if (name == "CB-Mouse.dx") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseDeltaX); }
            if (name == "CB-Mouse.dy") { RequireArgs(name, args, 0); return IntegerValue(ui.MouseDeltaY); }
            if (name == "CB-Mouse.down") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.IsMouseDown()); }
            if (name == "CB-Mouse.clicked") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.IsMouseClicked()); }
            if (name == "CB-Mouse.over") { RequireArgs(name, args, 4); return CbValue.FromBoolean(ui.IsMouseOver(ScreenInt(args[0], "CB-Mouse.over x"), ScreenInt(args[1], "CB-Mouse.over y"), ScreenInt(args[2], "CB-Mouse.over width"), ScreenInt(args[3], "CB-Mouse.over height"))); }
            if (name == "CB-Mouse.lock") { RequireArgs(name, args, 1); ui.SetCursorLocked(Truthy(args[0])); return CbValue.Null; }
            if (name == "CB-Mouse.hide") { RequireArgs(name, args, 1); ui.SetCursorHidden(Truthy(args[0])); return CbValue.Null; }
            // Both flags are passed as truthy tests of their arguments.
            if (name == "CB-Mouse.capture") { RequireArgs(name, args, 2); ui.SetMouseCapture(Truthy(args[0]), Truthy(args[1])); return CbValue.Null; }
            if (name == "CB-Mouse.ui") { RequireArgs(name, args, 1); ui.SetMouseUiMode(Truthy(args[0])); return CbValue.Null; }
            // The key name is passed as formatted text, and ui interprets it.
            if (name == "is_key_down") { RequireArgs(name, args, 1); return CbValue.FromBoolean(ui.IsKeyDown(Format(args[0]))); }
            if (name == "is_key_pressed") { RequireArgs(name, args, 1); return CbValue.FromBoolean(ui.IsKeyPressed(Format(args[0]))); }
            // Aliases of is_key_down and is_key_pressed.
            if (name == "CB-Keyboard.down") { RequireArgs(name, args, 1); return CbValue.FromBoolean(ui.IsKeyDown(Format(args[0]))); }
            if (name == "CB-Keyboard.pressed") { RequireArgs(name, args, 1); return CbValue.FromBoolean(ui.IsKeyPressed(Format(args[0]))); }
            // With the Fps profile, swap_buffers takes the fast path; present does exactly the
            // same.
            if (name == "swap_buffers") { RequireArgs(name, args, 0); if (profile.Fps) ui.SwapBuffersFast(); else ui.SwapBuffers(); return CbValue.Null; }
            // Always takes the fast path, whatever the profile.
            if (name == "swap_buffers_fast") { RequireArgs(name, args, 0); ui.SwapBuffersFast(); return CbValue.Null; }
            if (name == "present") { RequireArgs(name, args, 0); if (profile.Fps) ui.SwapBuffersFast(); else ui.SwapBuffers(); return CbValue.Null; }
            // Scripts usually loop until this returns true.
            if (name == "should_close") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.ShouldClose()); }
            if (name == "cleanup") { RequireArgs(name, args, 0); ui.Cleanup(); return CbValue.Null; }
            // BigInteger arithmetic, so squares and cubes never overflow.
            if (name == "CB-Math.square") { RequireArgs(name, args, 1); BigInteger value = AsInteger(args[0]); return IntegerValue(value * value); }
            if (name == "CB-Math.cube") { RequireArgs(name, args, 1); BigInteger value = AsInteger(args[0]); return IntegerValue(value * value * value); }
            // XOR with MaxUnsigned256 flips each of the 256 bits, so not(0) has all 256 bits set.
            if (name == "CB-Bit.not") { RequireArgs(name, args, 1); return IntegerValue(MaxUnsigned256 ^ RequireUnsigned(args[0])); }
            // Shift turns the second argument into a bit index, and a single 1 is shifted there
            // and ORed in.
            if (name == "CB-Bit.set") { RequireArgs(name, args, 2); return IntegerValue(RequireUnsigned(args[0]) | (BigInteger.One << Shift(args[1]))); }
            // The single-bit mask is inverted within 256 bits and ANDed, so only the chosen bit is
            // cleared.
            if (name == "CB-Bit.clear") { RequireArgs(name, args, 2); return IntegerValue(RequireUnsigned(args[0]) & (MaxUnsigned256 ^ (BigInteger.One << Shift(args[1])))); }
            if (name == "CB-Bit.toggle") { RequireArgs(name, args, 2); return IntegerValue(RequireUnsigned(args[0]) ^ (BigInteger.One << Shift(args[1]))); }
            // True when the chosen bit is 1 in the unsigned value.
            if (name == "CB-Bit.has") { RequireArgs(name, args, 2); return CbValue.FromBoolean((RequireUnsigned(args[0]) & (BigInteger.One << Shift(args[1]))) != BigInteger.Zero); }
            // Width 256 is handled separately and returns MaxUnsigned256; any other width w gives
            // (1 << w) - 1, so 8 gives 255.
            if (name == "CB-Bit.mask") { RequireArgs(name, args, 1); int width = MaskWidth(args[0]); return IntegerValue(width == 256 ? MaxUnsigned256 : (BigInteger.One << width) - BigInteger.One); }
            // The first argument fills the high 128 bits and the second the low 128.
            if (name == "CB-Data.pack2") { RequireArgs(name, args, 2); return IntegerValue((FitBits(args[0], 128) << 128) | FitBits(args[1], 128)); }
            // Four 64-bit lanes, with the first argument most significant and the last in bits 0
            // to 63.
            if (name == "CB-Data.pack4") { RequireArgs(name, args, 4); return IntegerValue((FitBits(args[0], 64) << 192) | (FitBits(args[1], 64) << 128) | (FitBits(args[2], 64) << 64) | FitBits(args[3], 64)); }
            // The first argument lands in bits 24 to 31 and the last in bits 0 to 7.
            if (name == "CB-Data.byte4") { RequireArgs(name, args, 4); return IntegerValue((FitBits(args[0], 8) << 24) | (FitBits(args[1], 8) << 16) | (FitBits(args[2], 8) << 8) | FitBits(args[3], 8)); }
            // Multiplying BigIntegers cannot overflow, so large counts stay exact.
            if (name == "CB-Data.kb") { RequireArgs(name, args, 1); return IntegerValue(AsInteger(args[0]) * 1024); }
            if (name == "CB-Data.mb") { RequireArgs(name, args, 1); return IntegerValue(AsInteger(args[0]) * 1024 * 1024); }
            // Multiplies by 1,073,741,824.
            if (name == "CB-Data.gb") { RequireArgs(name, args, 1); return IntegerValue(AsInteger(args[0]) * 1024 * 1024 * 1024); }
            // Same effect as set_background_color.
            if (name == "CB-Render.scene_begin") { RequireArgs(name, args, 1); ui.SetBackground(Rgb(args[0], name)); return CbValue.Null; }
            // Both names give the first argument minus the second.
            if (name == "CB-Render.camera_x" || name == "CB-Render.camera_y") { RequireArgs(name, args, 2); return IntegerValue(AsInteger(args[0]) - AsInteger(args[1])); }
            if (name == "CB-Render.panel") { RequireArgs(name, args, 7); ui.DrawPanel(ScreenInt(args[0], "CB-Render.panel x"), ScreenInt(args[1], "CB-Render.panel y"), ScreenInt(args[2], "CB-Render.panel width"), ScreenInt(args[3], "CB-Render.panel height"), Rgb(args[4], name), Rgb(args[5], name), BoundedInt(args[6], "CB-Render.panel border width", 0, 512)); return CbValue.Null; }
            // The two doubles are passed on to DrawBar along with a pair of colours.
            if (name == "CB-Render.bar") { RequireArgs(name, args, 8); ui.DrawBar(ScreenInt(args[0], "CB-Render.bar x"), ScreenInt(args[1], "CB-Render.bar y"), ScreenInt(args[2], "CB-Render.bar width"), ScreenInt(args[3], "CB-Render.bar height"), AsDouble(args[4]), AsDouble(args[5]), Rgb(args[6], name), Rgb(args[7], name)); return CbValue.Null; }
            if (name == "CB-Render.sprite") { RequireArgs(name, args, 7); ui.DrawSprite(ScreenInt(args[0], "CB-Render.sprite x"), ScreenInt(args[1], "CB-Render.sprite y"), ScreenInt(args[2], "CB-Render.sprite width"), ScreenInt(args[3], "CB-Render.sprite height"), Rgb(args[4], name), Rgb(args[5], name), ScreenInt(args[6], "CB-Render.sprite frame")); return CbValue.Null; }
            if (name == "CB-Render.world_rect") { RequireArgs(name, args, 7); ui.DrawWorldRect(ScreenInt(args[0], "CB-Render.world_rect world x"), ScreenInt(args[1], "CB-Render.world_rect world y"), ScreenInt(args[2], "CB-Render.world_rect width"), ScreenInt(args[3], "CB-Render.world_rect height"), ScreenInt(args[4], "CB-Render.world_rect camera x"), ScreenInt(args[5], "CB-Render.world_rect camera y"), Rgb(args[6], name)); return CbValue.Null; }
            if (name == "CB-Render.world_circle") { RequireArgs(name, args, 6); ui.DrawWorldCircle(ScreenInt(args[0], "CB-Render.world_circle world x"), ScreenInt(args[1], "CB-Render.world_circle world y"), ScreenInt(args[2], "CB-Render.world_circle diameter"), ScreenInt(args[3], "CB-Render.world_circle camera x"), ScreenInt(args[4], "CB-Render.world_circle camera y"), Rgb(args[5], name)); return CbValue.Null; }
            // Column and row counts may be zero and are limited by UsageMaximum(4096).
            if (name == "CB-Render.tilemap") { RequireArgs(name, args, 8); ui.DrawTilemap(ScreenInt(args[0], "CB-Render.tilemap x"), ScreenInt(args[1], "CB-Render.tilemap y"), BoundedInt(args[2], "CB-Render.tilemap columns", 0, UsageMaximum(4096)), BoundedInt(args[3], "CB-Render.tilemap rows", 0, UsageMaximum(4096)), ScreenInt(args[4], "CB-Render.tilemap cell width"), ScreenInt(args[5], "CB-Render.tilemap cell height"), Rgb(args[6], name), Rgb(args[7], name)); return CbValue.Null; }
            // The count is bounded to 0 through UsageMaximum(10000).
            if (name == "CB-Render.rect_field") { RequireArgs(name, args, 4); ui.DrawRectField(BoundedInt(args[0], "CB-Render.rect_field count", 0, UsageMaximum(10000)), ScreenInt(args[1], "CB-Render.rect_field frame"), Rgb(args[2], name), Rgb(args[3], name)); return CbValue.Null; }
            if (name == "CB-Render.grid") { RequireArgs(name, args, 7); ui.DrawGrid(ScreenInt(args[0], "CB-Render.grid x"), ScreenInt(args[1], "CB-Render.grid y"), BoundedInt(args[2], "CB-Render.grid columns", 0, UsageMaximum(4096)), BoundedInt(args[3], "CB-Render.grid rows", 0, UsageMaximum(4096)), ScreenInt(args[4], "CB-Render.grid cell width"), ScreenInt(args[5], "CB-Render.grid cell height"), Rgb(args[6], name)); return CbValue.Null; }
            if (name == "CB-Render.starfield") { RequireArgs(name, args, 3); ui.DrawStarfield(BoundedInt(args[0], "CB-Render.starfield count", 0, UsageMaximum(10000)), ScreenInt(args[1], "CB-Render.starfield frame"), Rgb(args[2], name)); return CbValue.Null; }
            if (name == "CB-Render.particles") { RequireArgs(name, args, 4); ui.DrawParticles(BoundedInt(args[0], "CB-Render.particles count", 0, UsageMaximum(10000)), ScreenInt(args[1], "CB-Render.particles frame"), Rgb(args[2], name), Rgb(args[3], name)); return CbValue.Null; }
            if (name == "CB-Render.cube") { RequireArgs(name, args, 6); ui.DrawCube(ScreenInt(args[0], "CB-Render.cube center x"), ScreenInt(args[1], "CB-Render.cube center y"), ScreenInt(args[2], "CB-Render.cube size"), ScreenInt(args[3], "CB-Render.cube angle"), Rgb(args[4], name), BoundedInt(args[5], "CB-Render.cube width", 1, 512)); return CbValue.Null; }
            // Guarded profiles cap the count at 256; uncapped ones allow up to 178956970.
            if (name == "CB-Render.cube_field") { RequireArgs(name, args, 3); ui.DrawCubeField(BoundedInt(args[0], "CB-Render.cube_field count", 0, profile.Uncapped ? 178956970 : 256), ScreenInt(args[1], "CB-Render.cube_field frame"), Rgb(args[2], name)); return CbValue.Null; }
            // The first argument is passed as text; size is 0 through 4096 and line width 1
            // through 512.
            if (name == "CB-Render.model_wire") { RequireArgs(name, args, 8); ui.DrawModelWire(Format(args[0]), ScreenInt(args[1], "CB-Render.model_wire center x"), ScreenInt(args[2], "CB-Render.model_wire center y"), BoundedInt(args[3], "CB-Render.model_wire size", 0, 4096), AsDouble(args[4]), AsDouble(args[5]), Rgb(args[6], name), BoundedInt(args[7], "CB-Render.model_wire width", 1, 512)); return CbValue.Null; }
            if (name == "CB-Render.backend") { RequireArgs(name, args, 0); return CbValue.FromString(ui.RendererBackend); }
            if (name == "CB-Render.gpu_available") { RequireArgs(name, args, 0); return CbValue.FromBoolean(ui.GpuRendererAvailable); }
            // Flushes the queued render commands, whose count CB-Render.queued_commands reports.
            if (name == "CB-Render.flush") { RequireArgs(name, args, 0); ui.Flush(); return CbValue.Null; }
            if (name == "CB-Render.queued_commands") { RequireArgs(name, args, 0); return IntegerValue(ui.QueuedRenderCommandCount); }
            // Draws through ui rather than computing, and returns Null.
            if (name == "CB-Physics.swarm") { RequireArgs(name, args, 3); ui.DrawPhysicsSwarm(BoundedInt(args[0], "CB-Physics.swarm count", 0, UsageMaximum(10000)), ScreenInt(args[1], "CB-Physics.swarm frame"), Rgb(args[2], name)); return CbValue.Null; }
            // The step count is bounded like the kernel iterations, up to UsageMaximum of one
            // trillion.
            if (name == "CB-Physics.integrate") { RequireArgs(name, args, 4); return FloatValue(IntegrateConstantAcceleration(AsDouble(args[0]), AsDouble(args[1]), AsDouble(args[2]), BoundedLong(args[3], "CB-Physics.integrate steps", 0, UsageMaximum(1000000000000L)))); }
            // Uses strict comparisons, so rectangles that only share an edge do not overlap.
            // Example: a = (0, 0, 10, 10) and b = (10, 0, 5, 5) fail ax + aw > bx, since 10 > 10
            // is false.
            if (name == "CB-Physics.overlap_rect") { RequireArgs(name, args, 8); double ax = AsDouble(args[0]), ay = AsDouble(args[1]), aw = AsDouble(args[2]), ah = AsDouble(args[3]), bx = AsDouble(args[4]), by = AsDouble(args[5]), bw = AsDouble(args[6]), bh = AsDouble(args[7]); return CbValue.FromBoolean(ax < bx + bw && ax + aw > bx && ay < by + bh && ay + ah > by); }
            // Euclidean distance from the first point to the second; (0, 0) to (3, 4) gives 5.
            if (name == "CB-Physics.distance") { RequireArgs(name, args, 4); double dx = AsDouble(args[2]) - AsDouble(args[0]), dy = AsDouble(args[3]) - AsDouble(args[1]); return FloatValue(Math.Sqrt(dx * dx + dy * dy)); }
            // At least one body is required; the third argument goes to RigidStackBenchmark as a
            // double.
            if (name == "CB-Physics.rigid_stack" || name == "CB-Physics.rigid_body_stack") { RequireArgs(name, args, 3); return FloatValue(RigidStackBenchmark(BoundedInt(args[0], name + " bodies", 1, UsageMaximum(100000000)), BoundedLong(args[1], name + " steps", 0, UsageMaximum(1000000000L)), AsDouble(args[2]))); }
            // Same call as CB-Library.parallel_physics under this name.
            if (name == "CB-Physics.parallel_integrate") { RequireArgs(name, args, 5); return FloatValue(ParallelPhysics(AsDouble(args[0]), AsDouble(args[1]), AsDouble(args[2]), BoundedInt(args[3], name + " bodies", 1, UsageMaximum(100000000)), BoundedLong(args[4], name + " steps", 0, UsageMaximum(1000000000L)))); }
            if (name == "CB-Physics.parallel_world") { RequireArgs(name, args, 5); return ParallelPhysicsWorld(BoundedInt(args[0], name + " bodies", 1, UsageMaximum(100000000)), BoundedLong(args[1], name + " steps", 0, UsageMaximum(1000000000L)), BoundedInt(args[2], name + " width", 1, 1000000), BoundedInt(args[3], name + " height", 1, 1000000), RequireU64(args[4], name + " seed")); }
            // A plain BigInteger product of the two arguments.
            if (name == "CB-AI.tokens" || name == "CB-Generation.tokens") { RequireArgs(name, args, 2); return IntegerValue(AsInteger(args[0]) * AsInteger(args[1])); }
            // Context squared times the second argument; 1024 and 8 give 8,388,608.
            if (name == "CB-AI.attention" || name == "CB-Generation.attention") { RequireArgs(name, args, 2); BigInteger context = AsInteger(args[0]); return IntegerValue(context * context * AsInteger(args[1])); }
            // Product of four integers, computed in BigInteger.
            if (name == "CB-AI.kv_cache" || name == "CB-Generation.kv_cache") { RequireArgs(name, args, 4); return IntegerValue(AsInteger(args[0]) * AsInteger(args[1]) * AsInteger(args[2]) * AsInteger(args[3])); }
            // Both arguments are converted with AsInteger before mixing.
            if (name == "CB-Generation.mix") { RequireArgs(name, args, 2); return IntegerValue(GenerationMix(AsInteger(args[0]), AsInteger(args[1]))); }
            // The mixed value is reduced modulo the span, giving min up to but not including max;
            // the span is worked out as a BigInteger because max-min can overflow int.
            if (name == "CB-Generation.range") { RequireArgs(name, args, 3); int min = BoundedInt(args[1], "CB-Generation.range min", int.MinValue, int.MaxValue), max = BoundedInt(args[2], "CB-Generation.range max", int.MinValue, int.MaxValue); if (max <= min) throw new CbVmRuntimeException("CB-Generation.range max must be greater than min."); return IntegerValue(min + GenerationMix(AsInteger(args[0]), BigInteger.One) % ((BigInteger)max - min)); }
            // The index is the mix of the seed with 1, reduced modulo the array length; an empty
            // array throws before the modulo could divide by zero.
            if (name == "CB-Generation.pick") { RequireArgs(name, args, 2); List<CbValue> values = RequireArray(args[0]); if (values.Count == 0) throw new CbVmRuntimeException("CB-Generation.pick requires a non-empty array."); return values[(int)(GenerationMix(AsInteger(args[1]), BigInteger.One) % values.Count)]; }
            // Each step mixes the previous value with the step number, starting at 1, so every
            // element depends on all the ones before it. The seed itself is not included, and a
            // count of 0 gives an empty array.
            if (name == "CB-Generation.sequence") { RequireArgs(name, args, 2); int count = BoundedInt(args[1], "CB-Generation.sequence count", 0, UsageMaximum(4096)); BigInteger current = AsInteger(args[0]); List<CbValue> values = new List<CbValue>(count); for (int i = 1; i <= count; i++) { current = GenerationMix(current, i); values.Add(IntegerValue(current)); } return CbValue.FromArray(values); }
            // Any value outside 0 to 9 becomes 0, so a 0 result is ambiguous.
            if (name == "CB-Parsing.digit") { RequireArgs(name, args, 1); BigInteger digit = AsInteger(args[0]); return IntegerValue(digit >= 0 && digit <= 9 ? digit : BigInteger.Zero); }
            // The first argument is the high nibble, in bits 4 to 7, and the second the low
            // nibble.
            if (name == "CB-Parsing.hexpair") { RequireArgs(name, args, 2); return IntegerValue((FitBits(args[0], 4) << 4) | FitBits(args[1], 4)); }
            if (name == "CB-Parsing.normalize") { RequireArgs(name, args, 1); return CbValue.FromString(NormalizeText(Format(args[0]))); }
            // An empty normalized text gives 0; otherwise the count is the number of pieces
            // between single spaces in the normalized text.
            if (name == "CB-Parsing.word_count") { RequireArgs(name, args, 1); string normalized = NormalizeText(Format(args[0])); return IntegerValue(normalized.Length == 0 ? 0 : normalized.Split(' ').Length); }
            // Empty text has 0 lines, and otherwise the count is 1 plus the number of '\n'
            // characters. Example: "a\nb\n" gives 3, because a trailing newline begins an empty
            // last line.
            if (name == "CB-Parsing.line_count") { RequireArgs(name, args, 1); string text = Format(args[0]); int lines = text.Length == 0 ? 0 : 1; for (int i = 0; i < text.Length; i++) if (text[i] == '\n') lines++; return IntegerValue(lines); }
            // Ignores case with ordinal rules, unlike string.contains, which is case-sensitive.
            if (name == "CB-Parsing.contains" || name == "CB-Understanding.contains") { RequireArgs(name, args, 2); return CbValue.FromBoolean(Format(args[0]).IndexOf(Format(args[1]), StringComparison.OrdinalIgnoreCase) >= 0); }
            // The count comes from CountOccurrences on the two formatted strings.
            if (name == "CB-Understanding.score") { RequireArgs(name, args, 2); return IntegerValue(CountOccurrences(Format(args[0]), Format(args[1]))); }
            // Returns the third argument when the text contains the keyword, ignoring case, and
            // the fourth otherwise.
            if (name == "CB-Understanding.label") { RequireArgs(name, args, 4); return CbValue.FromString(Format(args[0]).IndexOf(Format(args[1]), StringComparison.OrdinalIgnoreCase) >= 0 ? Format(args[2]) : Format(args[3])); }
            // A name that neither the hot dispatcher nor any branch handled ends here and is
            // quoted in the error.
            throw new CbVmRuntimeException("Unknown function '" + name + "'.");
        }
    }
}
