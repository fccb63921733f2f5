/*
 * Packs a game project's files into binary containers under an output folder: one combined
 * resource pack, plus two single-asset files for each 3D model. CompileProject drives the flow. It
 * gathers files recursively, skipping the output tree, some folder names and binary extensions. It
 * then writes the pack into "assets" and the per-model files into "models". Every writer goes
 * through PrepareWrite to remove an earlier read-only copy, and marks its result read-only
 * afterwards. ClearBuildProtection and ProtectBuildOutputs toggle that read-only flag across a
 * whole output tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

[System.Runtime.InteropServices.ComVisible(true)]
internal static class RalnoTorGameResourcePack
{
    /// <summary>
    /// Recursively clears the read-only flag on every file; a file whose attributes cannot be
    /// changed is skipped silently, and a blank or missing directory makes this a no-op.
    /// </summary>
    internal static void ClearBuildProtection(string outputDir)
    {
        if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir)) return;
        string[] files = Directory.GetFiles(outputDir, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            try { File.SetAttributes(files[i], File.GetAttributes(files[i]) & ~FileAttributes.ReadOnly); }
            catch { }
        }
    }

    internal static void ProtectBuildOutputs(string outputDir)
    {
        if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir)) return;
        string[] files = Directory.GetFiles(outputDir, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            string ext = Path.GetExtension(files[i]);
            // Only these build-output extensions are locked; every other file keeps its
            // attributes.
            if (string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".cba", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".cbl", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".cb", StringComparison.OrdinalIgnoreCase))
            {
                try { File.SetAttributes(files[i], File.GetAttributes(files[i]) | FileAttributes.ReadOnly); }
                catch { }
            }
        }
    }

    internal static void CompileProject(string sourceDir, string outputDir, string stem)
    {
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir)) return;
        Directory.CreateDirectory(outputDir);
        // A blank stem falls back to "game", and other names are sanitised, e.g. "My Game!"
        // becomes "My_Game_".
        string baseName = SafeSegment(string.IsNullOrWhiteSpace(stem) ? "game" : stem);
        List<string> files = new List<string>();
        // sourceDir is passed both as the root for relative names and as the starting directory of
        // the walk.
        CollectProjectFiles(sourceDir, outputDir, sourceDir, files);
        // With nothing collected no pack is written, though outputDir has already been created.
        if (files.Count == 0) return;

        string assetsDir = Path.Combine(outputDir, "assets");
        string modelsDir = Path.Combine(outputDir, "models");
        Directory.CreateDirectory(assetsDir);
        Directory.CreateDirectory(modelsDir);

        WritePackage(Path.Combine(assetsDir, baseName + ".resources.cb"), sourceDir, files);

        foreach (string file in files)
        {
            // Model files are also inside the pack; each gets a CBMO ".cb" and a CBMD ".dll" copy.
            // Two models with the same file name in different folders map to one name, and the
            // later one replaces the earlier.
            if (!ModelExtensions.Contains(Path.GetExtension(file))) continue;
            string safe = SafeSegment(Path.GetFileNameWithoutExtension(file));
            WriteSingleAsset(Path.Combine(modelsDir, safe + ".cb"), "CBMO", sourceDir, file);
            WriteSingleAsset(Path.Combine(modelsDir, safe + ".dll"), "CBMD", sourceDir, file);
        }
    }

    private static void CollectProjectFiles(string root, string outputDir, string directory, List<string> files)
    {
        // The trailing separator keeps the prefix test exact: output "C:\p\out\" does not match a
        // sibling "C:\p\out2\".
        string fullOut = Path.GetFullPath(outputDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string dir in Directory.GetDirectories(directory))
        {
            string fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string name = Path.GetFileName(dir);
            // Folders named bin, output or .git are skipped at any depth, as is anything inside
            // the output tree.
            if (fullDir.StartsWith(fullOut, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "bin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "output", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            CollectProjectFiles(root, outputDir, dir, files);
        }

        // Subdirectories are walked first, so nested files come before a directory's own files in
        // the list.
        foreach (string file in Directory.GetFiles(directory))
        {
            string ext = Path.GetExtension(file);
            if (string.Equals(ext, ".cbp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".cba", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".cbl", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".msi", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            files.Add(file);
        }
    }

    private static void WritePackage(string outputPath, string root, List<string> files)
    {
        PrepareWrite(outputPath);
        using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
        {
            // Layout, little-endian via BinaryWriter: 4-byte magic, int32 version 1, int32 entry
            // count, then for each entry an int32 name byte length, UTF-8 name with forward
            // slashes, int64 data length and the raw bytes.
            writer.Write(Encoding.ASCII.GetBytes("CBRP"));
            writer.Write(1);
            writer.Write(files.Count);
            for (int i = 0; i < files.Count; i++)
            {
                string rel = RelativePath(root, files[i]).Replace('\\', '/');
                byte[] nameBytes = Encoding.UTF8.GetBytes(rel);
                // Each file is read whole into memory before being written.
                byte[] data = File.ReadAllBytes(files[i]);
                writer.Write(nameBytes.Length);
                writer.Write(nameBytes);
                writer.Write(data.LongLength);
                writer.Write(data);
            }
        }
        // The flag is set only after the using blocks have closed the stream.
        File.SetAttributes(outputPath, File.GetAttributes(outputPath) | FileAttributes.ReadOnly);
    }

    private static void WriteSingleAsset(string outputPath, string magic, string root, string file)
    {
        PrepareWrite(outputPath);
        // Same entry layout as the pack, without an entry count, under the caller's magic.
        byte[] nameBytes = Encoding.UTF8.GetBytes(RelativePath(root, file).Replace('\\', '/'));
        byte[] data = File.ReadAllBytes(file);
        using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
        {
            writer.Write(Encoding.ASCII.GetBytes(magic));
            writer.Write(1);
            writer.Write(nameBytes.Length);
            writer.Write(nameBytes);
            writer.Write(data.LongLength);
            writer.Write(data);
        }
        File.SetAttributes(outputPath, File.GetAttributes(outputPath) | FileAttributes.ReadOnly);
    }

    private static void PrepareWrite(string outputPath)
    {
        // File.Delete fails on a read-only file, so the flag set by an earlier build must be
        // cleared first.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
        if (!File.Exists(outputPath)) return;
        File.SetAttributes(outputPath, File.GetAttributes(outputPath) & ~FileAttributes.ReadOnly);
        File.Delete(outputPath);
    }

    private static string RelativePath(string root, string path)
    {
        // The trailing separator makes Uri treat the root as a directory. For root "C:\proj" and
        // file "C:\proj\art\a b.png" this gives "art/a%20b.png", which is unescaped to "art\a
        // b.png".
        Uri baseUri = new Uri(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
        Uri fileUri = new Uri(Path.GetFullPath(path));
        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    internal static string SafeSegment(string text)
    {
        if (string.IsNullOrEmpty(text)) return "game";
        StringBuilder sb = new StringBuilder();
        foreach (char ch in text)
        {
            // Anything but letters, digits, '-' and '_' becomes '_', so "rock.v2" gives "rock_v2".
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        }
        return sb.Length > 0 ? sb.ToString() : "game";
    }
    /// <summary>
    /// Extension matching ignores case, so ".FBX" counts as a model.
    /// </summary>
    private static readonly HashSet<string> ModelExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".obj", ".fbx", ".glb", ".gltf", ".dae", ".3ds", ".blend" };
}
