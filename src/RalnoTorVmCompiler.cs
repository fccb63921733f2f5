using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

internal static class RalnoTorVmCompiler
{
    /// <summary>
    /// Type keywords that let IsDeclarationStart and ParseFunction treat a 'type name' pair as a
    /// typed declaration. A word from this set followed by another identifier starts a declaration,
    /// so 'u8 count' is typed while 'u8' alone is just a name. Ordinal comparison makes the match
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Types = new HashSet<string>(StringComparer.Ordinal)
    {"var", "bool", "string", "array", "f32", "f64", "f128", "f256", "u8", "u16", "u32", "u64", "u128", "u256", "i8", "i16", "i32", "i64", "i128", "i256"};
    /// <summary>
    /// Leads every serialized executable tree, in both the version 2 and version 4 layouts, so an
    /// executable can be told apart from a CBLB library payload.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CBVM");
    /// <summary>
    /// Leads the library envelope; IsLibraryPayload compares the first four payload bytes against
    /// it.
    /// </summary>
    private static readonly byte[] LibraryMagic = Encoding.ASCII.GetBytes("CBLB");
    /// <summary>
    /// Call names accepted without a matching fn definition. Entries are full dotted names, matched
    /// exactly and case-sensitively. These names can only match because the lexer joins a call such
    /// as CB-Math.abs into a single identifier token.
    /// </summary>
    private static readonly HashSet<string> KnownBuiltins = new HashSet<string>(StringComparer.Ordinal)
    {
        "print", "println", "input", "input.number",
        "console.print", "console.println", "console.readLine", "console.readNumber",
        "to_string", "parse_u256", "parse_i256", "parse_f64", "parse_f128", "parse_f256",
        "parse_u256_or", "parse_i256_or", "parse_f64_or", "parse_f128_or", "parse_f256_or",
        "len", "assert", "array.push", "array.pop", "array.slice", "array.contains", "array.index_of",
        "array.join", "array.reverse",
        "string.upper", "string.lower", "string.contains", "string.starts_with", "string.ends_with",
        "string.substring", "string.trim", "string.replace", "string.split", "string.index_of", "string.repeat",
        "math.abs", "math.min", "math.max", "math.clamp", "math.sqrt", "math.sqrt_or", "math.divide_or",
        "math.floor", "math.ceil", "math.round", "math.pow", "math.sin", "math.cos", "math.tan",
        "math.log", "math.exp", "math.lerp", "math.kernel",
        "random.range", "random.chance", "time.nowMs", "time.nowUs", "time.sleep", "file.exists", "file.readText", "file.writeText", "file.appendText", "ui.html",
        "init_window", "set_background_color", "clear", "handle_events", "draw_rect", "draw_text", "draw_line", "draw_circle",
        "is_mouse_over", "is_mouse_clicked", "is_mouse_down", "mouse_x", "mouse_y", "mouse_dx", "mouse_dy", "lock_cursor",
        "is_key_down", "is_key_pressed", "swap_buffers", "swap_buffers_fast", "present", "should_close", "cleanup",
        "CB-Mouse.lock", "CB-Mouse.hide", "CB-Mouse.capture", "CB-Mouse.ui", "CB-Mouse.x", "CB-Mouse.y", "CB-Mouse.dx", "CB-Mouse.dy", "CB-Mouse.down", "CB-Mouse.clicked", "CB-Mouse.over",
        "CB-Keyboard.down", "CB-Keyboard.pressed",
        "CB-Math.abs", "CB-Math.min", "CB-Math.max", "CB-Math.clamp", "CB-Math.sqrt", "CB-Math.sqrt_or", "CB-Math.divide_or", "CB-Math.floor", "CB-Math.ceil", "CB-Math.round", "CB-Math.pow", "CB-Math.sin", "CB-Math.cos", "CB-Math.tan", "CB-Math.log", "CB-Math.exp", "CB-Math.lerp", "CB-Math.square", "CB-Math.cube", "CB-Math.kernel", "CB-Math.kernel_parallel",
        "CB-Bit.not", "CB-Bit.set", "CB-Bit.clear", "CB-Bit.toggle", "CB-Bit.has", "CB-Bit.mask",
        "CB-Data.pack2", "CB-Data.pack4", "CB-Data.byte4", "CB-Data.kb", "CB-Data.mb", "CB-Data.gb",
        "CB-Render.grid", "CB-Render.tilemap", "CB-Render.panel", "CB-Render.bar", "CB-Render.sprite", "CB-Render.world_rect", "CB-Render.world_circle", "CB-Render.camera_x", "CB-Render.camera_y", "CB-Render.scene_begin", "CB-Render.rect_field", "CB-Render.starfield", "CB-Render.particles", "CB-Render.cube", "CB-Render.cube_field", "CB-Render.model_wire", "CB-Render.backend", "CB-Render.gpu_available", "CB-Render.flush", "CB-Render.queued_commands",
        "CB-Physics.swarm", "CB-Physics.integrate", "CB-Physics.overlap_rect", "CB-Physics.distance", "CB-Physics.rigid_stack", "CB-Physics.rigid_body_stack",
        "CB-AI.tokens", "CB-AI.attention", "CB-AI.kv_cache", "CB-Generation.tokens", "CB-Generation.attention", "CB-Generation.kv_cache", "CB-Generation.mix", "CB-Generation.range", "CB-Generation.pick", "CB-Generation.sequence",
        "CB-Parsing.digit", "CB-Parsing.hexpair", "CB-Parsing.normalize", "CB-Parsing.word_count", "CB-Parsing.line_count", "CB-Parsing.contains",
        "CB-Understanding.contains", "CB-Understanding.score", "CB-Understanding.label",
        "CB-Storage.exists", "CB-Storage.write_text", "CB-Storage.read_text", "CB-Storage.read_text_or",
        "CB-AssetLoader.exists", "CB-AssetLoader.is_supported", "CB-AssetLoader.kind", "CB-AssetLoader.extension", "CB-AssetLoader.mime", "CB-AssetLoader.size_bytes", "CB-AssetLoader.read_text", "CB-AssetLoader.read_text_or", "CB-AssetLoader.read_base64", "CB-AssetLoader.read_bytes", "CB-AssetLoader.copy", "CB-AssetLoader.manifest", "CB-AssetLoader.supported_extensions",
        "CB-GPU.available", "CB-GPU.name", "CB-GPU.backend", "CB-GPU.vram_total_mb", "CB-GPU.budget_mb", "CB-GPU.set_budget_mb", "CB-GPU.score_tags",
        "CB-GenerationOptimized.build_index", "CB-GenerationOptimized.count", "CB-GenerationOptimized.tag_mask", "CB-GenerationOptimized.warm", "CB-GenerationOptimized.clear_cache", "CB-GenerationOptimized.cache_hits", "CB-GenerationOptimized.cache_misses", "CB-GenerationOptimized.records_scanned", "CB-GenerationOptimized.query", "CB-GenerationOptimized.query_batch", "CB-GenerationOptimized.query_gpu", "CB-GenerationOptimized.query_cpu", "CB-GenerationOptimized.pick", "CB-GenerationOptimized.last_backend",
        "CB-Audio.beep", "CB-Audio.play_wav", "CB-Network.http_get", "CB-Network.http_post", "CB-Network.ping", "CB-Networking.HTTP.get", "CB-Networking.HTTP.get_or", "CB-Networking.HTTP.post", "CB-Networking.HTTP.post_or", "CB-Networking.HTTP.bearer", "CB-Networking.HTTP.accept", "CB-Networking.HTTP.endpoint", "CB-Networking.HTTP.request", "CB-Networking.HTTP.cache_key", "CB-Networking.HTTP.is_success",
        "CB-Networking.API.route", "CB-Networking.API.match", "CB-Networking.API.response", "CB-Networking.API.ok", "CB-Networking.API.error", "CB-Networking.API.health", "CB-Networking.API.require_token",
        "CB-Library.runtime_mode", "CB-Library.resource_mode", "CB-Library.execution_path", "CB-Library.active_runtimes", "CB-Library.thread_count", "CB-Library.hardware_threads", "CB-Library.cpu_thread_budget", "CB-Library.affinity_threads", "CB-Library.cpu_budget_percent", "CB-Library.cpu_usage_goal_percent", "CB-Library.ram_budget_mb", "CB-Library.ram_limit_mode", "CB-Library.vram_budget_mb", "CB-Library.loop_limit", "CB-Library.parallel_kernel", "CB-Library.parallel_physics", "CB-Library.parallel_physics_world", "CB-Library.parallel_game_step",
        "CB-Runtime.runtime_mode", "CB-Runtime.resource_mode", "CB-Runtime.execution_path", "CB-Runtime.active_runtimes", "CB-Runtime.thread_count", "CB-Runtime.hardware_threads", "CB-Runtime.cpu_thread_budget", "CB-Runtime.affinity_threads", "CB-Runtime.cpu_budget_percent", "CB-Runtime.cpu_usage_goal_percent", "CB-Runtime.ram_budget_mb", "CB-Runtime.ram_limit_mode", "CB-Runtime.vram_budget_mb", "CB-Runtime.loop_limit", "CB-Runtime.parallel_kernel", "CB-Runtime.parallel_physics", "CB-Runtime.parallel_physics_world", "CB-Runtime.parallel_game_step", "CB-Runtime.raw_kernel", "CB-Runtime.cleanup_memory", "CB-Runtime.working_set_bytes", "CB-Runtime.paged_bytes", "CB-Runtime.private_bytes", "CB-Runtime.page_fault_count",
        "CB-Physics.parallel_integrate", "CB-Physics.parallel_world"
    };
    /// <summary>
    /// Method names accepted after the first dot of a call such as 's.upper'. Only the text after
    /// that first dot is tested, so 'a.b.upper' is checked as 'b.upper' and rejected.
    /// </summary>
    private static readonly HashSet<string> KnownInstanceMethods = new HashSet<string>(StringComparer.Ordinal)
    {"length", "slice", "starts_with", "ends_with", "substring", "contains", "upper", "lower", "trim", "replace", "split", "index_of", "repeat", "join", "reverse", "push", "pop"};

