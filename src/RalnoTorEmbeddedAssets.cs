/*
 * Decodes base64 text and images held in the class into a per-product folder under the system temp
 * directory, returning file paths or decoded contents. The UI writers and FindEmbeddedAsset first
 * write the logo PNG and ICO when their data is non-empty, overwriting earlier copies, then write
 * or look up one file. Doc lookups map candidate path suffixes to embedded markdown without
 * touching disk.
 */
using System;
using System.IO;
using System.Text;

internal static partial class RalnoTorEmbeddedAssets
{
    internal static string WriteStudioUiHtml()
    {
        WriteCommonBinaryAssets("Studio");
        return WriteTextAsset("Studio", "ui.html", StudioUiHtmlBase64);
    }

    internal static string WriteGamesUiHtml()
    {
        WriteCommonBinaryAssets("Games");
        return WriteTextAsset("Games", "ui.html", GamesUiHtmlBase64);
    }

    internal static string FindEmbeddedAsset(string product, string fileName)
    {
        // The logo files are written first so a lookup for RalnoTor.png or RalnoTor.ico can find
        // them; other names, such as ui.html, exist only if an earlier call wrote them, and "" is
        // returned otherwise.
        WriteCommonBinaryAssets(product);
        string p = Path.Combine(CacheDir(product), fileName);
        return File.Exists(p) ? p : "";
    }

    internal static string TryReadStudioDoc(params string[] relativeCandidates)
    {
        return TryReadDoc("Studio", relativeCandidates);
    }

    internal static string TryReadGamesDoc(params string[] relativeCandidates)
    {
        return TryReadDoc("Games", relativeCandidates);
    }

    private static string TryReadDoc(string product, params string[] relativeCandidates)
    {
        // The first candidate that matches any suffix wins, and later candidates are never
        // examined.
        for (int i = 0; i < relativeCandidates.Length; i++)
        {
            // Backslashes and case are normalized, so "Docs\Libraries\README.md" becomes
            // "docs/libraries/readme.md"; a null candidate becomes "" and matches nothing.
            string key = (relativeCandidates[i] ?? "").Replace('\\', '/').ToLowerInvariant();
            if (key.EndsWith("complete_example_catalog.md") || key.EndsWith("examples.md")) return DecodeText(ExamplesBase64);
            if (key.EndsWith("compiler_commands.md")) return DecodeText(CommandsBase64);
            if (key.EndsWith("graphics_library_game_tutorial.md") || key.EndsWith("game_tutorial.md")) return DecodeText(GameTutorialBase64);
            // "guide.md" is a suffix of "ralnotor_complete_guide.md", so the second test never
            // adds a match.
            if (key.EndsWith("guide.md") || key.EndsWith("ralnotor_complete_guide.md")) return DecodeText(GuideBase64);
            // This must be tested before the plain "readme.md" test below, which also matches this
            // suffix.
            if (key.EndsWith("libraries/readme.md")) return DecodeText(product == "Games" ? GamesLibrariesReadmeBase64 : StudioLibrariesReadmeBase64);
            if (key.EndsWith("readme.md")) return DecodeText(product == "Games" ? GamesReadmeBase64 : StudioReadmeBase64);
        }
        return "";
    }

    private static string WriteTextAsset(string product, string fileName, string base64)
    {
        string p = Path.Combine(CacheDir(product), fileName);
        // UTF8Encoding(false) writes the text without a byte-order mark.
        File.WriteAllText(p, DecodeText(base64), new UTF8Encoding(false));
        return p;
    }

    private static string WriteBinaryAsset(string product, string fileName, string base64)
    {
        // Empty data writes nothing and returns "", so that file may not exist afterwards.
        if (string.IsNullOrEmpty(base64)) return "";
        string p = Path.Combine(CacheDir(product), fileName);
        File.WriteAllBytes(p, Convert.FromBase64String(base64));
        return p;
    }

    private static void WriteCommonBinaryAssets(string product)
    {
        WriteBinaryAsset(product, "RalnoTor.png", LogoPngBase64);
        WriteBinaryAsset(product, "RalnoTor.ico", LogoIcoBase64);
    }

    private static string CacheDir(string product)
    {
        string dir = Path.Combine(Path.GetTempPath(), "RalnoTor", product, "embedded-assets");
        // CreateDirectory does nothing when the folder already exists, so repeated calls succeed.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string DecodeText(string base64)
    {
        return string.IsNullOrEmpty(base64) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
