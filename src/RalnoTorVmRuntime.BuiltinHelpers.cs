/*
 * Validates and runs the VM's built-in host calls and supplies the value rules they share.
 * TryCallHotBuiltin matches a call name, checks the argument count and the range of every
 * argument, then forwards the converted values to the ui object or returns a computed number. The
 * static helpers parse number literals, coerce values between kinds, compare and format them, and
 * keep integers inside the 256-bit runtime range and floats finite. The parallel routines split
 * work into lanes sized by profile.EffectiveThreadCount, give each lane its own slot in a partial
 * array, and combine the slots after the parallel loop finishes. CheckMemoryLimit samples process
 * memory against maxMemoryBytes, using memoryCheckCountdown so that most calls skip the query.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Globalization;
#pragma warning disable 8632

internal static partial class RalnoTorVmRuntime {
    private sealed partial class CbVm {
        /// <summary>
        /// Returns false, leaving value as Null, for any name not matched here, and true once a
        /// matched call has run. Each case checks the argument count first, then converts arguments
        /// in order; an out-of-range argument throws CbVmRuntimeException before the ui method is
        /// called, so nothing is drawn with partial input.
        /// </summary>
        private bool TryCallHotBuiltin(string name, List<CbValue> args, out CbValue value) {
            // The out parameter has to be assigned on every path; the drawing and window calls
            // leave it as Null.
            value = CbValue.Null;
            switch (name) {
            case "time.nowMs":
                RequireArgs(name, args, 0);
                // Wall-clock Unix time in milliseconds, which can jump if the system clock
                // changes, unlike the monotonic value returned by time.nowUs.
                value = IntegerValue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return true;
            case "time.nowUs":
                RequireArgs(name, args, 0);
                // PrepareUpcomingFpsLoop runs before the clock is sampled, so its cost falls
                // before the returned timestamp rather than after it.
                PrepareUpcomingFpsLoop();
                value = IntegerValue(MonotonicMicroseconds());
                return true;
            case "init_window":
                RequireArgs(name, args, 3);
                // Width and height are each limited to 1..16384; the title goes through Format, so
                // a number or array is shown as its text.
                ui.InitWindow(BoundedInt(args[0], "init_window width", 1, 16384),
                              BoundedInt(args[1], "init_window height", 1, 16384),
                              Format(args[2]));
                return true;
            case "set_background_color":
            // Both names share one path and take a single 24-bit colour.
            case "clear":
                RequireArgs(name, args, 1);
                ui.SetBackground(Rgb(args[0], name));
                return true;
            case "handle_events":
                RequireArgs(name, args, 0);
                ui.HandleEvents();
                return true;
            case "draw_rect":
                RequireArgs(name, args, 5);
                // Coordinates and sizes only need to lie within ±1,000,000; nothing here checks
                // them against the window size.
                ui.DrawRect(ScreenInt(args[0], "draw_rect x"),
                            ScreenInt(args[1], "draw_rect y"),
                            ScreenInt(args[2], "draw_rect width"),
                            ScreenInt(args[3], "draw_rect height"),
                            Rgb(args[4], name));
                return true;
            case "draw_text":
                RequireArgs(name, args, 5);
                ui.DrawText(ScreenInt(args[0], "draw_text x"),
                            ScreenInt(args[1], "draw_text y"),
                            Format(args[2]),
                            Rgb(args[3], name),
                            BoundedInt(args[4], "draw_text font size", 1, 512));
                return true;
            case "draw_line":
                RequireArgs(name, args, 6);
                ui.DrawLine(ScreenInt(args[0], "draw_line x1"), ScreenInt(args[1], "draw_line y1"),
                            ScreenInt(args[2], "draw_line x2"), ScreenInt(args[3], "draw_line y2"),
                            Rgb(args[4], name), BoundedInt(args[5], "draw_line width", 1, 512));
                return true;
            case "draw_circle":
                RequireArgs(name, args, 4);
                ui.DrawCircle(ScreenInt(args[0], "draw_circle x"), ScreenInt(args[1], "draw_circle y"),
                              ScreenInt(args[2], "draw_circle diameter"), Rgb(args[3], name));
                return true;
            case "swap_buffers":
                RequireArgs(name, args, 0);
                ui.SwapBuffers();
                return true;
            case "swap_buffers_fast":
                RequireArgs(name, args, 0);
                ui.SwapBuffersFast();
                return true;
            case "present":
                RequireArgs(name, args, 0);
                // Chooses the fast swap when the profile has Fps set and the plain swap otherwise.
                if (profile.Fps) ui.SwapBuffersFast(); else ui.SwapBuffers();
                return true;
            case "should_close":
                RequireArgs(name, args, 0);
                value = CbValue.FromBoolean(ui.ShouldClose());
                return true;
            case "cleanup":
                RequireArgs(name, args, 0);
                ui.Cleanup();
                return true;
            case "CB-Render.grid":
                RequireArgs(name, args, 7);
                ui.DrawGrid(ScreenInt(args[0], "CB-Render.grid x"),
                            ScreenInt(args[1], "CB-Render.grid y"),
                            BoundedInt(args[2], "CB-Render.grid columns", 0, UsageMaximum(4096)),
                            BoundedInt(args[3], "CB-Render.grid rows", 0, UsageMaximum(4096)),
                            ScreenInt(args[4], "CB-Render.grid cell width"),
                            ScreenInt(args[5], "CB-Render.grid cell height"),
                            Rgb(args[6], name));
                return true;
            case "CB-Render.tilemap":
                RequireArgs(name, args, 8);
                ui.DrawTilemap(ScreenInt(args[0], "CB-Render.tilemap x"),
                               ScreenInt(args[1], "CB-Render.tilemap y"),
                               BoundedInt(args[2], "CB-Render.tilemap columns", 0, UsageMaximum(4096)),
                               BoundedInt(args[3], "CB-Render.tilemap rows", 0, UsageMaximum(4096)),
                               ScreenInt(args[4], "CB-Render.tilemap cell width"),
                               ScreenInt(args[5], "CB-Render.tilemap cell height"),
                               Rgb(args[6], name), Rgb(args[7], name));
                return true;
            // Counts may be zero, and the frame number goes through the same ±1,000,000 screen
            // range as coordinates.
            case "CB-Render.rect_field":
                RequireArgs(name, args, 4);
                ui.DrawRectField(BoundedInt(args[0], "CB-Render.rect_field count", 0, UsageMaximum(10000)),
                                 ScreenInt(args[1], "CB-Render.rect_field frame"),
                                 Rgb(args[2], name), Rgb(args[3], name));
                return true;
            case "CB-Render.starfield":
                RequireArgs(name, args, 3);
                ui.DrawStarfield(BoundedInt(args[0], "CB-Render.starfield count", 0, UsageMaximum(10000)),
                                 ScreenInt(args[1], "CB-Render.starfield frame"), Rgb(args[2], name));
                return true;
            case "CB-Render.particles":
                RequireArgs(name, args, 4);
                ui.DrawParticles(BoundedInt(args[0], "CB-Render.particles count", 0, UsageMaximum(10000)),
                                 ScreenInt(args[1], "CB-Render.particles frame"),
                                 Rgb(args[2], name), Rgb(args[3], name));
                return true;
            case "CB-Render.cube":
                RequireArgs(name, args, 6);
                ui.DrawCube(ScreenInt(args[0], "CB-Render.cube center x"),
                            ScreenInt(args[1], "CB-Render.cube center y"),
                            ScreenInt(args[2], "CB-Render.cube size"),
                            ScreenInt(args[3], "CB-Render.cube angle"),
                            Rgb(args[4], name),
                            BoundedInt(args[5], "CB-Render.cube width", 1, 512));
                return true;
            case "CB-Render.cube_field":
                RequireArgs(name, args, 3);
                // Unlike the other count arguments, this cap does not come from UsageMaximum: it
                // is 256 unless the profile is Uncapped.
                ui.DrawCubeField(BoundedInt(args[0], "CB-Render.cube_field count", 0,
                    profile.Uncapped
                        ? 178956970
                        : 256),
                    ScreenInt(args[1], "CB-Render.cube_field frame"), Rgb(args[2], name));
                return true;
            case "CB-Physics.swarm":
                RequireArgs(name, args, 3);
                ui.DrawPhysicsSwarm(BoundedInt(args[0], "CB-Physics.swarm count", 0, UsageMaximum(10000)),
                                    ScreenInt(args[1], "CB-Physics.swarm frame"), Rgb(args[2], name));
                return true;
            case "CB-Physics.integrate":
                RequireArgs(name, args, 4);
                // Returns the closed-form position from IntegrateConstantAcceleration, so its cost
                // does not grow with the step count; steps may be zero.
                value = FloatValue(IntegrateConstantAcceleration(
                    AsDouble(args[0]), AsDouble(args[1]), AsDouble(args[2]),
                    BoundedLong(args[3], "CB-Physics.integrate steps", 0, UsageMaximum(1000000000000L))));
                return true;
            case "math.kernel":
            // Both names are aliases for the same kernel call.
            case "CB-Math.kernel":
                RequireArgs(name, args, 2);
                // Iterations are range-checked as a non-negative long first, so the cast to ulong
                // keeps the value; the seed must fit in 64 bits or RequireU64 throws.
                value = IntegerValue(CbRawRuntimeBridge.MixKernel(
                    (ulong)BoundedLong(args[0], "CB-Math.kernel iterations", 0,
                        UsageMaximum(1000000000000L)),
                    RequireU64(args[1], "CB-Math.kernel seed")));
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Splits ticks into whole seconds and a remainder so ticks is never multiplied by a
        /// million directly, which could overflow long. Example with frequency 10,000,000 and ticks
        /// 25,000,005: 2 × 1,000,000 + 5,000,005 × 1,000,000 / 10,000,000 = 2,000,000 + 500,000 =
        /// 2,500,000 µs.
        /// </summary>
        private static long MonotonicMicroseconds() {
            long ticks = Stopwatch.GetTimestamp();
            long frequency = Stopwatch.Frequency;
            return ticks / frequency * 1000000L + (ticks % frequency) * 1000000L / frequency;
        }

        private static CbValue ParseNumber(string text) {
            // Underscores are digit separators and are dropped everywhere, so "1_000" parses as
            // 1000; null becomes an empty string, which later fails BigInteger.Parse and reports
            // an invalid number.
            string normalized = (text ?? "").Replace("_", "");
            try {
                // Prefix checks ignore case, so "0XFF" and "0xff" both give 255. They must come
                // before the float check below, since a hex literal such as "0x1e" contains an
                // 'e'. A bare "0x" leaves an empty string, which ParseBase rejects.
                if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return IntegerValue(ParseBase(normalized.Substring(2), 16));
                if (normalized.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
                    return IntegerValue(ParseBase(normalized.Substring(2), 2));
            } catch (FormatException) {
                // ParseBase signals bad digits with FormatException, which is turned into the VM's
                // own error here; a range failure from IntegerValue is already a
                // CbVmRuntimeException and passes through.
                throw new CbVmRuntimeException("Invalid number '" + text + "'.");
            }
            // Any '.', 'e' or 'E' makes the literal a float, so "1e3" becomes 1000.0 rather than
            // the integer 1000.
            if (normalized.IndexOf('.') >= 0 || normalized.IndexOf('e') >= 0 || normalized.IndexOf('E') >= 0) {
                double f;
                if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                    throw new CbVmRuntimeException("Invalid floating-point number '" + text + "'.");
                return FloatValue(f);
            }
            try {
                // Decimal integers use BigInteger so values wider than 64 bits parse exactly
                // before IntegerValue checks the 256-bit range.
                return IntegerValue(BigInteger.Parse(normalized, CultureInfo.InvariantCulture));
            } catch (FormatException) {
                throw new CbVmRuntimeException("Invalid number '" + text + "'.");
            }
        }

        /// <summary>
        /// Accumulates digits most significant first with no sign or prefix. Example "1F" in base
        /// 16: 0 × 16 + 1 = 1, then 1 × 16 + 15 = 31. Any character outside 0-9, a-f and A-F maps
        /// to -1, and a digit not below the base, such as '2' in base 2, is rejected.
        /// </summary>
        private static BigInteger ParseBase(string text, int numberBase) {
            if (text.Length == 0) throw new FormatException();
            BigInteger value = BigInteger.Zero;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                if (digit < 0 || digit >= numberBase) throw new FormatException();
                value = value * numberBase + digit;
            }
            return value;
        }

        /// <summary>
        /// Null, empty and "var" types return the value unchanged; those checks come first, which
        /// also guarantees type[0] below is readable.
        /// </summary>
        private static CbValue ConvertForType(CbValue value, string type) {
            if (type == null || type == "" || type == "var") return value;
            // String conversion uses Format and bool conversion uses Truthy, so neither of them
            // can fail.
            if (type == "string") return CbValue.FromString(Format(value));
            if (type == "bool") return CbValue.FromBoolean(Truthy(value));
            // Only arrays and null are accepted here, and null becomes a new empty array.
            if (type == "array") {
                if (value.Kind != CbValueKind.Array && value.Kind != CbValueKind.Null)
                    throw new CbVmRuntimeException("Expected array value.");
                return value.Kind == CbValueKind.Null ? CbValue.FromArray(new List<CbValue>()) : value;
            }
            // Rounds through single precision but still stores a double: 0.1 becomes about
            // 0.10000000149. A value beyond the float range becomes infinity, and FloatValue then
            // rejects it.
            if (type == "f32") return FloatValue((float)AsDouble(value));
            // All three wide float names are held at the same double precision.
            if (type == "f64" || type == "f128" || type == "f256") return FloatValue(AsDouble(value));
            // Any type starting with 'u' or 'i' is looked up in IntegerRanges; a name missing from
            // that table throws instead of falling through to the unknown-type error. Floats are
            // truncated toward zero by AsInteger before the inclusive min..max check.
            if (type[0] == 'u' || type[0] == 'i') {
                BigInteger n = AsInteger(value);
                BigInteger[] range;
                if (!IntegerRanges.TryGetValue(type, out range)) throw new CbVmRuntimeException("Unknown integer type '" + type + "'.");
                BigInteger min = range[0], max = range[1];
                if (n < min || n > max) throw new CbVmRuntimeException(type + " overflow: value is outside " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");
                return CbValue.FromInteger(n);
            }
            throw new CbVmRuntimeException("Unknown type '" + type + "'.");
        }

        /// <summary>
        /// Every integer result built through this helper must lie between MinSigned256 and
        /// MaxUnsigned256 inclusive; anything outside throws instead of wrapping.
        /// </summary>
        private static CbValue IntegerValue(BigInteger value) {
            if (value < MinSigned256 || value > MaxUnsigned256)
                throw new CbVmRuntimeException("256-bit overflow: result is outside the runtime numeric range.");
            return CbValue.FromInteger(value);
        }

        /// <summary>
        /// Keeps NaN and infinity out of float values built through this helper by throwing
        /// instead.
        /// </summary>
        private static CbValue FloatValue(double value) {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new CbVmRuntimeException("Floating-point result is not a finite number.");
            return CbValue.FromFloat(value);
        }

        /// <summary>
        /// The text is formatted and trimmed before parsing. Any CbVmRuntimeException from parsing
        /// or from converting to the target type, such as a range overflow, makes it convert the
        /// fallback instead; an error while converting the fallback is not caught.
        /// </summary>
        private static CbValue ParseNumberOr(CbValue text, CbValue fallback, string type) {
            try { return ConvertForType(ParseNumber(Format(text).Trim()), type); } catch (CbVmRuntimeException) { return ConvertForType(fallback, type); }
        }

        /// <summary>
        /// If either side is a float, it divides as doubles and returns the fallback for a zero
        /// divisor or a non-finite quotient. Otherwise it uses BigInteger division, which truncates
        /// toward zero (-7 / 2 gives -3). A quotient outside the 256-bit range still throws rather
        /// than returning the fallback.
        /// </summary>
        private static CbValue DivideOr(CbValue left, CbValue right, CbValue fallback) {
            if (left.Kind == CbValueKind.Float || right.Kind == CbValueKind.Float) {
                double divisor = AsDouble(right);
                if (divisor == 0) return fallback;
                double value = AsDouble(left) / divisor;
                return (double.IsNaN(value) || double.IsInfinity(value)) ? fallback : FloatValue(value);
            }
            BigInteger divisorInteger = AsInteger(right);
            return divisorInteger.IsZero ? fallback : IntegerValue(AsInteger(left) / divisorInteger);
        }

        /// <summary>
        /// Booleans become 0 or 1 and floats are truncated toward zero (3.9 gives 3, -3.9 gives
        /// -3). Strings are parsed with NumberStyles.Integer, which allows surrounding spaces and a
        /// sign but no decimal point, underscores or hex prefix. Null and arrays throw.
        /// </summary>
        private static BigInteger AsInteger(CbValue value) {
            if (value.Kind == CbValueKind.Integer) return value.Integer;
            if (value.Kind == CbValueKind.Boolean) return value.Boolean ? BigInteger.One : BigInteger.Zero;
            if (value.Kind == CbValueKind.Float) return new BigInteger(value.Float);
            BigInteger parsed;
            if (value.Kind == CbValueKind.String && BigInteger.TryParse(value.String, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            throw new CbVmRuntimeException("Expected integer value.");
        }

        /// <summary>
        /// Zero is accepted; only negative values are rejected.
        /// </summary>
        private static BigInteger RequireUnsigned(CbValue value) {
            var integer = AsInteger(value);
            if (integer < BigInteger.Zero) throw new CbVmRuntimeException("Expected unsigned integer value.");
            return integer;
        }

        /// <summary>
        /// Integers convert to the nearest double, so values above 2^53 lose low digits. Strings
        /// accept float syntax such as "1e3", parsed with the invariant culture.
        /// </summary>
        private static double AsDouble(CbValue value) {
            if (value.Kind == CbValueKind.Float) return value.Float;
            if (value.Kind == CbValueKind.Integer) return (double)value.Integer;
            if (value.Kind == CbValueKind.Boolean) return value.Boolean ? 1 : 0;
            double parsed;
            if (value.Kind == CbValueKind.String && double.TryParse(value.String, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            throw new CbVmRuntimeException("Expected numeric value.");
        }

        /// <summary>
        /// A string is true whenever it is non-empty, so "0" and "false" are both true; null and
        /// any kind not listed are false.
        /// </summary>
        private static bool Truthy(CbValue value) {
            if (value.Kind == CbValueKind.Null) return false;
            if (value.Kind == CbValueKind.Boolean) return value.Boolean;
            if (value.Kind == CbValueKind.Integer) return !value.Integer.IsZero;
            if (value.Kind == CbValueKind.Float) return value.Float != 0;
            if (value.Kind == CbValueKind.String) return !string.IsNullOrEmpty(value.String);
            if (value.Kind == CbValueKind.Array) return value.Array.Count > 0;
            return false;
        }

        /// <summary>
        /// Output never depends on the current culture. Floats use the "G" format, so 1e20 prints
        /// as "1E+20". Strings print raw, without quotes, so an array of "a" and 2 prints as "[a,
        /// 2]". Arrays recurse through their elements, and a null reference or Null kind both print
        /// "null".
        /// </summary>
        internal static string Format(CbValue value) {
            if (value == null || value.Kind == CbValueKind.Null) return "null";
            if (value.Kind == CbValueKind.Boolean) return value.Boolean ? "true" : "false";
            if (value.Kind == CbValueKind.Integer) return value.Integer.ToString(CultureInfo.InvariantCulture);
            if (value.Kind == CbValueKind.Float) return value.Float.ToString("G", CultureInfo.InvariantCulture);
            if (value.Kind == CbValueKind.String) return value.String ?? "";
            if (value.Kind == CbValueKind.Array) {
                StringBuilder builder = new StringBuilder("[");
                for (int i = 0; i < value.Array.Count; i++) {
                    if (i > 0) builder.Append(", ");
                    builder.Append(Format(value.Array[i]));
                }
                builder.Append("]");
                return builder.ToString();
            }
            return "";
        }

        /// <summary>
        /// Kinds are checked in a fixed order: string, then float, then boolean, then null, then
        /// integer. So 1 equals "1" and 1.0 equals "1" because both format as "1", true equals 5
        /// through Truthy, null equals false, and null does not equal 0. Two arrays reach
        /// AsInteger, which throws.
        /// </summary>
        private static bool Equal(CbValue left, CbValue right) {
            if (left.Kind == CbValueKind.String || right.Kind == CbValueKind.String) return Format(left) == Format(right);
            if (left.Kind == CbValueKind.Float || right.Kind == CbValueKind.Float) return AsDouble(left) == AsDouble(right);
            if (left.Kind == CbValueKind.Boolean || right.Kind == CbValueKind.Boolean) return Truthy(left) == Truthy(right);
            if (left.Kind == CbValueKind.Null || right.Kind == CbValueKind.Null) return left.Kind == right.Kind;
            return AsInteger(left) == AsInteger(right);
        }

        /// <summary>
        /// Only the sign of the result matters, since CompareOrdinal can return any magnitude. Once
        /// either side is a string, both are compared as formatted text, so 10 sorts before "9".
        /// Without strings or floats, AsInteger is used, so booleans compare as 0 and 1 and null or
        /// arrays throw.
        /// </summary>
        private static int Compare(CbValue left, CbValue right) {
            if (left.Kind == CbValueKind.String || right.Kind == CbValueKind.String)
                return string.CompareOrdinal(Format(left), Format(right));
            if (left.Kind == CbValueKind.Float || right.Kind == CbValueKind.Float)
                return AsDouble(left).CompareTo(AsDouble(right));
            return AsInteger(left).CompareTo(AsInteger(right));
        }

        /// <summary>
        /// Shift counts stop at 255, while MaskWidth below allows the full width of 256.
        /// </summary>
        private static int Shift(CbValue value) {
            BigInteger amount = AsInteger(value);
            if (amount < 0 || amount > 255) throw new CbVmRuntimeException("Shift count must be 0..255.");
            return (int)amount;
        }

        private static int MaskWidth(CbValue value) {
            BigInteger width = AsInteger(value);
            if (width < 0 || width > 256) throw new CbVmRuntimeException("Mask width must be 0..256.");
            return (int)width;
        }

        /// <summary>
        /// The limit is 2^bits - 1: 8 bits allows up to 255, and 0 bits allows only 0. Negative
        /// values are rejected earlier by RequireUnsigned.
        /// </summary>
        private static BigInteger FitBits(CbValue value, int bits) {
            BigInteger number = RequireUnsigned(value);
            BigInteger max = (BigInteger.One << bits) - BigInteger.One;
            if (number > max) throw new CbVmRuntimeException("Value does not fit in " + bits.ToString(CultureInfo.InvariantCulture) + " bits.");
            return number;
        }

        /// <summary>
        /// The label only appears in the message for values above 64 bits; negative values fail in
        /// RequireUnsigned with its own message.
        /// </summary>
        private static ulong RequireU64(CbValue value, string label) {
            BigInteger number = RequireUnsigned(value);
            if (number > ulong.MaxValue) throw new CbVmRuntimeException(label + " must fit in 64 bits.");
            return (ulong)number;
        }

        /// <summary>
        /// Multiplies the seed, adds the step and a constant, then keeps only the bits set in
        /// MaxUnsigned256, so the result never grows past that mask however large the seed is.
        /// </summary>
        private static BigInteger GenerationMix(BigInteger seed, BigInteger step) {
            return ((seed * 6364136223846793005L + step + 1442695040888963407L) & MaxUnsigned256);
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture and collapses each whitespace run to one
        /// space. Example "  Hello\t\n World " gives "hello world". Because pendingSpace is only
        /// set once the builder has text, leading whitespace never produces a space, and trailing
        /// whitespace has already been trimmed.
        /// </summary>
        private static string NormalizeText(string text) {
            StringBuilder builder = new StringBuilder();
            bool pendingSpace = false;
            string value = (text ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (char.IsWhiteSpace(c)) pendingSpace = builder.Length > 0;
                else {
                    if (pendingSpace) builder.Append(' ');
                    builder.Append(c);
                    pendingSpace = false;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Counts non-overlapping, case-insensitive matches by jumping past each hit, so "aaaa"
        /// contains "aa" twice, not three times. A null text counts as empty and yields 0; an empty
        /// phrase throws because it would match at every position.
        /// </summary>
        private static int CountOccurrences(string text, string phrase) {
            if (string.IsNullOrEmpty(phrase)) throw new CbVmRuntimeException("CB-Understanding.score phrase cannot be empty.");
            int count = 0, index = 0;
            while ((index = (text ?? "").IndexOf(phrase, index, StringComparison.OrdinalIgnoreCase)) >= 0) {
                count++;
                index += phrase.Length;
            }
            return count;
        }

        /// <summary>
        /// Negative values pass through unchanged; this helper only checks that the index fits in
        /// an int.
        /// </summary>
        private static int ArrayIndex(CbValue value) {
            BigInteger i = AsInteger(value);
            if (i < int.MinValue || i > int.MaxValue) throw new CbVmRuntimeException("Array index is outside the supported range.");
            return (int)i;
        }

        /// <summary>
        /// "length" maps to "len" before the receiver's kind is checked, so it is resolved for any
        /// receiver. Other methods are prefixed with "string." or "array.", and every other kind
        /// throws.
        /// </summary>
        private static string ResolveInstanceCall(CbValue receiver, string method) {
            if (method == "length") return "len";
            if (receiver.Kind == CbValueKind.String) return "string." + method;
            if (receiver.Kind == CbValueKind.Array) return "array." + method;
            throw new CbVmRuntimeException("Instance method '" + method + "' requires a string or array value.");
        }

        /// <summary>
        /// Shared bounds for screen coordinates, sizes and frame numbers: ±1,000,000.
        /// </summary>
        private static int ScreenInt(CbValue value, string label) {
            return BoundedInt(value, label, -1000000, 1000000);
        }

        /// <summary>
        /// Allows any 24-bit value. The label gains " color", so an error reads, for example,
        /// "draw_rect color must be 0..16777215."
        /// </summary>
        private static int Rgb(CbValue value, string label) {
            return BoundedInt(value, label + " color", 0, 0xFFFFFF);
        }

        /// <summary>
        /// An index equal to length is allowed, so a slice can start at the end and be empty.
        /// </summary>
        private static int SliceIndex(CbValue value, int length, string label) {
            return BoundedInt(value, label, 0, length);
        }

        /// <summary>
        /// A count of zero is allowed, and a count above the number of available elements throws.
        /// </summary>
        private static int SliceCount(CbValue value, int available, string label) {
            return BoundedInt(value, label, 0, available);
        }

        /// <summary>
        /// Compares as a BigInteger before the cast, so the int conversion cannot overflow; both
        /// bounds are inclusive.
        /// </summary>
        private static int BoundedInt(CbValue value, string label, int min, int max) {
            BigInteger n = AsInteger(value);
            if (n < min || n > max) {
                throw new CbVmRuntimeException(label + " must be " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return (int)n;
        }

        /// <summary>
        /// Same check as BoundedInt, with long bounds for step and iteration counts.
        /// </summary>
        private static long BoundedLong(CbValue value, string label, long min, long max) {
            BigInteger n = AsInteger(value);
            if (n < min || n > max) {
                throw new CbVmRuntimeException(label + " must be " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return (long)n;
        }

        /// <summary>
        /// Names appear in the fixed order AI, FPS, Compute, Graphics, joined by commas with no
        /// spaces, so Fps plus Graphics gives "FPS,Graphics"; "Generic" is used only when no flag
        /// is set.
        /// </summary>
        private string ActiveRuntimes() {
            List<string> parts = new List<string>();
            if (profile.Ai) parts.Add("AI");
            if (profile.Fps) parts.Add("FPS");
            if (profile.Compute) parts.Add("Compute");
            if (profile.Graphics) parts.Add("Graphics");
            if (parts.Count == 0) parts.Add("Generic");
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Each lane XORs its own checksum into a private slot, and the slots are XORed together
        /// after Parallel.For returns, so thread scheduling cannot change the result. The lane
        /// count can change it, because each lane's seed evolves only over the indices that lane
        /// visits. With zero or negative iterations, every lane returns 0.
        /// </summary>
        private ulong ParallelKernel(long iterations, ulong startSeed) {
            // EffectiveThreadCount is used as given to size both the partial array and the
            // parallelism.
            int lanes = profile.EffectiveThreadCount;
            ulong[] partial = new ulong[lanes];
            Parallel.For(0, lanes, new ParallelOptions { MaxDegreeOfParallelism = lanes }, delegate(int lane) {
                ulong checksum = 0;
                // Lanes stride through the iteration space, so each i is visited once. Each lane
                // mixes its own copy of the seed, so the lanes share no state.
                ulong seed = startSeed;
                for (long i = lane; i < iterations; i += lanes) {
                    seed ^= unchecked((ulong)i) + 0x9E3779B97F4A7C15UL;
                    seed ^= seed >> 30;
                    seed *= 0xBF58476D1CE4E5B9UL;
                    seed ^= seed >> 27;
                    // The index plus one is added inside unchecked, so the product and sum wrap
                    // modulo 2^64 instead of throwing.
                    checksum ^= unchecked(seed * 0x94D049BB133111EBUL + unchecked((ulong)(i + 1)));
                }
                partial[lane] = checksum;
            });
            ulong result = 0;
            for (int i = 0; i < partial.Length; i++) result ^= partial[i];
            return result;
        }

        /// <summary>
        /// Multiplies bodies by steps in BigInteger so the budget test itself cannot overflow long;
        /// Uncapped profiles skip the test. Each body starts 0.25 further along, and its
        /// closed-form result is summed per lane and then in lane order. Example with three bodies
        /// at position 0 and zero velocity and acceleration: 0 + 0.25 + 0.5 = 0.75.
        /// </summary>
        private double ParallelPhysics(double position, double velocity, double acceleration, int bodies, long steps) {
            if (!profile.Uncapped && (BigInteger)bodies * steps > 1000000000000L)
                throw new CbVmRuntimeException("CB-Library.parallel_physics work exceeds the 1,000,000,000,000 operation safety budget.");
            // Never more lanes than bodies, and at least one, so zero bodies runs a single empty
            // lane and returns 0.
            int lanes = Math.Max(1, Math.Min(profile.EffectiveThreadCount, bodies));
            double[] partial = new double[lanes];
            Parallel.For(0, lanes, new ParallelOptions { MaxDegreeOfParallelism = lanes }, delegate(int lane) {
                double checksum = 0;
                for (int body = lane; body < bodies; body += lanes) {
                    double p = position + body * 0.25;
                    // A CbVmRuntimeException thrown here, inside Parallel.For, reaches the caller
                    // wrapped in an AggregateException.
                    checksum += IntegrateConstantAcceleration(
                        p, velocity, acceleration, steps);
                }
                partial[lane] = checksum;
            });
            double result = 0;
            for (int i = 0; i < partial.Length; i++) result += partial[i];
            // Adding many finite lane sums can still overflow to infinity, so the total is checked
            // again.
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw new CbVmRuntimeException("CB-Library.parallel_physics produced a non-finite number.");
            return result;
        }

        /// <summary>
        /// Width and height are used as divisors, so each must be at least 1. Each body's start is
        /// derived from the seed and its index, its velocity from the index alone (vx 3..19, vy
        /// 2..20), and ReflectPosition jumps straight to its position after all steps. The totals
        /// are integer sums, so they do not depend on how bodies are split across lanes. Example:
        /// body 0 with seed 0 starts at (0, 0) with velocity (3, 2).
        /// </summary>
        private CbValue ParallelPhysicsWorld(int bodies, long steps, int width, int height, ulong seed) {
            int lanes = Math.Max(1, Math.Min(profile.EffectiveThreadCount, bodies));
            ulong[] partialX = new ulong[lanes], partialY = new ulong[lanes];
            Parallel.For(0, lanes, new ParallelOptions { MaxDegreeOfParallelism = lanes }, delegate(int lane) {
                ulong checksumX = 0, checksumY = 0;
                for (int body = lane; body < bodies; body += lanes) {
                    ulong x = (seed + (ulong)body * 48271UL) % (ulong)width;
                    ulong y = (seed * 2654435761UL + (ulong)body * 40503UL) % (ulong)height;
                    ulong vx = 3 + (ulong)(body % 17);
                    ulong vy = 2 + (ulong)((body * 7) % 19);
                    // The span is width - 1, so positions stay in 0..width-1; a width of 1 or 2
                    // gives a span of 0 or 1, and ReflectPosition returns 0.
                    x = ReflectPosition(x, vx, steps, (ulong)(width - 1));
                    y = ReflectPosition(y, vy, steps, (ulong)(height - 1));
                    checksumX += x + (ulong)(body % 17);
                    checksumY += y + (ulong)((body * 7) % 19);
                }
                partialX[lane] = checksumX;
                partialY[lane] = checksumY;
            });
            ulong totalX = 0, totalY = 0;
            for (int i = 0; i < lanes; i++) { totalX += partialX[i]; totalY += partialY[i]; }
            return CbValue.FromArray(new List<CbValue> { IntegerValue(totalX), IntegerValue(totalY) });
        }

        /// <summary>
        /// The dt check catches NaN in its second test, since NaN &lt;= 0 is false. The budget is
        /// skipped for Uncapped profiles. Only Y ever changes; X and Z are fixed by the layout and
        /// enter the checksum weighted 1, 3 and 7.
        /// </summary>
        private double RigidStackBenchmark(int bodies, long steps, double dt) {
            if (dt <= 0 || double.IsNaN(dt) || double.IsInfinity(dt))
                throw new CbVmRuntimeException("CB-Physics.rigid_stack dt must be a finite positive number.");
            if (!profile.Uncapped && (BigInteger)bodies * steps > 1000000000000L)
                throw new CbVmRuntimeException("CB-Physics.rigid_stack work exceeds the 1,000,000,000,000 operation safety budget.");
            double[] posX = new double[bodies], posY = new double[bodies], posZ = new double[bodies],
                     velY = new double[bodies], floorY = new double[bodies];
            // Places 32 bodies per layer and groups 8 layers per row. Example with i = 300: layer
            // 9, lane 12, row 1, giving x = -4.2, y = 10.45, z = (1 - 4) × 1.05 = -3.15 and floor
            // 1.5.
            for (int i = 0; i < bodies; i++) {
                int layer = i / 32;
                int lane = i % 32;
                int row = layer / 8;
                posX[i] = (lane - 16) * 1.05;
                posY[i] = 1.0 + layer * 1.05;
                posZ[i] = ((layer % 8) - 4) * 1.05;
                floorY[i] = 0.5 + row;
            }
            const double gravity = -9.81;
            // Damping grows with dt: dt = 0.01 gives 0.9999. From dt = 100 upward the factor is 0,
            // which zeroes the velocity on every step, so no body ever moves.
            double friction = Math.Max(0.0, 1.0 - 0.01 * dt);
            for (long step = 0; step < steps; step++) {
                for (int i = 0; i < bodies; i++) {
                    // Velocity is updated first and the new velocity moves the position. A body
                    // that would pass below its floor is set on it, and its velocity is zeroed so
                    // it comes to rest.
                    double nextVelocity = (velY[i] + gravity * dt) * friction;
                    double nextY = posY[i] + nextVelocity * dt;
                    if (nextY < floorY[i]) {
                        nextY = floorY[i];
                        nextVelocity = 0;
                    }
                    posY[i] = nextY;
                    velY[i] = nextVelocity;
                }
            }
            double checksum = 0.0;
            for (int i = 0; i < bodies; i++) checksum += posX[i] + posY[i] * 3.0 + posZ[i] * 7.0;
            if (double.IsNaN(checksum) || double.IsInfinity(checksum))
                throw new CbVmRuntimeException("CB-Physics.rigid_stack produced a non-finite number.");
            return checksum;
        }

        /// <summary>
        /// Closed form of n steps that each add the acceleration to the velocity and then add the
        /// velocity to the position, giving p + n·v + a·n(n+1)/2. Example p = 0, v = 1, a = 2, n =
        /// 3: stepping gives 3, 8, 15, and the formula gives 0 + 3 + 2·3·4/2 = 15.
        /// </summary>
        private static double IntegrateConstantAcceleration(double position, double velocity,
                                                            double acceleration, long steps) {
            double n = steps;
            double result = position + n * velocity + acceleration * n * (n + 1) * 0.5;
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw new CbVmRuntimeException("CB-Physics integration produced a non-finite number.");
            return result;
        }

        /// <summary>
        /// Models back-and-forth motion between 0 and span: the path repeats every 2·span, and an
        /// offset past span is mirrored back. Example span 10, start 8, velocity 3, steps 2: 14 mod
        /// 20 = 14, mirrored to 20 - 14 = 6, matching 8 → 9 (bounced) → 6. A span of 0 or 1 always
        /// gives 0.
        /// </summary>
        private static ulong ReflectPosition(ulong start, ulong velocity, long steps, ulong span) {
            if (span <= 1) return 0;
            ulong period = span * 2;
            // The sum is formed in signed long and reinterpreted as ulong without overflow
            // checking before the modulo.
            ulong offset = unchecked((ulong)((long)start + (long)velocity * steps)) % period;
            return offset <= span ? offset : period - offset;
        }

        /// <summary>
        /// Each lane depends only on its own arguments and writes a separate array slot, so the
        /// threaded and sequential paths return the same [graphics, physics, ai] triple.
        /// Parallel.Invoke is used only when Threaded is set and more than one thread is available.
        /// </summary>
        private CbValue ParallelGameStep(int graphicsItems, int physicsBodies, int aiNodes, ulong seed) {
            ulong[] values = new ulong[3];
            if (profile.Threaded && profile.EffectiveThreadCount > 1) {
                Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = profile.EffectiveThreadCount },
                    () => values[0] = GraphicsLane(graphicsItems, seed),
                    () => values[1] = PhysicsLane(physicsBodies, seed),
                    () => values[2] = AiLane(aiNodes, seed));
            } else {
                values[0] = GraphicsLane(graphicsItems, seed);
                values[1] = PhysicsLane(physicsBodies, seed);
                values[2] = AiLane(aiNodes, seed);
            }
            return CbValue.FromArray(new List<CbValue> {
                IntegerValue(values[0]), IntegerValue(values[1]), IntegerValue(values[2]) });
        }

        /// <summary>
        /// Each item applies a multiply-add step and then XORs in the index times a fixed odd
        /// constant; zero or negative counts return the seed XORed with the starting constant.
        /// </summary>
        private static ulong GraphicsLane(int items, ulong seed) {
            ulong checksum = seed ^ 11694633085474628615UL;
            for (int i = 0; i < items; i++) {
                checksum = checksum * 1664525UL + 1013904223UL;
                checksum ^= unchecked((ulong)i * 0x9E3779B97F4A7C15UL);
            }
            return checksum;
        }

        /// <summary>
        /// Each body adds (i + 1) × 31 and then applies two shift-XOR steps; with no bodies the
        /// seed XORed with the constant is returned as is.
        /// </summary>
        private static ulong PhysicsLane(int bodies, ulong seed) {
            ulong checksum = seed ^ 11507291218515648293UL;
            for (int i = 0; i < bodies; i++) {
                checksum += unchecked((ulong)(i + 1) * 31UL);
                checksum ^= checksum << 13;
                checksum ^= checksum >> 7;
            }
            return checksum;
        }

        /// <summary>
        /// Each node applies three shift-XOR steps followed by a multiply; the seed is first XORed
        /// with a lane-specific constant, so the three lanes start from different states even when
        /// the seed is shared.
        /// </summary>
        private static ulong AiLane(int nodes, ulong seed) {
            ulong checksum = seed ^ 0xD6E8FEB86659FD93UL;
            for (int i = 0; i < nodes; i++) {
                checksum ^= checksum >> 12;
                checksum ^= checksum << 25;
                checksum ^= checksum >> 27;
                checksum *= 2685821657736338717UL;
            }
            return checksum;
        }

        /// <summary>
        /// CheckCpuUsageGoal runs on every call, even when the memory limit is off, because it
        /// comes before the maxMemoryBytes test. A limit of zero or less disables the memory check.
        /// A forced call skips the countdown and also resets it.
        /// </summary>
        private void CheckMemoryLimit(string operation, bool force) {
            CheckCpuUsageGoal(force);
            if (maxMemoryBytes <= 0) return;
            // Unforced calls only decrement the countdown; the process is queried only when it
            // reaches zero.
            if (!force && --memoryCheckCountdown > 0) return;
            // The reset interval is 4096 calls under the Fps profile and 256 otherwise.
            memoryCheckCountdown = profile.Fps ? 4096 : 256;
            long privateBytes;
            // Measures private memory for the whole process, not only memory used by the VM, and
            // disposes the Process handle immediately.
            using (Process current = Process.GetCurrentProcess()) privateBytes = current.PrivateMemorySize64;
            if (privateBytes <= maxMemoryBytes) return;
            // Rounds up to whole megabytes, so 1,048,577 bytes reports as 2 MB; the cap shown
            // comes from EffectiveMaxMemoryMb rather than from maxMemoryBytes.
            throw new CbVmRuntimeException("max_memory stopped " + operation + ": Runtime uses " +
                ((privateBytes + 1048575L) / 1048576L).ToString(CultureInfo.InvariantCulture) +
                " MB, above the active " + profile.EffectiveMaxMemoryMb.ToString(CultureInfo.InvariantCulture) + " MB cap.");
        }
    }
}