    /// <summary>
    /// Uses the default profile and no source directory. Only libraries in the working-directory,
    /// application or RALNOTOR_LIBRARIES folders can therefore be resolved.
    /// </summary>
    internal static byte[] CompilePackage(string source)
    {
        return CompilePackage(source, CbVmExecutionProfile.Default());
    }

    internal static byte[] CompilePackage(string source, CbVmExecutionProfile profile)
    {
        return CompilePackage(source, profile, null);
    }

    /// <summary>
    /// The order of steps matters. Libraries are merged before ValidateCalls so that calls to
    /// imported functions resolve. They are also merged before ApplyLibraryRuntimeProfile, so
    /// library declarations brought in by those packages set flags too.
    /// ValidateProfileCompatibility runs after both, because merged library flags can create a
    /// conflict that the caller's own profile did not have.
    /// </summary>
    internal static byte[] CompilePackage(string source, CbVmExecutionProfile profile, string sourceDirectory)
    {
        // A null source is treated as empty text, which parses to a Program node with no children.
        var parser = new CbParser(source ?? "");
        CbNode program = parser.ParseProgram();
        // When a profile is passed, this is that same object, so the later steps add flags and
        // thread counts to the caller's instance.
        CbVmExecutionProfile selectedProfile = profile ?? CbVmExecutionProfile.Default();
        // A fresh set for each compile means each .cbl file is read at most once within this
        // build.
        ResolveCompiledLibraries(program, selectedProfile, sourceDirectory, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        ValidateCalls(program);
        ApplyLibraryRuntimeProfile(program, selectedProfile);
        ValidateProfileCompatibility(selectedProfile);
        byte[] serialized = Serialize(program, selectedProfile);
        return PackBlob(serialized);
    }

    /// <summary>
    /// Runs the same pipeline as CompilePackage, then wraps the serialized tree in a 9-byte CBLB
    /// header: four magic bytes, a version byte of 1 and a four-byte length. A 100-byte tree
    /// therefore becomes a 109-byte library payload before PackBlob adds its own prefix.
    /// </summary>
    internal static byte[] CompileLibraryPackage(string source, CbVmExecutionProfile profile, string sourceDirectory)
    {
        var parser = new CbParser(source ?? "");
        CbNode program = parser.ParseProgram();
        // Checked on the parsed source first, so a stray statement or fn main() is reported before
        // any library file is read.
        ValidateLibraryProgram(program);
        CbVmExecutionProfile selectedProfile = profile ?? CbVmExecutionProfile.Default();
        ResolveCompiledLibraries(program, selectedProfile, sourceDirectory, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // Checked again after the imports are appended; imported functions count toward the rule
        // that at least one function must be exported.
        ValidateLibraryProgram(program);
        ValidateCalls(program);
        ApplyLibraryRuntimeProfile(program, selectedProfile);
        ValidateProfileCompatibility(selectedProfile);
        byte[] serialized = Serialize(program, selectedProfile);
        var library = new MemoryStream();
        var libraryWriter = new BinaryWriter(library, Encoding.UTF8);
        libraryWriter.Write(LibraryMagic);
        // UnwrapLibraryPayload accepts only this version value.
        libraryWriter.Write((byte)1);
        libraryWriter.Write(serialized.Length);
        libraryWriter.Write(serialized);
        libraryWriter.Flush();
        return PackBlob(library.ToArray());
    }

    /// <summary>
    /// Accepts a top-level list made only of Library and Function nodes, rejects a function named
    /// main and requires at least one function. Library nodes alone do not satisfy that count. The
    /// final error uses 0 as its line value because no single node is at fault.
    /// </summary>
    private static void ValidateLibraryProgram(CbNode program)
    {
        var functions = 0;
        for (var i = 0; i < program.Children.Count; i++)
        {
            var node = program.Children[i];
            if (node.Kind == CbNodeKind.Library) continue;
            if (node.Kind != CbNodeKind.Function)
                throw new CbVmCompileException(node.Line, "Compiled .cbl libraries may contain library declarations and functions only. Move executable statements into an app fn main().");
            if (string.Equals(node.Text, "main", StringComparison.Ordinal))
                throw new CbVmCompileException(node.Line, "Compiled .cbl libraries cannot define fn main(). Export reusable functions and call them from an app.");
            functions++;
        }
        if (functions == 0) throw new CbVmCompileException(0, "Compiled .cbl libraries must export at least one function.");
    }

    /// <summary>
    /// Walks the program's top-level Library nodes in order and loads each one's .cbl package. It
    /// merges that package's profile and collects its Library nodes plus any functions whose names
    /// are not yet defined. The collected nodes are appended only after the loop finishes. Library
    /// nodes brought in from a package are not looked up themselves in this pass.
    /// </summary>
    private static void ResolveCompiledLibraries(CbNode program, CbVmExecutionProfile profile, string sourceDirectory, HashSet<string> loadedPaths)
    {
        var libraryImports = new List<CbNode>();
        // Snapshot of the top-level nodes; the loop below iterates this copy, which never grows.
        var pending = new List<CbNode>(program.Children);
        // Seeded with the program's own top-level functions, so a local definition takes
        // precedence and a library function with the same name is dropped. Between libraries, the
        // one loaded first keeps the name.
        var definedFunctions = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < program.Children.Count; i++)
        {
            CbNode node = program.Children[i];
            if (node.Kind == CbNodeKind.Function) definedFunctions.Add(node.Text);
        }

        for (var pendingIndex = 0; pendingIndex < pending.Count; pendingIndex++)
        {
            CbNode node = pending[pendingIndex];
            if (node.Kind != CbNodeKind.Library) continue;
            string path = FindCompiledLibrary(node.Text, sourceDirectory);
            // A name with no .cbl file is skipped without error and left for
            // ApplyLibraryRuntimeProfile, which reads names such as CB-Library.AI. A path already
            // in loadedPaths is skipped as well, compared ignoring case, so a shared dependency
            // loads once.
            if (string.IsNullOrEmpty(path) || !loadedPaths.Add(path)) continue;

            CbVmExecutionProfile libraryProfile;
            CbNode libraryProgram;
            // Any read or format failure, including the header checks in UnpackBlob, is rethrown
            // as a compile error tied to the library declaration's line and the file path.
            try
            {
                libraryProgram = ReadLibraryPackage(File.ReadAllBytes(path), out libraryProfile);
            }
            catch (Exception ex)
            {
                throw new CbVmCompileException(node.Line, "Could not load compiled library '" + node.Text + "' from " + path + ": " + ex.Message);
            }

            ValidateLibraryProgram(libraryProgram);
            // Runs before the functions are taken, so the library's flags join the build even when
            // every one of its functions is shadowed.
            MergeLibraryProfile(profile, libraryProfile);
            for (var i = 0; i < libraryProgram.Children.Count; i++)
            {
                CbNode item = libraryProgram.Children[i];
                // Every Library node from the package is kept, including repeats, so their runtime
                // flags still apply later.
                if (item.Kind == CbNodeKind.Library) libraryImports.Add(item);
                else if (item.Kind == CbNodeKind.Function && definedFunctions.Add(item.Text)) libraryImports.Add(item);
            }
        }

        program.Children.AddRange(libraryImports);
    }

    /// <summary>
    /// Copies only the listed flags from the library's profile; any other bits it carries are
    /// ignored. The library's ThreadCount is adopted only when the build has none yet. For example,
    /// target 0 and source 8 gives 8, while a target of 4 stays 4.
    /// </summary>
    private static void MergeLibraryProfile(CbVmExecutionProfile target, CbVmExecutionProfile source)
    {
        target.Flags |= source.Flags & (CbVmProfileFlags.Ai | CbVmProfileFlags.Fps | CbVmProfileFlags.Compute | CbVmProfileFlags.Graphics | CbVmProfileFlags.Threaded | CbVmProfileFlags.LinkedRuntimes | CbVmProfileFlags.UsageHigh | CbVmProfileFlags.GameIntro);
        if (target.ThreadCount == 0 && source.ThreadCount > 0) target.ThreadCount = source.ThreadCount;
    }

    /// <summary>
    /// Search order is the source directory, its libraries folder, the parent's libraries folder,
    /// the working directory's libraries, the application's libraries and the folder above it, and
    /// then each ';'-separated entry of RALNOTOR_LIBRARIES. The first existing file wins, and it
    /// returns null when none is found.
    /// </summary>
    private static string FindCompiledLibrary(string name, string sourceDirectory)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only the exact name plus .cbl is tried, so the declaration 'CB-Math' looks for
        // CB-Math.cbl.
        string fileName = name + ".cbl";
        var directories = new List<string>();
        AddLibraryDirectory(directories, sourceDirectory);
        if (!string.IsNullOrEmpty(sourceDirectory))
        {
            AddLibraryDirectory(directories, Path.Combine(sourceDirectory, "libraries"));
            // GetParent returns null for a root directory, and then no parent libraries folder is
            // added.
            DirectoryInfo parent = Directory.GetParent(sourceDirectory);
            if (parent != null) AddLibraryDirectory(directories, Path.Combine(parent.FullName, "libraries"));
        }
        AddLibraryDirectory(directories, Path.Combine(Environment.CurrentDirectory, "libraries"));
        AddLibraryDirectory(directories, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libraries"));
        AddLibraryDirectory(directories, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "libraries"));
        string extraLibraryPaths = Environment.GetEnvironmentVariable("RALNOTOR_LIBRARIES");
        if (!string.IsNullOrEmpty(extraLibraryPaths))
        {
            // Empty entries from ';;' or a trailing ';' are dropped; each remaining entry is still
            // normalized by AddLibraryDirectory.
            string[] extraPaths = extraLibraryPaths.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < extraPaths.Length; i++) AddLibraryDirectory(directories, extraPaths[i]);
        }
        for (var i = 0; i < directories.Count; i++)
        {
            string candidate = Path.Combine(directories[i], fileName);
            // Returned as a full path so that loadedPaths compares normalized names.
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary>
    /// Adds a directory once, after normalizing it to a full path, and matches duplicates ignoring
    /// case. A blank path, or a malformed one that makes GetFullPath throw, is dropped instead of
    /// failing the compile.
    /// </summary>
    private static void AddLibraryDirectory(List<string> directories, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        string normalized;
        try { normalized = Path.GetFullPath(directory); } catch { return; }
        for (var i = 0; i < directories.Count; i++)
            if (string.Equals(directories[i], normalized, StringComparison.OrdinalIgnoreCase)) return;
        directories.Add(normalized);
    }

    /// <summary>
    /// Maps exact Library names to profile flags. The CB-Library and CB-Runtime spellings behave
    /// the same, and any other name changes nothing here. Library nodes imported earlier were
    /// already appended, so they take part as well.
    /// </summary>
    private static void ApplyLibraryRuntimeProfile(CbNode program, CbVmExecutionProfile profile)
    {
        for (int i = 0; i < program.Children.Count; i++)
        {
            CbNode node = program.Children[i];
            if (node.Kind != CbNodeKind.Library) continue;
            if (node.Text == "CB-Library" || node.Text == "CB-Runtime") profile.Flags |= CbVmProfileFlags.LinkedRuntimes;
            else if (node.Text == "CB-Library.AI" || node.Text == "CB-Runtime.AI") profile.Flags |= CbVmProfileFlags.Ai;
            else if (node.Text == "CB-Library.FPS" || node.Text == "CB-Runtime.FPS") profile.Flags |= CbVmProfileFlags.Fps;
            else if (node.Text == "CB-Library.Compute" || node.Text == "CB-Runtime.Compute") profile.Flags |= CbVmProfileFlags.Compute;
            else if (node.Text == "CB-Library.Graphics" || node.Text == "CB-Runtime.Graphics") profile.Flags |= CbVmProfileFlags.Graphics;
            else if (node.Text == "CB-Library.Threaded" || node.Text == "CB-Runtime.Threaded") profile.Flags |= CbVmProfileFlags.Threaded;
        }
        // A threaded build whose thread count was not set by the caller or by a merged library
        // takes CbRuntimeResourcePolicy.HardwareThreadCount.
        if (profile.Threaded && profile.ThreadCount == 0) profile.ThreadCount = CbRuntimeResourcePolicy.HardwareThreadCount;
    }

    /// <summary>
    /// Rejects flag pairs that cannot be combined; a null profile passes. The errors use line value
    /// 0 because they come from build options or merged libraries, not from one source line.
    /// </summary>
    internal static void ValidateProfileCompatibility(CbVmExecutionProfile profile)
    {
        if (profile != null && profile.Ai && profile.Fps)
        {
            throw new CbVmCompileException(0, "The ai and fps subcommands cannot be stacked. Build an AI package with ai, or a frame-latency package with fps.");
        }
        if (profile != null && profile.Small && profile.Chunky)
        {
            throw new CbVmCompileException(0, "The small and chunky subcommands cannot be stacked. Use small for the smallest file, or chunky for lower memory and fewer page faults.");
        }
    }
    /// <summary>
    /// Runs only lexing, parsing and call validation, then reports the counts. No libraries are
    /// loaded, so a call to a function that lives only in a .cbl package is reported as unknown
    /// here even though CompilePackage would accept it. Only CbVmCompileException becomes a report;
    /// other exceptions propagate.
    /// </summary>
    internal static string Check(string source)
    {
        try
        {
            var parser = new CbParser(source ?? "");
            CbNode program = parser.ParseProgram();
            ValidateCalls(program);
            var functions = 0;
            var statements = 0;
            Count(program, ref functions, ref statements);
            return "Checker passed.\r\n" +
                "CBVM compiler accepts this source.\r\n" +
                "Functions: " + functions.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "Statements: " + statements.ToString(CultureInfo.InvariantCulture) + "\r\n";
        }
        catch (CbVmCompileException error)
        {
            return "Checker found a source issue.\r\n" + error.Message + "\r\n";
        }
    }

    /// <summary>
    /// Two passes: every function name anywhere in the tree is gathered first, so a call may appear
    /// before its definition.
    /// </summary>
    private static void ValidateCalls(CbNode program)
    {
        var functions = new HashSet<string>(StringComparer.Ordinal);
        CollectFunctions(program, functions);
        ValidateCalls(program, functions);
    }

    /// <summary>
    /// Throws on the second definition of a name, whether it is top-level or nested inside a block.
    /// Library functions whose names repeat a top-level definition never get here, because
    /// ResolveCompiledLibraries does not import them.
    /// </summary>
    private static void CollectFunctions(CbNode node, HashSet<string> functions)
    {
        if (node.Kind == CbNodeKind.Function && !functions.Add(node.Text))
        {
            throw new CbVmCompileException(node.Line,
                "Function '" + node.Text + "' is defined more than once. Rename one definition or remove a duplicate imported library.");
        }
        for (var i = 0; i < node.Children.Count; i++) CollectFunctions(node.Children[i], functions);
    }

    private static void ValidateCalls(CbNode node, HashSet<string> functions)
    {
        // A call passes when its full name is a defined function or a listed builtin; otherwise
        // the text after the first dot must be a known instance method. For example, 's.trim' has
        // dotIndex 1 and methodName 'trim', so it passes. 'foo' has no dot, gets an empty
        // methodName and throws.
        if (node.Kind == CbNodeKind.Call && !functions.Contains(node.Text) && !KnownBuiltins.Contains(node.Text))
        {
            int dotIndex = node.Text.IndexOf('.');
            string methodName = dotIndex > 0 ? node.Text.Substring(dotIndex + 1) : "";
            if (!KnownInstanceMethods.Contains(methodName))
            {
                throw new CbVmCompileException(node.Line,
                    "Unknown function '" + node.Text + "'. Check the spelling or add a function definition.");
            }
        }
        for (var i = 0; i < node.Children.Count; i++) ValidateCalls(node.Children[i], functions);
    }

    private static void Count(CbNode node, ref int functions, ref int statements)
    {
        if (node.Kind == CbNodeKind.Function) functions++;
        // Relies on CbNodeKind numbering every statement kind between Library and Save inclusive.
        if (node.Kind >= CbNodeKind.Library && node.Kind <= CbNodeKind.Save) statements++;
        for (var i = 0; i < node.Children.Count; i++)
        {
            Count(node.Children[i], ref functions, ref statements);
        }
    }

    /// <summary>
    /// The default profile produces the version 2 layout, which carries no profile data. Any other
    /// profile produces version 4: magic, version byte 4, flags as a uint, MaxMemoryMb,
    /// ThreadCount, the uncompressed tree length and then the tree bytes. The tree bytes are
    /// deflated when Small is set.
    /// </summary>
    private static byte[] Serialize(CbNode root, CbVmExecutionProfile profile)
    {
        if (profile.IsDefault) return SerializeV2(root);

        byte[] plain = SerializeTree(root);
        byte[] payload = profile.Small ? Compress(plain) : plain;
        var output = new MemoryStream();
        var writer = new BinaryWriter(output, Encoding.UTF8);
        writer.Write(Magic);
        writer.Write((byte)4);
        writer.Write((uint)profile.Flags);
        writer.Write(profile.MaxMemoryMb);
        writer.Write(profile.ThreadCount);
        // The uncompressed length is stored even when the payload is not compressed, so the tree
        // size is known before any inflating.
        writer.Write(plain.Length);
        // Written with no length prefix of its own; the payload runs to the end of the stream.
        writer.Write(payload);
        writer.Flush();
        return output.ToArray();
    }

    private static byte[] SerializeV2(CbNode root)
    {
        var output = new MemoryStream();
        var writer = new BinaryWriter(output, Encoding.UTF8);
        writer.Write(Magic);
        writer.Write((byte)2);
        WriteNode(writer, root);
        writer.Flush();
        return output.ToArray();
    }

    private static byte[] SerializeTree(CbNode root)
    {
        var output = new MemoryStream();
        var writer = new BinaryWriter(output, Encoding.UTF8);
        WriteNode(writer, root);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// The deflate stream is left open over output and disposed before ToArray is called. Disposing
    /// it writes the final compressed block, so reading output any earlier would lose the tail.
    /// </summary>
    private static byte[] Compress(byte[] bytes)
    {
        using (var output = new MemoryStream())
        {
            using (var deflate = new System.IO.Compression.DeflateStream(output, System.IO.Compression.CompressionMode.Compress, true))
            {
                deflate.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Writes the tree depth-first, parent before children: the kind byte, masked Text, masked
    /// Extra, a four-byte child count, then each child the same way. A childless node with empty
    /// strings therefore costs 13 bytes: 1 for the kind and three 4-byte counts.
    /// </summary>
    private static void WriteNode(BinaryWriter writer, CbNode node)
    {
        writer.Write(node.Kind);
        WriteEncodedString(writer, node.Text);
        WriteEncodedString(writer, node.Extra);
        writer.Write(node.Children.Count);
        for (var i = 0; i < node.Children.Count; i++)
        {
            WriteNode(writer, node.Children[i]);
        }
    }

    /// <summary>
    /// Null is stored as an empty string. The byte length is written unmasked, then each UTF-8 byte
    /// is XORed with 0xA7 ^ ((i * 31 + length) &amp; 0xFF). C# gives + higher precedence than
    /// &amp;, so the whole sum is masked. For a 3-byte string, byte 1 uses (31 + 3) &amp; 0xFF =
    /// 34, and 0xA7 ^ 34 = 0x85. XORing again with the same mask restores the byte.
    /// </summary>
    private static void WriteEncodedString(BinaryWriter writer, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        writer.Write(bytes.Length);
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(bytes[i] ^ (0xA7 ^ ((i * 31) + bytes.Length & 0xFF)));
        }
        writer.Write(bytes);
    }

    /// <summary>
    /// Builds the container: a 256-byte header region, an entry region from 256, a one-byte tag at
    /// 384, a 32-byte length at 385 and the payload from 417 to the end. All numbers are
    /// little-endian. Each 32-byte field holds a 64-bit value in its first 8 bytes, and the new
    /// array leaves the rest zero. A 100-byte payload gives a 517-byte package, with 517 stored at
    /// 16 and 133 stored at 304.
    /// </summary>
    internal static byte[] PackBlob(byte[] payload)
    {
        // checked makes a payload within 417 bytes of int.MaxValue throw OverflowException instead
        // of wrapping to a negative size.
        int total = checked(417 + payload.Length);
        byte[] package = new byte[total];
        WriteUInt32(package, 0, 0x54494243u); // CBIT
        WriteUInt16(package, 4, 0);
        WriteUInt16(package, 6, 0);
        WriteUInt32(package, 8, 256);
        WriteU64AsU256(package, 16, (ulong)total);
        WriteU64AsU256(package, 48, 256);
        WriteU64AsU256(package, 80, 128);
        WriteU64AsU256(package, 112, 1);
        WriteU64AsU256(package, 144, 0);
        WriteUInt32(package, 256, 1);
        WriteUInt32(package, 264, uint.MaxValue);
        WriteU64AsU256(package, 272, 384);
        // 33 covers the tag byte plus the 32-byte length field that come right before the payload.
        WriteU64AsU256(package, 304, (ulong)(payload.Length + 33));
        WriteU64AsU256(package, 336, 1);
        package[384] = 0x32;
        WriteU64AsU256(package, 385, (ulong)payload.Length);
        Array.Copy(payload, 0, package, 417, payload.Length);
        return package;
    }

    /// <summary>
    /// Reverses PackBlob, checking each field it writes in order and throwing CbVmRuntimeException
    /// at the first mismatch; header bytes PackBlob leaves unset are not checked. The payload must
    /// end exactly at the end of the package, so any trailing bytes are rejected.
    /// </summary>
    internal static byte[] UnpackBlob(byte[] package)
    {
        if (package == null || package.Length < 417) throw new CbVmRuntimeException("RalnoTor storage file is too short.");
        if (ReadUInt32(package, 0) != 0x54494243u) throw new CbVmRuntimeException("RalnoTor storage file has invalid magic.");
        if (ReadUInt16(package, 4) != 0 || ReadUInt16(package, 6) != 0) throw new CbVmRuntimeException("RalnoTor storage file uses an unsupported version.");
        if (ReadUInt32(package, 8) != 256) throw new CbVmRuntimeException("RalnoTor storage header size is invalid.");
        // ReadUInt64FromU256 itself throws when any of the upper 24 bytes of the field is nonzero.
        if ((long)ReadUInt64FromU256(package, 16) != package.Length) throw new CbVmRuntimeException("RalnoTor storage file size does not match its header.");
        if (ReadUInt64FromU256(package, 48) != 256 || ReadUInt64FromU256(package, 80) != 128)
            throw new CbVmRuntimeException("RalnoTor storage directory is invalid.");
        if (ReadUInt64FromU256(package, 112) != 1 || ReadUInt64FromU256(package, 144) != 0)
            throw new CbVmRuntimeException("RalnoTor storage root entry is invalid.");
        if (ReadUInt32(package, 256) != 1 || ReadUInt64FromU256(package, 272) != 384)
            throw new CbVmRuntimeException("RalnoTor storage payload entry is invalid.");
        ulong recordLength = ReadUInt64FromU256(package, 304);
        ulong payloadLength = ReadUInt64FromU256(package, 385);
        // checked turns a stored length near ulong.MaxValue into an OverflowException instead of a
        // wrapped value that could still compare equal.
        if (package[384] != 0x32 || recordLength != checked(payloadLength + 33))
            throw new CbVmRuntimeException("RalnoTor storage inline payload is invalid.");
        // The int.MaxValue bound ensures the cast below fits into an array length.
        if (payloadLength > int.MaxValue || checked(417UL + payloadLength) != (ulong)package.Length)
            throw new CbVmRuntimeException("RalnoTor storage payload length is invalid.");
        byte[] payload = new byte[(int)payloadLength];
        Array.Copy(package, 417, payload, 0, payload.Length);
        return payload;
    }

    /// <summary>
    /// Unwraps the container, strips a CBLB envelope when one is present, and reads the tree
    /// through RalnoTorVmRuntime.ReadExecutable. It then prints one header line of profile values
    /// and one indented line per node. Boolean values print in lowercase, for example ai=true.
    /// </summary>
    internal static string DecompilePackage(byte[] package)
    {
        byte[] payload = UnpackBlob(package);
        // Library packages are recognized by their CBLB magic and print under their own heading.
        bool library = IsLibraryPayload(payload);
        if (library) payload = UnwrapLibraryPayload(payload);
        CbVmExecutionProfile profile;
        CbNode root = RalnoTorVmRuntime.ReadExecutable(payload, out profile);
        var report = new StringBuilder();
        report.AppendLine(library ? "# RalnoTor CBLB Library Disassembly" : "# RalnoTor CBVM Disassembly");
        report.AppendLine("# This is normalized compiled-tree output, not the original .cbp source.");
        report.AppendLine("# Comments, whitespace, and original formatting are not stored in compiled packages.");
        report.AppendLine("profile small=" + profile.Small.ToString().ToLowerInvariant()
            + " ai=" + profile.Ai.ToString().ToLowerInvariant()
            + " fps=" + profile.Fps.ToString().ToLowerInvariant()
            + " compute=" + profile.Compute.ToString().ToLowerInvariant()
            + " graphics=" + profile.Graphics.ToString().ToLowerInvariant()
            + " threaded=" + profile.Threaded.ToString().ToLowerInvariant()
            + " usage_high=" + profile.UsageHigh.ToString().ToLowerInvariant()
            + " uncapped=" + profile.Uncapped.ToString().ToLowerInvariant()
            + " game_intro=" + profile.GameIntro.ToString().ToLowerInvariant()
            + " chunky=" + profile.Chunky.ToString().ToLowerInvariant()
            + " runtime_mode=" + (profile.LinkedRuntimes ? "linked" : "embedded-generic-plan")
            + " threads=" + profile.EffectiveThreadCount.ToString(CultureInfo.InvariantCulture)
            + " max_memory_mb=" + profile.EffectiveMaxMemoryMb.ToString(CultureInfo.InvariantCulture));
        AppendNode(report, root, 0);
        return report.ToString();
    }

    /// <summary>
    /// Opens the two wrappers in order, container first and then the CBLB envelope, before reading
    /// the tree. A plain app package fails the CBLB magic check here.
    /// </summary>
    private static CbNode ReadLibraryPackage(byte[] package, out CbVmExecutionProfile profile)
    {
        return RalnoTorVmRuntime.ReadExecutable(UnwrapLibraryPayload(UnpackBlob(package)), out profile);
    }

    private static bool IsLibraryPayload(byte[] payload)
    {
        // Nine bytes is the smallest possible CBLB envelope: four magic bytes, one version byte
        // and a four-byte length.
        return payload != null && payload.Length >= 9 && payload[0] == LibraryMagic[0] && payload[1] == LibraryMagic[1] && payload[2] == LibraryMagic[2] && payload[3] == LibraryMagic[3];
    }

    private static byte[] UnwrapLibraryPayload(byte[] payload)
    {
        if (!IsLibraryPayload(payload)) throw new CbVmRuntimeException("RalnoTor library has invalid CBLB magic.");
        if (payload[4] != 1) throw new CbVmRuntimeException("RalnoTor library uses an unsupported CBLB version.");
        // The length is read from offsets 5 to 8. It is accepted only when it exactly covers the
        // bytes after the header, so a 109-byte payload needs a stored length of 100.
        int length = BitConverter.ToInt32(payload, 5);
        if (length < 0 || checked(9 + length) != payload.Length) throw new CbVmRuntimeException("RalnoTor library payload length is invalid.");
        byte[] executable = new byte[length];
        Array.Copy(payload, 9, executable, 0, length);
        return executable;
    }

    private static void AppendNode(StringBuilder report, CbNode node, int depth)
    {
        report.Append(' ', depth * 2);
        report.Append(NodeName(node.Kind));
        if (node.Line > 0)
        {
            report.Append(" line=");
            report.Append(node.Line.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrEmpty(node.Text))
        {
            report.Append(" text=");
            report.Append(Quote(node.Text));
        }
        if (!string.IsNullOrEmpty(node.Extra))
        {
            report.Append(" extra=");
            report.Append(Quote(node.Extra));
        }
        report.AppendLine();
        for (var i = 0; i < node.Children.Count; i++) AppendNode(report, node.Children[i], depth + 1);
    }

    /// <summary>
    /// Backslashes are doubled first so that the backslashes added for quotes and line breaks are
    /// not doubled again. For example, the value a"b is printed as "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n") + "\"";
    }

    /// <summary>
    /// Kinds outside this list print as node_ followed by the number, for example node_99, so the
    /// listing never fails on an unfamiliar kind.
    /// </summary>
    private static string NodeName(byte kind)
    {
        switch (kind)
        {
            case CbNodeKind.Program: return "program";
            case CbNodeKind.Block: return "block";
            case CbNodeKind.Library: return "library";
            case CbNodeKind.Function: return "function";
            case CbNodeKind.Parameter: return "parameter";
            case CbNodeKind.VariableDeclaration: return "variable";
            case CbNodeKind.ExpressionStatement: return "expression";
            case CbNodeKind.If: return "if";
            case CbNodeKind.While: return "while";
            case CbNodeKind.For: return "for";
            case CbNodeKind.Return: return "return";
            case CbNodeKind.Break: return "break";
            case CbNodeKind.Continue: return "continue";
            case CbNodeKind.TryCatch: return "try_catch";
            case CbNodeKind.Save: return "save";
            case CbNodeKind.Literal: return "literal";
            case CbNodeKind.Variable: return "reference";
            case CbNodeKind.Array: return "array";
            case CbNodeKind.Index: return "index";
            case CbNodeKind.Call: return "call";
            case CbNodeKind.Unary: return "unary";
            case CbNodeKind.Binary: return "binary";
            case CbNodeKind.Assign: return "assign";
            case CbNodeKind.Ternary: return "ternary";
            default: return "node_" + kind.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Little-endian: low byte first.
    /// </summary>
    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    /// <summary>
    /// Writes only the low 8 bytes of a 32-byte field. Callers pass freshly allocated, zero-filled
    /// buffers, so the upper 24 bytes stay zero.
    /// </summary>
    private static void WriteU64AsU256(byte[] buffer, int offset, ulong value)
    {
        for (var i = 0; i < 8; i++)
        {
            buffer[offset + i] = unchecked((byte)(value >> (i * 8)));
        }
    }

    private static ushort ReadUInt16(byte[] buffer, int offset)
    {
        // Little-endian: bytes 0x34 then 0x12 read as 0x1234.
        return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
    }

    private static uint ReadUInt32(byte[] buffer, int offset)
    {
        return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
    }

    /// <summary>
    /// Rejects any nonzero upper byte rather than truncating, so values of 2^64 or more throw
    /// instead of being read wrong.
    /// </summary>
    private static ulong ReadUInt64FromU256(byte[] buffer, int offset)
    {
        for (var i = 8; i < 32; i++)
        {
            if (buffer[offset + i] != 0) throw new CbVmRuntimeException("RalnoTor storage size exceeds the supported runtime range.");
        }
        ulong value = 0;
        for (var i = 0; i < 8; i++) value |= (ulong)buffer[offset + i] << (i * 8);
        return value;
    }

    /// <summary>
    /// Kind is one of 'identifier', 'number', 'string', 'symbol' or 'end'. Line is the 1-based line
    /// where the token starts; for a multi-line string that is the line where it opens.
    /// </summary>
    private sealed class CbToken
    {
        internal string Kind;
        internal string Text;
        internal int Line;
    }

    /// <summary>
    /// Single pass over the source with one cursor. tokens and index are never reset, so Scan gives
    /// a complete result only on its first call.
    /// </summary>
    private sealed class CbLexer
    {
        private readonly string source;
        private readonly List<CbToken> tokens = new List<CbToken>();
        /// <summary>
        /// Current read position in source.
        /// </summary>
        private int index;
        /// <summary>
        /// 1-based; advanced only when a '\n' is consumed, including one inside a string.
        /// </summary>
        private int line = 1;

        internal CbLexer(string value)
        {
            source = value ?? "";
        }

        internal List<CbToken> Scan()
        {
            while (index < source.Length)
            {
                char c = source[index];
                // '\r' is skipped without counting, so both \r\n and \n line endings count as one
                // line each.
                if (c == '\r') { index++; continue; }
                if (c == '\n') { line++; index++; continue; }
                if (char.IsWhiteSpace(c)) { index++; continue; }
                // '#' and '//' comments run up to the newline, which is left for the next loop
                // pass to count.
                if (c == '#') { SkipLine(); continue; }
                if (c == '/' && Peek(1) == '/') { index += 2; SkipLine(); continue; }
                // Identifiers start with a letter or underscore, and numbers start with a digit. A
                // leading dot as in .5 is therefore not a number; it fails below as an unsupported
                // character.
                if (char.IsLetter(c) || c == '_') { ReadIdentifier(); continue; }
                if (char.IsDigit(c)) { ReadNumber(); continue; }
                if (c == '"' || c == '\'') { ReadString(c); continue; }
                // Two-character operators are tried before single characters, so '<=' becomes one
                // token rather than '<' followed by '='.
                string two = index + 1 < source.Length ? source.Substring(index, 2) : "";
                if (two == "==" || two == "!=" || two == "<=" || two == ">=" || two == "&&" || two == "||"
                    || two == "+=" || two == "-=" || two == "*=" || two == "/=" || two == "%=" || two == "++" || two == "--" || two == "<<" || two == ">>" || two == "->") { Add("symbol", two); index += 2; continue; }
                // '.' is not in this set, so a dot is only valid inside identifiers and numbers.
                if ("{}()[];,:?+-*/%&|^~!<>=".IndexOf(c) >= 0) { Add("symbol", c.ToString()); index++; continue; }
                // Any other character, such as '@' or '$', stops the scan and reports the current
                // line.
                throw new CbVmCompileException(line, "Unsupported character '" + c + "'.");
            }
            // The end token lets the parser peek past the last real token without going out of
            // range.
            tokens.Add(new CbToken { Kind = "end", Text = "", Line = line });
            return tokens;
        }

        /// <summary>
        /// Reads a name, then an optional CB- extension, then any number of '.part' segments. The
        /// result is one token such as 'CB-Networking.HTTP.get' or 's.upper'. The hyphen is joined
        /// only when the text so far is exactly 'CB', so 'x-y' still lexes as x, '-', y.
        /// </summary>
        private void ReadIdentifier()
        {
            int start = index;
            index++;
            while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] == '_')) index++;
            if (index < source.Length && source[index] == '-' && index - start == 2 && source[start] == 'C' && source[start + 1] == 'B')
            {
                index++;
                while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] == '_')) index++;
            }
            while (index < source.Length && source[index] == '.')
            {
                int dot = index++;
                // A dot not followed by a name character is left unread, and the name ends before
                // it.
                if (index >= source.Length || (!char.IsLetterOrDigit(source[index]) && source[index] != '_'))
                {
                    index = dot;
                    break;
                }
                index++;
                while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] == '_')) index++;
            }
            Add("identifier", source.Substring(start, index - start));
        }

        /// <summary>
        /// Accepts 0x/0X and 0b/0B prefixes, underscores among the digits, one decimal point and
        /// one exponent with an optional sign. The raw text is kept for later stages. In hex mode
        /// a-f count as digits, so 0x1E keeps its E. For example, 1_000.5e-3 is a single token.
        /// </summary>
        private void ReadNumber()
        {
            int start = index;
            bool hex = false;
            bool binary = false;
            if (index + 1 < source.Length && source[index] == '0' && (source[index + 1] == 'x' || source[index + 1] == 'X'))
            {
                hex = true;
                index += 2;
            }
            else if (index + 1 < source.Length && source[index] == '0' && (source[index + 1] == 'b' || source[index + 1] == 'B'))
            {
                binary = true;
                index += 2;
            }
            bool dot = false;
            bool exponent = false;
            while (index < source.Length)
            {
                char c = source[index];
                if (char.IsDigit(c) || c == '_' || (hex && ((c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))) { index++; continue; }
                // A second dot ends the number, so 1.2.3 yields '1.2' followed by a '.' that fails
                // as unsupported.
                if (!hex && !binary && !dot && c == '.')
                {
                    dot = true;
                    index++;
                    continue;
                }
                if (!hex && !binary && !exponent && (c == 'e' || c == 'E'))
                {
                    exponent = true;
                    index++;
                    // A sign is accepted only right after e or E, so 2e+8 is one token while 2+8
                    // is three.
                    if (index < source.Length && (source[index] == '+' || source[index] == '-')) index++;
                    continue;
                }
                break;
            }
            Add("number", source.Substring(start, index - start));
        }

        /// <summary>
        /// Reads up to the matching quote character, so text in one kind of quotes can hold the
        /// other kind unescaped. \n, \r and \t become control characters, and any other escaped
        /// character is kept as itself: \\ gives \ and \" gives ". Raw newlines are kept in the
        /// value and counted.
        /// </summary>
        private void ReadString(char quote)
        {
            int startLine = line;
            index++;
            var builder = new StringBuilder();
            while (index < source.Length)
            {
                char c = source[index++];
                if (c == quote) { tokens.Add(new CbToken { Kind = "string", Text = builder.ToString(), Line = startLine }); return; }
                if (c == '\\')
                {
                    // A backslash at the very end of the source leaves the loop and reaches the
                    // unterminated-literal error.
                    if (index >= source.Length) break;
                    char next = source[index++];
                    if (next == 'n') builder.Append('\n');
                    else if (next == 'r') builder.Append('\r');
                    else if (next == 't') builder.Append('\t');
                    else builder.Append(next);
                    // An escaped raw newline is kept in the value and still advances the line
                    // count.
                    if (next == '\n') line++;
                    continue;
                }
                if (c == '\n') line++;
                builder.Append(c);
            }
            // Reported at the line where the string opened, not where the source ended.
            throw new CbVmCompileException(startLine, "Unterminated string literal.");
        }

        private void SkipLine()
        {
            while (index < source.Length && source[index] != '\n') index++;
        }

        private char Peek(int offset)
        {
            int target = index + offset;
            return target < source.Length ? source[target] : '\0';
        }

        private void Add(string kind, string text)
        {
            tokens.Add(new CbToken { Kind = kind, Text = text, Line = line });
        }
    }

    /// <summary>
    /// Recursive-descent parser over the full token list, with index as its only state; Match,
    /// Advance and ExpectKind are the only ways it moves. Peek clamps to the final end token, and
    /// Advance never moves past it, so reading beyond the input keeps returning 'end'.
    /// </summary>
    private sealed class CbParser
    {
        private delegate CbNode ParseDelegate();
        private readonly List<CbToken> tokens;
        private int index;

        internal CbParser(string source)
        {
            tokens = new CbLexer(source).Scan();
        }

        /// <summary>
        /// Any statement kind is allowed at top level here; the library-only rules are applied
        /// later by the compiler.
        /// </summary>
        internal CbNode ParseProgram()
        {
            CbNode program = Node(CbNodeKind.Program);
            while (!IsEnd())
            {
                program.Children.Add(ParseStatement());
            }
            return program;
        }

        private CbNode ParseStatement()
        {
            // A lone ';' becomes an ExpressionStatement with no children.
            if (Match(";")) return Node(CbNodeKind.ExpressionStatement);
            if (Match("{")) return ParseBlockAfterOpen();
            if (MatchIdentifier("library")) return ParseLibrary();
            if (MatchIdentifier("fn")) return ParseFunction();
            if (MatchIdentifier("if")) return ParseIf();
            if (MatchIdentifier("while")) return ParseWhile();
            if (MatchIdentifier("for")) return ParseFor();
            if (MatchIdentifier("return")) return ParseReturn();
            if (MatchIdentifier("break")) { ExpectStatementTerminator(); return Node(CbNodeKind.Break); }
            if (MatchIdentifier("continue")) { ExpectStatementTerminator(); return Node(CbNodeKind.Continue); }
            if (MatchIdentifier("try")) return ParseTryCatch();
            if (MatchIdentifier("save")) return ParseSave();
            // Checked after the keywords, so 'fn' or 'if' never reach it. Only a type word
            // directly followed by an identifier counts, as in 'i32 n = 1'. 'string.upper(s)'
            // lexes as one identifier and so is not a declaration.
            if (IsDeclarationStart()) return ParseVariableDeclarationStatement();
            // Node takes the line of the next token before the expression is read, so the
            // statement's line is where its expression starts.
            CbNode statement = Node(CbNodeKind.ExpressionStatement);
            CbNode expression = ParseExpression();
            ExpectStatementTerminator();
            statement.Children.Add(expression);
            return statement;
        }

        /// <summary>
        /// Called after '{' has been consumed. At the end of input the loop stops, and Expect then
        /// reports the missing '}'.
        /// </summary>
        private CbNode ParseBlockAfterOpen()
        {
            CbNode block = Node(CbNodeKind.Block);
            while (!Check("}") && !IsEnd())
            {
                block.Children.Add(ParseStatement());
            }
            Expect("}");
            return block;
        }

        /// <summary>
        /// Takes one identifier token, so a dotted name such as CB-Library.AI arrives whole in
        /// Text.
        /// </summary>
        private CbNode ParseLibrary()
        {
            CbToken name = ExpectKind("identifier", "Expected library name.");
            ExpectStatementTerminator();
            CbNode node = Node(CbNodeKind.Library);
            node.Text = name.Text;
            return node;
        }

        /// <summary>
        /// Builds a Function node: Text holds the name and Extra the return type, which is 'var'
        /// when no '-&gt;' is given. Its children are the Parameter nodes in order, followed by the
        /// body Block as the last child. The return type may be any identifier, not only an entry
        /// of Types.
        /// </summary>
        private CbNode ParseFunction()
        {
            CbToken name = ExpectKind("identifier", "Expected function name.");
            CbNode function = Node(CbNodeKind.Function);
            function.Text = name.Text;
            Expect("(");
            if (!Check(")"))
            {
                do
                {
                    CbToken value = ExpectKind("identifier", "Expected parameter name or type.");
                    CbNode parameter = Node(CbNodeKind.Parameter);
                    // A type word followed by a name gives a typed parameter: 'f64 x' gets Extra
                    // f64 and Text x. A lone 'f64' followed by ',' or ')' becomes a parameter
                    // named f64 with type var.
                    if (Types.Contains(value.Text) && Peek().Kind == "identifier")
                    {
                        parameter.Extra = value.Text;
                        parameter.Text = Advance().Text;
                    }
                    else
                    {
                        parameter.Extra = "var";
                        parameter.Text = value.Text;
                    }
                    function.Children.Add(parameter);
                } while (Match(","));
            }
            Expect(")");
            if (Match("->"))
            {
                function.Extra = ExpectKind("identifier", "Expected return type.").Text;
            }
            else
            {
                function.Extra = "var";
            }
            Expect("{");
            function.Children.Add(ParseBlockAfterOpen());
            return function;
        }

        /// <summary>
        /// Children are the condition, the then-block and an optional third child. 'else if' places
        /// another If node in that third slot, so a chain becomes right-nested If nodes.
        /// </summary>
        private CbNode ParseIf()
        {
            CbNode node = Node(CbNodeKind.If);
            node.Children.Add(ParseCondition());
            node.Children.Add(ParseRequiredBlock());
            if (MatchIdentifier("else"))
            {
                if (MatchIdentifier("if")) node.Children.Add(ParseIf());
                else node.Children.Add(ParseRequiredBlock());
            }
            return node;
        }

        private CbNode ParseWhile()
        {
            CbNode node = Node(CbNodeKind.While);
            node.Children.Add(ParseCondition());
            node.Children.Add(ParseRequiredBlock());
            return node;
        }

        /// <summary>
        /// Always produces four children in fixed order: initializer, condition, step, body. An
        /// empty initializer is a childless ExpressionStatement, an empty condition becomes literal
        /// true, and an empty step becomes a null literal. As a result, 'for (;;)' loops until
        /// something breaks out.
        /// </summary>
        private CbNode ParseFor()
        {
            CbNode node = Node(CbNodeKind.For);
            Expect("(");
            if (Check(";"))
            {
                node.Children.Add(Node(CbNodeKind.ExpressionStatement));
                Advance();
            }
            else if (IsDeclarationStart())
            {
                // Passes true so the declaration consumes its own ';'.
                node.Children.Add(ParseVariableDeclaration(true));
            }
            else
            {
                CbNode init = Node(CbNodeKind.ExpressionStatement);
                init.Children.Add(ParseExpression());
                node.Children.Add(init);
                Expect(";");
            }
            if (Check(";")) node.Children.Add(Literal("bool", "true"));
            else node.Children.Add(ParseExpression());
            Expect(";");
            if (Check(")")) node.Children.Add(Literal("null", ""));
            else node.Children.Add(ParseExpression());
            Expect(")");
            node.Children.Add(ParseRequiredBlock());
            return node;
        }

        /// <summary>
        /// The value is optional. A bare 'return' followed by ';', '}', the end of input or a new
        /// line gets no child.
        /// </summary>
        private CbNode ParseReturn()
        {
            CbNode node = Node(CbNodeKind.Return);
            if (!IsStatementTerminator())
                node.Children.Add(ParseExpression());
            ExpectStatementTerminator();
            return node;
        }

        /// <summary>
        /// Children are the try block and then the catch block; the catch variable name goes in
        /// Text.
        /// </summary>
        private CbNode ParseTryCatch()
        {
            CbNode node = Node(CbNodeKind.TryCatch);
            node.Children.Add(ParseRequiredBlock());
            if (!MatchIdentifier("catch")) throw Error(Peek(), "Expected catch after try block.");
            Expect("(");
            node.Text = ExpectKind("identifier", "Expected catch variable name.").Text;
            Expect(")");
            node.Children.Add(ParseRequiredBlock());
            return node;
        }

        private CbNode ParseSave()
        {
            CbNode node = Node(CbNodeKind.Save);
            node.Children.Add(ParseExpression());
            ExpectStatementTerminator();
            return node;
        }

        private CbNode ParseVariableDeclarationStatement()
        {
            CbNode node = ParseVariableDeclaration(false);
            ExpectStatementTerminator();
            return node;
        }

        /// <summary>
        /// Extra is the type word taken by Advance, which IsDeclarationStart has already confirmed.
        /// Without '=' a null literal is added, so a declaration always has exactly one child.
        /// </summary>
        private CbNode ParseVariableDeclaration(bool semicolon)
        {
            CbNode node = Node(CbNodeKind.VariableDeclaration);
            node.Extra = Advance().Text;
            node.Text = ExpectKind("identifier", "Expected variable name.").Text;
            if (Match("=")) node.Children.Add(ParseExpression());
            else node.Children.Add(Literal("null", ""));
            if (semicolon) Expect(";");
            return node;
        }

        private CbNode ParseCondition()
        {
            Expect("(");
            CbNode expression = ParseExpression();
            Expect(")");
            return expression;
        }

        private CbNode ParseRequiredBlock()
        {
            Expect("{");
            return ParseBlockAfterOpen();
        }

        private CbNode ParseExpression()
        {
            return ParseAssignment();
        }

        /// <summary>
        /// Recurses on the right-hand side, so assignment groups right to left: a = b = 1 parses as
        /// a = (b = 1). The left side is any ternary-level expression; whether it can be assigned
        /// to is not checked here.
        /// </summary>
        private CbNode ParseAssignment()
        {
            CbNode target = ParseTernary();
            if (Check("=") || Check("+=") || Check("-=") || Check("*=") || Check("/=") || Check("%="))
            {
                string op = Advance().Text;
                CbNode node = Node(CbNodeKind.Assign);
                node.Text = op;
                node.Children.Add(target);
                node.Children.Add(ParseAssignment());
                return node;
            }
            return target;
        }

        /// <summary>
        /// Each branch uses ParseExpression, so it may contain an assignment or another ternary. A
        /// ternary in the condition position needs parentheses, because the condition is parsed at
        /// the || level.
        /// </summary>
        private CbNode ParseTernary()
        {
            CbNode condition = ParseLogicalOr();
            if (!Match("?")) return condition;
            CbNode node = Node(CbNodeKind.Ternary);
            node.Children.Add(condition);
            node.Children.Add(ParseExpression());
            Expect(":");
            node.Children.Add(ParseExpression());
            return node;
        }

        /// <summary>
        /// Precedence runs from loosest to tightest down this list, each level calling the next:
        /// ||, &amp;&amp;, |, ^, &amp;, equality, comparison, shift, additive, multiplicative. So a
        /// &amp; b == c parses as a &amp; (b == c), and 1 + 2 * 3 parses as 1 + (2 * 3).
        /// </summary>
        private CbNode ParseLogicalOr() { return ParseBinary(ParseLogicalAnd, "||"); }
        private CbNode ParseLogicalAnd() { return ParseBinary(ParseBitOr, "&&"); }
        private CbNode ParseBitOr() { return ParseBinary(ParseBitXor, "|"); }
        private CbNode ParseBitXor() { return ParseBinary(ParseBitAnd, "^"); }
        private CbNode ParseBitAnd() { return ParseBinary(ParseEquality, "&"); }
        private CbNode ParseEquality() { return ParseBinary(ParseCompare, "==", "!="); }
        private CbNode ParseCompare() { return ParseBinary(ParseShift, "<", ">", "<=", ">="); }
        private CbNode ParseShift() { return ParseBinary(ParseAdd, "<<", ">>"); }
        private CbNode ParseAdd() { return ParseBinary(ParseMultiply, "+", "-"); }
        private CbNode ParseMultiply() { return ParseBinary(ParseUnary, "*", "/", "%"); }

        /// <summary>
        /// Loops instead of recursing on the right, which makes every binary level
        /// left-associative: 8 - 3 - 2 becomes (8 - 3) - 2 = 3.
        /// </summary>
        private CbNode ParseBinary(ParseDelegate next, params string[] operators)
        {
            CbNode left = next();
            while (Contains(operators, Peek().Text))
            {
                CbNode node = Node(CbNodeKind.Binary);
                node.Text = Advance().Text;
                node.Children.Add(left);
                node.Children.Add(next());
                left = node;
            }
            return left;
        }

        /// <summary>
        /// Prefix operators nest through recursion, so '- - x' gives two Unary nodes. Prefix ++ and
        /// -- stay Unary nodes with text '++' or '--', unlike the postfix forms below.
        /// </summary>
        private CbNode ParseUnary()
        {
            if (Check("!") || Check("~") || Check("+") || Check("-") || Check("++") || Check("--"))
            {
                CbNode node = Node(CbNodeKind.Unary);
                node.Text = Advance().Text;
                node.Children.Add(ParseUnary());
                return node;
            }
            return ParsePostfix();
        }

        /// <summary>
        /// Applies calls, indexing and postfix ++/-- repeatedly, so f(x)[0] and a[i][j] chain from
        /// left to right.
        /// </summary>
        private CbNode ParsePostfix()
        {
            CbNode expression = ParsePrimary();
            while (true)
            {
                if (Match("("))
                {
                    // Only a bare name can be called. Because dotted names are single identifiers,
                    // s.upper(x) becomes a call named 's.upper' whose only argument is x.
                    if (expression.Kind != CbNodeKind.Variable) throw Error(Peek(), "Only named functions can be called.");
                    CbNode call = Node(CbNodeKind.Call);
                    // Uses the line of the name rather than the line of the token after '('.
                    call.Line = expression.Line;
                    call.Text = expression.Text;
                    if (!Check(")"))
                    {
                        do
                        {
                            call.Children.Add(ParseExpression());
                        } while (Match(","));
                    }
                    Expect(")");
                    expression = call;
                    continue;
                }
                if (Match("["))
                {
                    CbNode index = Node(CbNodeKind.Index);
                    index.Children.Add(expression);
                    index.Children.Add(ParseExpression());
                    Expect("]");
                    expression = index;
                    continue;
                }
                if (Check("++") || Check("--"))
                {
                    // x++ is rewritten as x += 1 with an 'integer' literal, so the postfix form
                    // yields an Assign node rather than a Unary one.
                    CbNode assign = Node(CbNodeKind.Assign);
                    assign.Text = Advance().Text == "++" ? "+=" : "-=";
                    assign.Children.Add(expression);
                    assign.Children.Add(Literal("integer", "1"));
                    expression = assign;
                    continue;
                }
                break;
            }
            return expression;
        }

        /// <summary>
        /// Parentheses return the inner node directly, so grouping leaves no node of its own in the
        /// tree. Number literals carry Extra 'number' and the raw token text.
        /// </summary>
        private CbNode ParsePrimary()
        {
            CbToken token = Advance();
            if (token.Kind == "number") return Literal("number", token.Text);
            if (token.Kind == "string") return Literal("string", token.Text);
            if (token.Kind == "identifier")
            {
                // true, false and null arrive as plain identifier tokens and are turned into
                // literals only here.
                if (token.Text == "true" || token.Text == "false") return Literal("bool", token.Text);
                if (token.Text == "null") return Literal("null", "");
                CbNode reference = Node(CbNodeKind.Variable);
                reference.Line = token.Line;
                reference.Text = token.Text;
                return reference;
            }
            if (token.Text == "(")
            {
                CbNode expression = ParseExpression();
                Expect(")");
                return expression;
            }
            if (token.Text == "[")
            {
                CbNode literal = Node(CbNodeKind.Array);
                if (!Check("]"))
                {
                    do
                    {
                        literal.Children.Add(ParseExpression());
                    } while (Match(","));
                }
                Expect("]");
                return literal;
            }
            // The token has already been consumed, so the error reports that token's line.
            throw Error(token, "Expected expression.");
        }

        /// <summary>
        /// Looks two tokens ahead without consuming either.
        /// </summary>
        private bool IsDeclarationStart()
        {
            return Peek().Kind == "identifier" && Types.Contains(Peek().Text) && Peek(1).Kind == "identifier";
        }

        /// <summary>
        /// Stamps the line of the next unread token. Builders that need the line of a token already
        /// consumed, such as variables and calls, set Line themselves.
        /// </summary>
        private CbNode Node(byte kind)
        {
            return new CbNode(kind) { Line = Peek().Line };
        }

        private CbNode Literal(string type, string value)
        {
            CbNode literal = Node(CbNodeKind.Literal);
            literal.Extra = type;
            literal.Text = value;
            return literal;
        }

        private void Expect(string text)
        {
            if (!Match(text)) throw Error(Peek(), "Expected '" + text + "'.");
        }

        /// <summary>
        /// A statement ends at ';', before '}', at the end of input, or when the next token sits on
        /// a later line than the last consumed one. So 'x = 1' followed by a newline needs no
        /// semicolon, while 'x = 1 y = 2' on one line fails.
        /// </summary>
        private void ExpectStatementTerminator()
        {
            if (Match(";")) return;
            if (Check("}") || IsEnd()) return;
            if (index > 0 && Peek().Line > Previous().Line) return;
            throw Error(Peek(), "Expected end of statement. Add a newline or ';'.");
        }

        /// <summary>
        /// Same test as ExpectStatementTerminator, but consumes nothing; ParseReturn uses it to
        /// decide whether a value follows.
        /// </summary>
        private bool IsStatementTerminator()
        {
            if (Check(";") || Check("}") || IsEnd()) return true;
            return index > 0 && Peek().Line > Previous().Line;
        }

        private CbToken ExpectKind(string kind, string message)
        {
            CbToken token = Advance();
            if (token.Kind != kind) throw Error(token, message);
            return token;
        }

        private bool MatchIdentifier(string text)
        {
            if (Peek().Kind == "identifier" && Peek().Text == text)
            {
                index++;
                return true;
            }
            return false;
        }

        private bool Match(string text)
        {
            if (Check(text))
            {
                index++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only symbol tokens match, so a string literal whose text is '(' is never mistaken for
        /// punctuation.
        /// </summary>
        private bool Check(string text)
        {
            return Peek().Kind == "symbol" && Peek().Text == text;
        }

        private CbToken Advance()
        {
            CbToken token = Peek();
            // Never moves past the end token, so repeated calls at the end keep returning it.
            if (!IsEnd()) index++;
            return token;
        }

        private CbToken Peek()
        {
            return Peek(0);
        }

        /// <summary>
        /// Offsets beyond the list return the final end token instead of throwing.
        /// </summary>
        private CbToken Peek(int offset)
        {
            int target = index + offset;
            return target < tokens.Count ? tokens[target] : tokens[tokens.Count - 1];
        }

        private CbToken Previous()
        {
            return index > 0 ? tokens[index - 1] : tokens[0];
        }

        private bool IsEnd()
        {
            return Peek().Kind == "end";
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write 'throw Error(...)' and
        /// the compiler sees that branch end.
        /// </summary>
        private CbVmCompileException Error(CbToken token, string message)
        {
            return new CbVmCompileException(token.Line, message);
        }

        private static bool Contains(string[] values, string text)
        {
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] == text) return true;
            }
            return false;
        }
    }
}
