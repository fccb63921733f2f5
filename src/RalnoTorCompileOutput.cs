/*
 * Turns a compiled package byte array into a deliverable: either the bare package file, or a copy
 * of a prebuilt host executable or module with the package appended as a trailer, plus the native
 * runtime libraries and icon assets placed beside it. WriteTarget picks the layout from the target
 * name. The overlay path copies a template found relative to the application's base directory and
 * appends the package; CopyRuntimeBundle and CopyRuntimeAssets then copy files from the first
 * source folder that holds a marker file. Written binaries and packages are marked read-only, and
 * each write first clears that flag so a rebuild can overwrite them. TryWriteMsi is a separate
 * step meant to follow an exe build: it generates a WiX source listing the output folder's files
 * and runs wix.exe from PATH, reporting the outcome as a status string instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class RalnoTorCompileOutput {
    internal static void WriteTarget(string target, string outputPath, byte[] package) {
        // A null or blank target defaults to "cba", and matching ignores case, but surrounding
        // spaces are not trimmed, so " exe" reaches the final throw.
        string normalized = string.IsNullOrWhiteSpace(target) ? "cba" : target.ToLowerInvariant();
        // These two names write the raw package alone, with no template, trailer or runtime files.
        if (normalized == "cba" || normalized == "library") {
            PrepareOutputFile(outputPath);
            File.WriteAllBytes(outputPath, package);
            ProtectOutputFile(outputPath);
        } else if (normalized == "exe") {
            // The order matters here: the host is written first, then the companion module, then
            // the runtime libraries, whose names the companion is renamed to avoid.
            WriteOverlayTarget(FindTemplate("RalnoTor Game Host.exe"), outputPath, package, "CBEX");
            // The exe also gets a module carrying the same package beside it; for example,
            // C:\out\Game.exe gets C:\out\Game.dll.
            WriteCompanionModule(outputPath, package);
            CopyRuntimeBundle(outputPath);
        } else if (normalized == "dll") {
            WriteOverlayTarget(FindTemplate("RalnoTor Module.dll"), outputPath, package, "CBDL");
            CopyRuntimeBundle(outputPath);
        } else {
            throw new InvalidOperationException("Unknown compile target '" + target + "'. Use cba, exe, dll, or library.");
        }
    }

    private static void WriteCompanionModule(string outputPath, byte[] package) {
        string dir=Path.GetDirectoryName(outputPath);
        string stem=Path.GetFileNameWithoutExtension(outputPath);
        string dllName=stem+".dll";
        // If the companion would take the name of a runtime library that CopyRuntimeBundle copies
        // into the same folder, it gets a ".module.dll" suffix instead. For example,
        // RalnoTorGpu.exe gets RalnoTorGpu.module.dll. The comparison is case-insensitive.
        if(dllName.ToLowerInvariant()=="ralnotor.dll"||dllName.ToLowerInvariant()=="ralnotorgpu.dll"||dllName.ToLowerInvariant()=="ralnotorindex.dll"||dllName.ToLowerInvariant()=="ralnotorraster.dll") dllName=stem+".module.dll";
        WriteOverlayTarget(FindTemplate("RalnoTor Module.dll"), Path.Combine(dir, dllName), package, "CBDL");
    }

    /// <summary>
    /// The output is the template bytes, then the package, then the 4 ASCII magic bytes, then the
    /// package length as 8 bytes in the machine's byte order. A 1000-byte package therefore makes
    /// the output 1012 bytes longer than the template, and a reader can find the package from the
    /// end of the file.
    /// </summary>
    private static void WriteOverlayTarget(string template, string outputPath, byte[] package, string magic) {
        // Both paths are made absolute and compared ignoring case, so writing onto the template
        // itself is refused rather than overwriting it and appending to it.
        if (string.Equals(Path.GetFullPath(template), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Output path cannot replace its packaged-host template.");
        }
        // This clears any read-only flag left by an earlier build, because copying over a
        // read-only destination would fail.
        PrepareOutputFile(outputPath);
        File.Copy(template, outputPath, true);
        // Append mode starts writing at the end of the freshly copied template.
        using (FileStream stream = new FileStream(outputPath, FileMode.Append, FileAccess.Write, FileShare.None)) {
            stream.Write(package, 0, package.Length);
            byte[] magic_bytes = Encoding.ASCII.GetBytes(magic);
            stream.Write(magic_bytes, 0, magic_bytes.Length);
            byte[] length = BitConverter.GetBytes(package.LongLength);
            stream.Write(length, 0, length.Length);
        }
        ProtectOutputFile(outputPath);
    }

    /// <summary>
    /// A bare file name has an empty directory part, so nothing is created and the current
    /// directory is used. Only the ReadOnly bit is removed; other attributes are kept.
    /// </summary>
    private static void PrepareOutputFile(string outputPath) {
        string directory = Path.GetDirectoryName(outputPath);
        if(!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        if(File.Exists(outputPath)) File.SetAttributes(outputPath, File.GetAttributes(outputPath) & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// A missing file is ignored. Only the listed extensions are locked, so other files written
    /// here, such as .png assets, stay writable.
    /// </summary>
    private static void ProtectOutputFile(string outputPath) {
        if(!File.Exists(outputPath)) return;
        string extension=Path.GetExtension(outputPath);
        if(string.Equals(extension,".exe",StringComparison.OrdinalIgnoreCase)||
           string.Equals(extension,".dll",StringComparison.OrdinalIgnoreCase)||
           string.Equals(extension,".cba",StringComparison.OrdinalIgnoreCase)||
           string.Equals(extension,".cbl",StringComparison.OrdinalIgnoreCase)||
           string.Equals(extension,".cb",StringComparison.OrdinalIgnoreCase)) {
            File.SetAttributes(outputPath, File.GetAttributes(outputPath) | FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Candidates are tried in order and the first that exists wins. They are relative to the
    /// application's base directory, not the current directory, and an absolute path is returned.
    /// </summary>
    private static string FindTemplate(string name) {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = {
            Path.Combine(baseDir, name),
            Path.Combine(baseDir, "..", "tools", name),
            Path.Combine(baseDir, "..", "app", name),
            Path.Combine(baseDir, "..", "..", "dist", "stage", "app", name),
            Path.Combine(baseDir, "..", "..", "dist", "stage", "tools", name)
        };
        foreach (string candidate in candidates) {
            string full = Path.GetFullPath(candidate);
            if (File.Exists(full)) return full;
        }
        throw new FileNotFoundException(name + " template was not found. Run build.bat first.");
    }

    /// <summary>
    /// Source folders are tried in order, and the first one holding RalnoTor.dll supplies every
    /// library copied. Afterwards, the assets are copied next to the same output.
    /// </summary>
    private static void CopyRuntimeBundle(string outputPath) {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] sourceCandidates = {
            Path.Combine(baseDir, "..", "bin", "x64"),
            Path.Combine(baseDir, "bin", "x64"),
            Path.Combine(baseDir, "..", "..", "dist", "stage", "bin", "x64")
        };
        string sourceDir = null;
        foreach (string candidate in sourceCandidates) {
            string full = Path.GetFullPath(candidate);
            // A folder counts as a runtime source only when it holds RalnoTor.dll; the other
            // libraries are optional and are skipped when absent.
            if (File.Exists(Path.Combine(full, "RalnoTor.dll"))) {
                sourceDir = full;
                break;
            }
        }
        if (sourceDir == null) throw new DirectoryNotFoundException("RalnoTor native Runtime bundle was not found.");
        // The full output path is needed because the sideloaded paths below are built from the
        // absolute directory and are compared with it.
        string fullOutputPath = Path.GetFullPath(outputPath);
        string outputDirectory = Path.GetDirectoryName(fullOutputPath);
        string stem = Path.GetFileNameWithoutExtension(outputPath);
        // Each library goes to two places: a "<stem>.runtime\bin\x64" folder and directly beside
        // the output, unless the output itself has that library's name.
        string targetDir = Path.Combine(outputDirectory, stem + ".runtime", "bin", "x64");
        Directory.CreateDirectory(targetDir);
        Directory.CreateDirectory(outputDirectory);
        string[] names = { "RalnoTor.dll", "RalnoTorIndex.dll", "RalnoTorGpu.dll", "RalnoTorRaster.dll" };
        foreach (string name in names) {
            string source = Path.Combine(sourceDir, name);
            if (!File.Exists(source)) continue;
            string bundled = Path.Combine(targetDir, name);
            string sideloaded = Path.Combine(outputDirectory, name);
            PrepareOutputFile(bundled);
            File.Copy(source, bundled, true);
            ProtectOutputFile(bundled);
            // This skips the copy only when the output itself has a library's name: a dll target
            // written as RalnoTor.dll keeps its packaged module instead of being overwritten by
            // the plain runtime.
            if (string.Equals(sideloaded, fullOutputPath, StringComparison.OrdinalIgnoreCase)) continue;
            PrepareOutputFile(sideloaded);
            File.Copy(source, sideloaded, true);
            ProtectOutputFile(sideloaded);
        }
        CopyRuntimeAssets(outputPath, outputDirectory);
    }

    /// <summary>
    /// Source folders also include two under the current directory. The first folder holding
    /// RalnoTor.png is used. Each icon goes to an "assets" folder beside the output and to
    /// "&lt;stem&gt;.runtime\assets", and overwrites an existing copy.
    /// </summary>
    private static void CopyRuntimeAssets(string outputPath, string outputDirectory) {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] sourceCandidates = {
            Path.Combine(baseDir, "..", "assets"),
            Path.Combine(baseDir, "assets"),
            Path.Combine(baseDir, "..", "..", "dist", "stage", "assets"),
            Path.Combine(Environment.CurrentDirectory, "Studio", "dist", "stage", "assets"),
            Path.Combine(Environment.CurrentDirectory, "Game", "dist", "stage", "assets")
        };
        string sourceDir = null;
        foreach (string candidate in sourceCandidates) {
            string full = Path.GetFullPath(candidate);
            if (File.Exists(Path.Combine(full, "RalnoTor.png"))) {
                sourceDir = full;
                break;
            }
        }
        // Assets are optional, so finding no folder with RalnoTor.png is not an error, unlike a
        // missing runtime bundle.
        if (string.IsNullOrEmpty(sourceDir)) return;
        string stem = Path.GetFileNameWithoutExtension(outputPath);
        string assetsDir = Path.Combine(outputDirectory, "assets");
        string runtimeAssetsDir = Path.Combine(outputDirectory, stem + ".runtime", "assets");
        Directory.CreateDirectory(assetsDir);
        Directory.CreateDirectory(runtimeAssetsDir);
        string[] names = { "RalnoTor.png", "RalnoTor.ico" };
        foreach (string name in names) {
            string source = Path.Combine(sourceDir, name);
            if (!File.Exists(source)) continue;
            File.Copy(source, Path.Combine(assetsDir, name), true);
            File.Copy(source, Path.Combine(runtimeAssetsDir, name), true);
        }
    }

    /// <summary>
    /// Problems come back as status text rather than exceptions. Only an .exe output is accepted,
    /// and both the .wxs and the .msi are named after the output's stem in its folder, for example
    /// Game.wxs and Game.msi.
    /// </summary>
    internal static string TryWriteMsi(string outputPath) {
        if (!string.Equals(Path.GetExtension(outputPath), ".exe", StringComparison.OrdinalIgnoreCase)) {
            return "MSI skipped: msi can only be stacked with compile exe.";
        }
        string wix = FindTool("wix.exe");
        if(string.IsNullOrEmpty(wix)) return "MSI skipped: wix.exe was not found. Install WiX Toolset to enable compile exe msi.";
        // The directory is taken from the full path, so the paths GetFiles returns in BuildWxs
        // begin with exactly this string, as RelativePath requires.
        string dir=Path.GetDirectoryName(Path.GetFullPath(outputPath));
        string stem=Path.GetFileNameWithoutExtension(outputPath);
        string wxsPath=Path.Combine(dir, stem+".wxs");
        string msiPath=Path.Combine(dir, stem+".msi");
        // An old read-only MSI from an earlier run is unlocked here so the tool can replace it.
        PrepareOutputFile(wxsPath);
        PrepareOutputFile(msiPath);
        File.WriteAllText(wxsPath, BuildWxs(dir, stem), Encoding.UTF8);
        // The paths are quoted so folders with spaces stay single arguments.
        ProcessStartInfo psi=new ProcessStartInfo(wix, "build \""+wxsPath+"\" -arch x64 -out \""+msiPath+"\"");
        psi.UseShellExecute=false;
        psi.CreateNoWindow=true;
        psi.RedirectStandardOutput=true;
        psi.RedirectStandardError=true;
        // Stderr is read in the background while stdout is read to the end, and both before
        // WaitForExit, so the tool never blocks on a full output pipe.
        using(Process p=Process.Start(psi)) {
            Task<string> stderrTask=p.StandardError.ReadToEndAsync();
            string stdout=p.StandardOutput.ReadToEnd();
            string stderr=stderrTask.Result;
            p.WaitForExit();
            // A non-zero exit code reports stderr, or stdout when stderr is blank, and leaves the
            // MSI unlocked.
            if(p.ExitCode!=0) return "MSI failed: "+(string.IsNullOrWhiteSpace(stderr)?stdout.Trim():stderr.Trim());
        }
        // The .msi extension is not in ProtectOutputFile's list, so it is locked here directly.
        if(File.Exists(msiPath)) File.SetAttributes(msiPath, File.GetAttributes(msiPath) | FileAttributes.ReadOnly);
        return "MSI: "+msiPath;
    }

    /// <summary>
    /// The installer name comes from the stem plus " App"; for example, "My.Game" gives "My_Game
    /// App". It is used for the package, the install folder and the feature title.
    /// </summary>
    private static string BuildWxs(string directory, string stem) {
        string name=SafeInstallerName(stem)+" App";
        StringBuilder components=new StringBuilder();
        StringBuilder refs=new StringBuilder();
        // Every file under the output directory, subfolders included, becomes a component in the
        // same subfolder of the install folder. That covers leftovers from earlier builds unless
        // ShouldPackageFile drops them.
        string[] files=Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
        int i=0;
        for(int f=0; f<files.Length; f++) {
            string file=files[f];
            if(!ShouldPackageFile(directory, file)) continue;
            // The counter only advances for packaged files, so the ids stay consecutive (Cmp0,
            // Cmp1, ...) even when files are skipped.
            string id="Cmp"+i.ToString(CultureInfo.InvariantCulture);
            string fileId="File"+i.ToString(CultureInfo.InvariantCulture);
            string subdirectory=Path.GetDirectoryName(RelativePath(directory, file));
            // Guid="*" lets WiX generate each component's GUID.
            components.Append("        <Component Id=\"").Append(id).Append("\" Guid=\"*\"");
            // A file at assets\RalnoTor.png gets Subdirectory "assets"; a file in the root gets no
            // Subdirectory attribute.
            if(!string.IsNullOrEmpty(subdirectory)) components.Append(" Subdirectory=\"").Append(Xml(subdirectory.Replace('/', '\\'))).Append("\"");
            components.Append(">\r\n");
            components.Append("          <File Id=\"").Append(fileId).Append("\" Source=\"").Append(Xml(file)).Append("\" KeyPath=\"yes\" />\r\n");
            components.Append("        </Component>\r\n");
            refs.Append("      <ComponentRef Id=\"").Append(id).Append("\" />\r\n");
            i++;
        }
        // The UpgradeCode is worked out from the installer name, so every build of one app gets the
        // same value and a new MSI recognises the one installed before it.
        string upgradeCode;
        // The 16-byte MD5 digest of the name fills a Guid exactly, and it is written in upper case
        // inside braces below.
        using(MD5 md5=MD5.Create()) upgradeCode=new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name))).ToString().ToUpperInvariant();
        // The package installs per user into a folder with the installer name under the local
        // application data folder, and embeds its cabinet in the MSI.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
            +"<Wix xmlns=\"http://wixtoolset.org/schemas/v4/wxs\">\r\n"
            +"  <Package Name=\""+Xml(name)+"\" Manufacturer=\"RalnoTor\" Version=\"0.11.0\" Scope=\"perUser\" UpgradeCode=\"{"+upgradeCode+"}\">\r\n"
            +"    <MediaTemplate EmbedCab=\"yes\" />\r\n"
            +"    <StandardDirectory Id=\"LocalAppDataFolder\">\r\n"
            +"      <Directory Id=\"InstallFolder\" Name=\""+Xml(name)+"\">\r\n"
            +components.ToString()
            +"      </Directory>\r\n"
            +"    </StandardDirectory>\r\n"
            +"    <Feature Id=\"MainFeature\" Title=\""+Xml(name)+"\" Level=\"1\">\r\n"
            +refs.ToString()
            +"    </Feature>\r\n"
            +"  </Package>\r\n"
            +"</Wix>\r\n";
    }

    /// <summary>
    /// Installer byproducts (.zip, .msi, .wxs) are excluded, so the generated Game.wxs and any
    /// earlier Game.msi never package themselves.
    /// </summary>
    private static bool ShouldPackageFile(string rootDirectory, string file) {
        string ext=Path.GetExtension(file);
        if(string.Equals(ext,".zip",StringComparison.OrdinalIgnoreCase)||string.Equals(ext,".msi",StringComparison.OrdinalIgnoreCase)||string.Equals(ext,".wxs",StringComparison.OrdinalIgnoreCase)) return false;
        // Any path containing a ".runtime" folder segment is left out, so only the libraries beside
        // the output are installed.
        string rel=RelativePath(rootDirectory, file);
        // Both separator characters are checked. For example, "Game.runtime\bin\x64\RalnoTor.dll"
        // is excluded, while "RalnoTor.dll" and "assets\RalnoTor.ico" are kept.
        return rel.IndexOf(".runtime"+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)<0 &&
               rel.IndexOf(".runtime"+Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)<0;
    }

    /// <summary>
    /// For example, with root C:\out and file C:\out\assets\a.png, cutting off the root leaves
    /// "\assets\a.png", and trimming the leading separator gives "assets\a.png".
    /// </summary>
    private static string RelativePath(string rootDirectory, string file) {
        // The relative path is found by cutting off the root's length, which assumes the file path
        // starts with the same root string that GetFiles was given.
        return file.Substring(rootDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// PATH entries are searched in order with surrounding spaces trimmed, and blank entries are
    /// skipped. An unset PATH or no match returns null, which TryWriteMsi turns into a skip
    /// message.
    /// </summary>
    private static string FindTool(string name) {
        string path=Environment.GetEnvironmentVariable("PATH")??"";
        string[] parts=path.Split(Path.PathSeparator);
        for(int i=0;i<parts.Length;i++) {
            string p=parts[i];
            if(string.IsNullOrWhiteSpace(p)) continue;
            string candidate=Path.Combine(p.Trim(), name);
            if(File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string SafeInstallerName(string value) {
        StringBuilder sb=new StringBuilder();
        // Any character other than a letter, digit, space, '-' or '_' becomes '_'; for example
        // "My.Game!" becomes "My_Game_". An empty stem falls back to "RalnoTor".
        foreach(char ch in value) sb.Append(char.IsLetterOrDigit(ch)||ch==' '||ch=='-'||ch=='_' ? ch : '_');
        return sb.Length==0 ? "RalnoTor" : sb.ToString();
    }

    /// <summary>
    /// Ampersands are replaced first so the entities added afterwards are not escaped again; for
    /// example, a"b&amp;c becomes a&amp;quot;b&amp;amp;c. Null becomes an empty string. Every value
    /// is placed inside double-quoted attributes.
    /// </summary>
    private static string Xml(string value) {
        return (value??"").Replace("&","&amp;").Replace("\"","&quot;").Replace("<","&lt;").Replace(">","&gt;");
    }
}
