/*
 * Loads and runs compiled CBVM packages. ReadExecutable checks the magic, reads a version 2 or 4
 * header, inflates the tree when the header asks for it, and rebuilds the node tree from
 * length-prefixed masked strings, refusing counts and lengths the remaining bytes cannot hold.
 * Execute hands that tree and the header's execution profile to a CbVm. Its Run registers
 * functions and libraries, runs the top-level statements and then main, and fills a CbVmResult.
 * While it runs, a flow flag carries break and continue out to the nearest loop, return travels as
 * an exception, and scopes and slots are rented from pools and given back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text;

internal static partial class RalnoTorVmRuntime {
    /// <summary>
    /// Only the first four bytes are compared against this magic; byte 4 is read separately as the
    /// format version.
    /// </summary>
    private static readonly byte[] ExecutableMagic = Encoding.ASCII.GetBytes("CBVM");
    /// <summary>
    /// Together with MaxUnsigned256 this spans -2^255 to 2^256-1, so any value of any width from i8
    /// to u256 fits between these two bounds.
    /// </summary>
    internal static readonly BigInteger MinSigned256 = -(BigInteger.One << 255);
    internal static readonly BigInteger MaxUnsigned256 = (BigInteger.One << 256) - BigInteger.One;
    /// <summary>
    /// Built once when the type is initialised; keys are case-sensitive, so "U8" is not found.
    /// </summary>
    internal static readonly Dictionary<string, BigInteger[]> IntegerRanges = BuildIntegerRanges();
    private static readonly Random Random = new Random();
    private static readonly string[] AssetImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".svg", ".ico" };
    private static readonly string[] AssetAudioExtensions = { ".wav", ".mp3", ".ogg", ".flac" };
    private static readonly string[] AssetVideoExtensions = { ".mp4", ".webm" };
    private static readonly string[] AssetModelExtensions = { ".obj", ".gltf", ".glb", ".stl", ".usd", ".usda", ".usdc" };
    private static readonly string[] AssetMaterialExtensions = { ".mtl", ".shader", ".hlsl", ".glsl", ".fx" };
    private static readonly string[] AssetFontExtensions = { ".ttf", ".otf", ".woff", ".woff2" };
    private static readonly string[] AssetDataExtensions = { ".json", ".xml", ".csv", ".txt", ".md", ".ini", ".cfg", ".toml", ".yaml", ".yml", ".cbp", ".cbs" };
    private static readonly string[] AssetArchiveExtensions = { ".zip" };

    /// <summary>
    /// What a run hands back to the launcher.
    /// </summary>
    internal sealed class CbVmResult {
        internal string UiHtml;
        internal bool NativeUiUsed;
        internal string NativeUiTitle;
        internal string NativeUiFramePath;
        /// <summary>
        /// Set by each save statement that runs, so the last one executed wins; the native UI
        /// fields are only filled after the program finishes without an uncaught error.
        /// </summary>
        internal CbValue SavedValue;
    }

    private static Dictionary<string, BigInteger[]> BuildIntegerRanges() {
        Dictionary<string, BigInteger[]> ranges = new Dictionary<string, BigInteger[]>(StringComparer.Ordinal);
        // Widths double from 8 to 256, giving six widths and twelve keys; for example bits = 8
        // gives u8 = [0, 255] and i8 = [-128, 127].
        for (int bits = 8; bits <= 256; bits *= 2) {
            string width = bits.ToString(CultureInfo.InvariantCulture);
            ranges["u" + width] = new BigInteger[] { BigInteger.Zero, (BigInteger.One << bits) - BigInteger.One };
            ranges["i" + width] = new BigInteger[] { -(BigInteger.One << (bits - 1)), (BigInteger.One << (bits - 1)) - BigInteger.One };
        }
        return ranges;
    }

    /// <summary>
    /// A CBLB library payload is not executable; only the CBVM magic is.
    /// </summary>
    internal static bool IsExecutable(byte[] payload) {
        // The extra byte is the version byte that ReadExecutable reads at index 4, so a payload of
        // just "CBVM" is refused.
        if (payload == null || payload.Length < ExecutableMagic.Length + 1) return false;
        for (int i = 0; i < ExecutableMagic.Length; i++) if (payload[i] != ExecutableMagic[i]) return false;
        return true;
    }

    internal static CbVmResult Execute(byte[] payload, TextReader input, TextWriter output, bool dryRun) {
        CbVmExecutionProfile profile;
        // Header and tree errors surface here, before any VM state is created.
        CbNode program = ReadExecutable(payload, out profile);
        return new CbVm(profile, input, output, dryRun).Run(program);
    }

    internal static string FormatValue(CbValue value) {
        return CbVm.Format(value);
    }

    /// <summary>
    /// Reads what RalnoTorVmCompiler.Serialize writes: version 2 is the bare tree, version 4 adds
    /// flags, MaxMemoryMb, ThreadCount and the plain tree length, with the tree deflated when the
    /// Small flag is set.
    /// </summary>
    internal static CbNode ReadExecutable(byte[] payload, out CbVmExecutionProfile profile) {
        // Version 2 packages carry no profile fields, so they keep this default.
        profile = CbVmExecutionProfile.Default();
        if (!IsExecutable(payload)) throw new CbVmRuntimeException("RalnoTor package is not a CBVM executable.");
        try {
            byte[] tree;
            int start;
            byte version = payload[4];
            if (version == 2) {
                tree = payload;
                start = 5;
            } else if (version == 4) {
                // 21 bytes = 4 magic + 1 version + 4 flags + 4 memory limit + 4 thread count + 4
                // plain tree length; BitConverter reads these in the host's byte order.
                if (payload.Length < 21) throw new CbVmRuntimeException("RalnoTor CBVM header is incomplete.");
                profile.Flags = (CbVmProfileFlags)BitConverter.ToUInt32(payload, 5);
                profile.MaxMemoryMb = BitConverter.ToInt32(payload, 9);
                profile.ThreadCount = BitConverter.ToInt32(payload, 13);
                int plainLength = BitConverter.ToInt32(payload, 17);
                tree = new byte[payload.Length - 21];
                Array.Copy(payload, 21, tree, 0, tree.Length);
                // When Small is not set the tree is stored raw, and plainLength must then equal
                // the stored byte count exactly.
                if (profile.Small) tree = Inflate(tree, plainLength);
                if (plainLength != tree.Length) throw new CbVmRuntimeException("RalnoTor CBVM tree length does not match its header.");
                start = 0;
            } else {
                throw new CbVmRuntimeException("RalnoTor CBVM version " + version.ToString(CultureInfo.InvariantCulture) + " is not supported.");
            }
            // For version 2 the tree starts right after the 5 bytes of magic and version in the
            // original array, so the reader is a view over it rather than a copy.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(tree, start, tree.Length - start), Encoding.UTF8)) {
                CbNode root = ReadNode(reader);
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new CbVmRuntimeException("RalnoTor CBVM tree has trailing bytes.");
                return root;
            }
        } catch (CbVmRuntimeException) {
            throw;
        } catch (Exception ex) {
            throw new CbVmRuntimeException("RalnoTor CBVM package is damaged: " + ex.Message);
        }
    }

    private static byte[] Inflate(byte[] bytes, int plainLength) {
        // A negative length would already make the MemoryStream capacity throw, so it is refused
        // first with the VM's own message; the caller compares the inflated size with plainLength.
        if (plainLength < 0) throw new CbVmRuntimeException("RalnoTor CBVM tree length is invalid.");
        using (MemoryStream output = new MemoryStream(plainLength))
        using (DeflateStream inflate = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress)) {
            inflate.CopyTo(output);
            return output.ToArray();
        }
    }

    private static CbNode ReadNode(BinaryReader reader) {
        // A node is a kind byte, two length-prefixed strings and an Int32 child count, so with
        // both strings empty it takes 1 + 4 + 4 + 4 = 13 bytes, the minimum the count check below
        // uses.
        CbNode node = new CbNode(reader.ReadByte());
        node.Text = ReadEncodedString(reader);
        node.Extra = ReadEncodedString(reader);
        int count = reader.ReadInt32();
        // Every child takes at least 13 bytes, so a count the rest of the tree cannot hold is
        // refused before anything is allocated for it.
        if (count < 0 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / 13) throw new CbVmRuntimeException("RalnoTor CBVM node has an invalid child count.");
        // Children are read depth-first in the order they are stored, so the stream has to be
        // consumed exactly once from front to back.
        for (int i = 0; i < count; i++) node.Children.Add(ReadNode(reader));
        return node;
    }

    /// <summary>
    /// Undoes RalnoTorVmCompiler.WriteEncodedString's mask, which uses the byte index and the
    /// length written just before the bytes.
    /// </summary>
    private static string ReadEncodedString(BinaryReader reader) {
        int length = reader.ReadInt32();
        // Checking against the bytes left means ReadBytes always returns the full length here
        // rather than a short array.
        if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new CbVmRuntimeException("RalnoTor CBVM string length is invalid.");
        byte[] bytes = reader.ReadBytes(length);
        // Because + binds tighter than &, the key index is ((i * 31) + length) & 0xFF; for length
        // 3 the first byte is XORed with 0xA7 ^ 3 and the second with 0xA7 ^ 34.
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(bytes[i] ^ (0xA7 ^ ((i * 31) + length & 0xFF)));
        return Encoding.UTF8.GetString(bytes);
    }

    private sealed partial class CbVm {
        // "Compiled 10-billion or 1-trillion safety budget" of loop iterations.
        private const long GuardedLoopIterationLimit = 10000000000L;
        private const long HighLoopIterationLimit = 1000000000000L;
        // The guarded graphics-card budget that CB-GPU.budget_mb reports.
        private const ulong GuardedGpuBudgetBytes = 8192UL * 1048576UL;
        /// <summary>
        /// Only ExecuteStatement sets flow; loops clear it after each body, so a break or continue
        /// never escapes the loop it belongs to.
        /// </summary>
        private const byte FlowNone = 0, FlowBreak = 1, FlowContinue = 2;

        private readonly CbImmediateUi ui;
        private readonly CbVmExecutionProfile profile;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly CbVmResult result = new CbVmResult();
        /// <summary>
        /// The root scope has no parent; top-level declarations land here and outlive every block
        /// scope.
        /// </summary>
        private readonly CbScope globals = new CbScope(null);
        /// <summary>
        /// Keyed by exact name; a later definition with the same name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, CbNode> functions = new Dictionary<string, CbNode>(StringComparer.Ordinal);
        private readonly List<string> libraries = new List<string>();
        private ulong gpuBudgetBytes;
        private readonly long loopIterationLimit;
        private readonly long maxMemoryBytes;
        private int memoryCheckCountdown = 1;
        private readonly Stopwatch cpuUsageWindow = Stopwatch.StartNew();
        private TimeSpan cpuUsageStart;
        private int cpuUsageCheckCountdown = 256;
        /// <summary>
        /// Tagged index lookups ignore case, unlike function names.
        /// </summary>
        private readonly Dictionary<string, CbTaggedIndex> taggedIndexCache = new Dictionary<string, CbTaggedIndex>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These pools let blocks, loops and calls reuse scopes, slots and argument lists instead
        /// of allocating new ones each time they run.
        /// </summary>
        private readonly Stack<CbScope> scopePool = new Stack<CbScope>();
        private readonly Stack<CbSlot> slotPool = new Stack<CbSlot>();
        private readonly Stack<List<CbValue>> argumentListPool = new Stack<List<CbValue>>();
        private readonly Dictionary<CbNode, PreparedFastFpsPlan> preparedFpsPlans = new Dictionary<CbNode, PreparedFastFpsPlan>();
        private string generationOptimizedLastBackend = "";
        // A break or continue that is on its way out to the nearest loop.
        private byte flow;

        /// <summary>
        /// Null profile, input or output are swapped for defaults so the rest of the VM never
        /// checks for null.
        /// </summary>
        internal CbVm(CbVmExecutionProfile profile, TextReader input, TextWriter output, bool dryRun) {
            this.profile = profile ?? CbVmExecutionProfile.Default();
            this.input = input ?? TextReader.Null;
            this.output = output ?? TextWriter.Null;
            ui = new CbImmediateUi(dryRun);
            // UsageHigh or Uncapped raises the per-loop budget from 10 billion to 1 trillion
            // iterations.
            loopIterationLimit = this.profile.UsageHigh || this.profile.Uncapped ? HighLoopIterationLimit : GuardedLoopIterationLimit;
            // Megabytes to bytes, for example 512 becomes 536,870,912.
            maxMemoryBytes = this.profile.EffectiveMaxMemoryMb * 1048576L;
            gpuBudgetBytes = this.profile.Uncapped ? ulong.MaxValue : GuardedGpuBudgetBytes;
            // The process CPU time at start is kept as the baseline for later CPU usage checks;
            // the Process handle is disposed at once.
            using (Process current = Process.GetCurrentProcess()) cpuUsageStart = current.TotalProcessorTime;
        }

        /// <summary>
        /// Registers every top-level fn and library first, runs the top-level statements in order,
        /// then main() when the program defines it. A return outside a function ends the program.
        /// </summary>
        internal CbVmResult Run(CbNode program) {
            // The finally block releases UI, pooled and index resources whether the program ends
            // normally or with an error.
            try {
                // Registering in a first pass lets top-level code call a function that is defined
                // further down the file.
                for (int i = 0; i < program.Children.Count; i++) {
                    CbNode node = program.Children[i];
                    if (node.Kind == CbNodeKind.Function) functions[node.Text] = node;
                    else if (node.Kind == CbNodeKind.Library) libraries.Add(node.Text);
                }
                try {
                    for (int i = 0; i < program.Children.Count; i++) {
                        CbNode node = program.Children[i];
                        if (node.Kind != CbNodeKind.Function && node.Kind != CbNodeKind.Library) ExecuteStatement(node, globals);
                    }
                    CbNode main;
                    // main runs only after every top-level statement and receives no arguments.
                    if (functions.TryGetValue("main", out main)) CallUserFunction(main, new List<CbValue>());
                } catch (ReturnSignal) {
                }
                result.NativeUiUsed = ui.Used;
                result.NativeUiTitle = ui.Title;
                result.NativeUiFramePath = ui.SavePreviewFrame();
                return result;
            } finally {
                ui.Cleanup();
                ClearRetainedInterpreterState();
                DisposeTaggedIndexes();
            }
        }

        private void ExecuteStatement(CbNode node, CbScope scope) {
            switch (node.Kind) {
            case CbNodeKind.Block:
                ExecuteBlock(node, scope);
                return;
            case CbNodeKind.VariableDeclaration: {
                // The initialiser is converted to the declared type named in Extra before it is
                // stored.
                CbValue value = ConvertForType(Evaluate(node.Children[0], scope), node.Extra);
                CbSlot old;
                // Redeclaring a name in the same scope hands the old slot back to the pool before
                // it is replaced.
                if (scope.Values.TryGetValue(node.Text, out old)) ReleaseSlot(old);
                scope.Values[node.Text] = RentSlot(node.Extra, value);
                return;
            }
            case CbNodeKind.ExpressionStatement:
                if (node.Children.Count > 0) Evaluate(node.Children[0], scope);
                return;
            case CbNodeKind.If:
                // The else branch is optional and present only as a third child.
                if (Truthy(Evaluate(node.Children[0], scope))) ExecuteStatement(node.Children[1], scope);
                else if (node.Children.Count > 2) ExecuteStatement(node.Children[2], scope);
                return;
            case CbNodeKind.While: {
                long guard = 0;
                while (Truthy(Evaluate(node.Children[0], scope))) {
                    // The guard counts iterations per loop entry, so every fresh run of the loop
                    // starts again from zero.
                    if (++guard > loopIterationLimit) throw LoopLimitExceeded();
                    CheckMemoryLimit("while loop", false);
                    ExecuteStatement(node.Children[1], scope);
                    // Break is consumed here; continue needs no action beyond clearing the flag,
                    // since the body has already stopped early.
                    if (flow == FlowBreak) { flow = FlowNone; break; }
                    flow = FlowNone;
                }
                return;
            }
            case CbNodeKind.For:
                ExecuteFor(node, scope);
                return;
            case CbNodeKind.Return:
                // Throwing unwinds every nested block and loop, with their finally blocks
                // releasing pooled scopes, until a function call or Run catches it.
                throw new ReturnSignal(node.Children.Count > 0 ? Evaluate(node.Children[0], scope) : CbValue.Null);
            case CbNodeKind.Break:
                // Setting the flag makes ExecuteBlock stop before its next statement, and each
                // enclosing block does the same until a loop clears it.
                flow = FlowBreak;
                return;
            case CbNodeKind.Continue:
                flow = FlowContinue;
                return;
            case CbNodeKind.TryCatch:
                ExecuteTryCatch(node, scope);
                return;
            case CbNodeKind.Save:
                result.SavedValue = Evaluate(node.Children[0], scope);
                return;
            case CbNodeKind.Function:
                // A function declared inside a block is registered only when execution reaches it,
                // replacing any earlier function of that name.
                functions[node.Text] = node;
                return;
            // Only top-level libraries are recorded, during Run's first pass; one met here adds
            // nothing.
            case CbNodeKind.Library:
                return;
            default:
                throw new CbVmRuntimeException("Unsupported statement node " + node.Kind.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }

        private void ExecuteBlock(CbNode block, CbScope parent) {
            // A block gets its own scope only when BlockNeedsScope asks for one; otherwise its
            // declarations go straight into the parent.
            CbScope scope = BlockNeedsScope(block) ? RentScope(parent) : parent;
            try {
                for (int i = 0; i < block.Children.Count && flow == FlowNone; i++) ExecuteStatement(block.Children[i], scope);
            } finally {
                // Only a scope rented above is given back, never the parent that was passed in.
                if (scope != parent) ReleaseScope(scope);
            }
        }

        /// <summary>
        /// The init runs in the loop's own scope. A frame loop that builds into fast actions runs as
        /// a prepared plan; otherwise the ulong and integer fast loops are tried before the general
        /// loop.
        /// </summary>
        private void ExecuteFor(CbNode node, CbScope parent) {
            // Children are init, condition, step and body in that order; the loop scope keeps the
            // loop variable out of the enclosing scope.
            CbScope scope = RentScope(parent);
            try {
                ExecuteStatement(node.Children[0], scope);
                // Each Try method returns true only when it has run the whole loop itself.
                if (TryExecutePreparedFpsLoop(node, scope) || TryExecuteFastUInt64For(node, scope) || TryExecuteFastIntegerFor(node, scope)) return;
                long guard = 0;
                while (Truthy(Evaluate(node.Children[1], scope))) {
                    if (++guard > loopIterationLimit) throw LoopLimitExceeded();
                    CheckMemoryLimit("for loop", false);
                    ExecuteStatement(node.Children[3], scope);
                    if (flow == FlowBreak) { flow = FlowNone; break; }
                    flow = FlowNone;
                    // Flow is cleared before the step, so continue still runs the step while break
                    // skips it.
                    Evaluate(node.Children[2], scope);
                }
            } finally {
                ReleaseScope(scope);
            }
        }

        /// <summary>
        /// Carries the returned value up the call stack as an exception.
        /// </summary>
        private sealed class ReturnSignal : Exception {
            internal readonly CbValue Value;

            internal ReturnSignal(CbValue value) {
                Value = value;
            }
        }

        /// <summary>
        /// Value is the loop's working copy of the variable and Maximum the bound
        /// FastUInt64Assignment enforces before each write.
        /// </summary>
        private sealed class FastUInt64Slot {
            internal CbSlot Target;
            internal ulong Value;
            internal ulong Maximum;
        }

        /// <summary>
        /// The ulong twin of FastIntegerExpression: Kind 1 literal, 2 slot read, 3 unary plus, 4
        /// binary. Every result that leaves the ulong range throws OverflowException, which sends
        /// the loop back to the general path.
        /// </summary>
        private sealed class FastUInt64Expression {
            internal byte Kind;
            internal ulong Literal;
            internal FastUInt64Slot Slot;
            internal byte OperationCode;
            internal FastUInt64Expression Left;
            internal FastUInt64Expression Right;

            internal ulong Evaluate() {
                if (Kind == 1) return Literal;
                if (Kind == 2) return Slot.Value;
                if (Kind == 3) return Left.Evaluate();
                ulong left = Left.Evaluate();
                ulong right = Right.Evaluate();
                switch (OperationCode) {
                // checked makes a wrap past 0 or ulong.MaxValue throw OverflowException instead of
                // silently wrapping.
                case 1: return checked(left + right);
                case 2: return checked(left - right);
                case 3: return checked(left * right);
                // Division by zero and shift counts outside 0..63 are left to the general path,
                // which gives the VM's own result or error.
                case 4: if (right == 0) throw new OverflowException(); return left / right;
                case 5: if (right == 0) throw new OverflowException(); return left % right;
                case 6: return left & right;
                case 7: return left | right;
                case 8: return left ^ right;
                case 9:
                    // left >> (64 - right) is done in two steps because C# masks a shift count of
                    // 64 to 0; any bit left over would be lost. For example left = 3, right = 63
                    // leaves 1 and throws, while left = 1, right = 63 leaves 0 and gives 1 << 63.
                    if (right > 63 || (left >> (int)(63 - right) >> 1) != 0) throw new OverflowException();
                    return left << (int)right;
                case 10:
                    // C# masks shift counts to six bits, so a count above 63 would give a wrong
                    // result rather than zero.
                    if (right > 63) throw new OverflowException();
                    return left >> (int)right;
                // An unknown operation code also throws, which hands the loop to the general path.
                default: throw new OverflowException();
                }
            }
        }

        private sealed class FastUInt64Condition {
            internal byte OperationCode;
            internal FastUInt64Expression Left;
            internal FastUInt64Expression Right;

            internal bool Evaluate() {
                ulong left = Left.Evaluate();
                ulong right = Right.Evaluate();
                // Codes 1 to 5 select the comparison; any other code is treated as not-equal.
                return OperationCode == 1 ? left < right
                    : OperationCode == 2 ? left > right
                    : OperationCode == 3 ? left <= right
                    : OperationCode == 4 ? left >= right
                    : OperationCode == 5 ? left == right
                    : left != right;
            }
        }

        private sealed class FastUInt64Assignment {
            internal FastUInt64Slot Target;
            internal FastUInt64Expression Value;

            /// <summary>
            /// The value is fully computed before the slot is touched, so a throw leaves the slot's
            /// previous value intact.
            /// </summary>
            internal void Execute() {
                ulong value = Value.Evaluate();
                // A value above the slot's type maximum is left to the general path, which reports
                // the typed overflow.
                if (value > Target.Maximum) throw new OverflowException();
                Target.Value = value;
            }
        }
    }
}
