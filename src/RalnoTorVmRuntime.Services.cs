/*
 * Services for the VM runtime: keeping CPU use near a profile goal, inspecting, reading and
 * copying asset files, plain and packed text storage, HTTP requests, ping, beep and WAV playback,
 * argument-count checks, and small integer expression trees. File, network and storage helpers
 * convert any library exception into a CbVmRuntimeException whose message names the failing call
 * and its path or URL; the *Or, Try* and beep helpers swallow failures and return a fallback or
 * false instead. Instance state comes from profile, the CPU sampling fields and taggedIndexCache.
 * The fast integer classes first try an Int32 evaluation and fall back to BigInteger whenever a
 * value or operation does not fit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WinFormsKeys = System.Windows.Forms.Keys;
using DrawingPoint = System.Drawing.Point;

internal static partial class RalnoTorVmRuntime
{
    private sealed partial class CbVm
    {
        /// <summary>
        /// Sleeps the thread in short slices so that this process's CPU time stays near
        /// profile.CpuUsageGoalPercent of the whole machine. The check runs only every 256 calls
        /// (4096 with the Fps profile) unless forced, and only once the sampling window has lasted
        /// at least 125 ms. Example: 200 ms elapsed, 8 hardware threads and a 25% goal allow 400 ms
        /// of CPU. With 600 ms used, the target window is 600*100/(8*25) = 300 ms, so the method
        /// would sleep 100 ms, which is capped at 50.
        /// </summary>
        private void CheckCpuUsageGoal(bool force)
        {
            if (profile.Uncapped)
                return;

            // The countdown only moves on unforced calls, and a check happens once it drops to
            // zero or below.
            if (!force && --cpuUsageCheckCountdown > 0)
                return;

            // The countdown is reset before the 125 ms test, so a window that is still too short
            // waits another full batch of calls. The window itself keeps running and is not
            // restarted.
            cpuUsageCheckCountdown = profile.Fps ? 4096 : 256;
            double elapsedMilliseconds = cpuUsageWindow.Elapsed.TotalMilliseconds;
            if (elapsedMilliseconds < 125.0)
                return;

            TimeSpan currentCpu;
            using (Process current = Process.GetCurrentProcess())
                currentCpu = current.TotalProcessorTime;
            double usedCpuMilliseconds = (currentCpu - cpuUsageStart).TotalMilliseconds;
            double goal = profile.CpuUsageGoalPercent;
            double allowedCpuMilliseconds =
                elapsedMilliseconds * CbRuntimeResourcePolicy.HardwareThreadCount * goal / 100.0;
            // A goal of zero or less never causes a sleep, even though the allowed budget is then
            // zero or negative.
            if (usedCpuMilliseconds > allowedCpuMilliseconds && goal > 0.0)
            {
                double targetElapsed = usedCpuMilliseconds * 100.0 /
                                       (CbRuntimeResourcePolicy.HardwareThreadCount * goal);
                // The sleep is clamped to 1..50 ms, so a large overshoot is worked off over
                // several checks rather than in one long pause.
                int sleepMilliseconds = Math.Min(
                    50,
                    Math.Max(1, (int)Math.Ceiling(targetElapsed - elapsedMilliseconds)));
                Thread.Sleep(sleepMilliseconds);
            }

            // The window and the CPU baseline are taken after the sleep, so the pause is not
            // counted against the next window.
            cpuUsageWindow.Restart();
            using (Process current = Process.GetCurrentProcess())
                cpuUsageStart = current.TotalProcessorTime;
        }

        /// <summary>
        /// The Uncapped profile replaces a guard limit with the largest int, which in effect
        /// removes the limit.
        /// </summary>
        private int UsageMaximum(int guardedMaximum)
        {
            return profile.Uncapped ? int.MaxValue : guardedMaximum;
        }

        private long UsageMaximum(long guardedMaximum)
        {
            return profile.Uncapped ? long.MaxValue : guardedMaximum;
        }

        /// <summary>
        /// Only builds the exception with the configured loopIterationLimit; the caller decides
        /// whether to throw it.
        /// </summary>
        private CbVmRuntimeException LoopLimitExceeded()
        {
            return new CbVmRuntimeException(
                "Loop limit exceeded the compiled Runtime safety budget of " +
                loopIterationLimit.ToString(CultureInfo.InvariantCulture) + " iterations.");
        }

        /// <summary>
        /// Linear scan with ordinal, case-insensitive comparison; an empty array never matches.
        /// </summary>
        private static bool ContainsExtension(string[] extensions, string extension)
        {
            for (int i = 0; i < extensions.Length; i++)
            {
                if (string.Equals(extensions[i], extension, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        private static string AssetExtension(string path)
        {
            // The result keeps the leading dot and is lower-cased; a path with no extension, or a
            // null path, gives an empty string.
            return (Path.GetExtension(path) ?? "").ToLowerInvariant();
        }
        private static bool IsSupportedAssetPath(string path)
        {
            string extension = AssetExtension(path);
            return ContainsExtension(AssetImageExtensions, extension) || ContainsExtension(AssetAudioExtensions, extension) ||
                   ContainsExtension(AssetVideoExtensions, extension) || ContainsExtension(AssetModelExtensions, extension) ||
                   ContainsExtension(AssetMaterialExtensions, extension) || ContainsExtension(AssetFontExtensions, extension) ||
                   ContainsExtension(AssetDataExtensions, extension) || ContainsExtension(AssetArchiveExtensions, extension);
        }
        /// <summary>
        /// The first list that matches wins, in the order image, audio, video, model, material,
        /// font, data, archive, so an extension listed in two groups gets the earlier kind.
        /// </summary>
        private static string AssetKind(string path)
        {
            string extension = AssetExtension(path);
            if (ContainsExtension(AssetImageExtensions, extension)) return "image";
            if (ContainsExtension(AssetAudioExtensions, extension)) return "audio";
            if (ContainsExtension(AssetVideoExtensions, extension)) return "video";
            if (ContainsExtension(AssetModelExtensions, extension)) return "model";
            if (ContainsExtension(AssetMaterialExtensions, extension)) return "material-or-shader";
            if (ContainsExtension(AssetFontExtensions, extension)) return "font";
            if (ContainsExtension(AssetDataExtensions, extension)) return "data";
            if (ContainsExtension(AssetArchiveExtensions, extension)) return "archive";
            return "unknown";
        }
        /// <summary>
        /// MIME types are mapped here directly and do not depend on the extension lists. An
        /// extension can therefore count as supported yet still fall through to
        /// application/octet-stream.
        /// </summary>
        private static string AssetMime(string path)
        {
            string extension = AssetExtension(path);
            if (extension == ".png") return "image/png";
            if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
            if (extension == ".bmp") return "image/bmp";
            if (extension == ".gif") return "image/gif";
            if (extension == ".webp") return "image/webp";
            if (extension == ".svg") return "image/svg+xml";
            if (extension == ".ico") return "image/x-icon";
            if (extension == ".wav") return "audio/wav";
            if (extension == ".mp3") return "audio/mpeg";
            if (extension == ".ogg") return "audio/ogg";
            if (extension == ".flac") return "audio/flac";
            if (extension == ".mp4") return "video/mp4";
            if (extension == ".webm") return "video/webm";
            if (extension == ".obj") return "model/obj";
            if (extension == ".gltf") return "model/gltf+json";
            if (extension == ".glb") return "model/gltf-binary";
            if (extension == ".stl") return "model/stl";
            if (extension == ".usd" || extension == ".usda" || extension == ".usdc") return "model/vnd.usd";
            if (extension == ".mtl" || extension == ".shader" || extension == ".hlsl" || extension == ".glsl" || extension == ".fx") return "text/plain";
            if (extension == ".json") return "application/json";
            if (extension == ".xml") return "application/xml";
            if (extension == ".csv") return "text/csv";
            if (extension == ".txt" || extension == ".md" || extension == ".ini" || extension == ".cfg" || extension == ".toml" || extension == ".yaml" || extension == ".yml" || extension == ".cbp" || extension == ".cbs") return "text/plain";
            if (extension == ".ttf") return "font/ttf";
            if (extension == ".otf") return "font/otf";
            if (extension == ".woff") return "font/woff";
            if (extension == ".woff2") return "font/woff2";
            if (extension == ".zip") return "application/zip";
            return "application/octet-stream";
        }
        /// <summary>
        /// A missing or unreadable file surfaces as a size_bytes runtime error rather than as zero.
        /// </summary>
        private static BigInteger AssetSizeBytes(string path)
        {
            try { return new BigInteger(new FileInfo(path).Length); }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-AssetLoader.size_bytes failed for '" + path + "': " + ex.Message); }
        }
        private static string ReadAssetText(string path, string functionName)
        {
            // The strict UTF8Encoding makes invalid byte sequences throw, and that error is
            // reported under the caller-supplied function name.
            try { return File.ReadAllText(path, new UTF8Encoding(false, true)); }
            catch (Exception ex) { throw new CbVmRuntimeException(functionName + " failed for '" + path + "': " + ex.Message); }
        }
        private static string ReadAssetBase64(string path)
        {
            try { return Convert.ToBase64String(File.ReadAllBytes(path)); }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-AssetLoader.read_base64 failed for '" + path + "': " + ex.Message); }
        }
        /// <summary>
        /// Reads the whole file and then keeps at most maxBytes of it, each byte becoming an
        /// integer 0..255. A negative maxBytes makes the List capacity throw, which is reported as
        /// a read_bytes failure.
        /// </summary>
        private static CbValue ReadAssetBytes(string path, int maxBytes)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                int count = Math.Min(bytes.Length, maxBytes);
                List<CbValue> result = new List<CbValue>(count);
                for (int i = 0; i < count; i++) result.Add(CbValue.FromInteger(bytes[i]));
                return CbValue.FromArray(result);
            }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-AssetLoader.read_bytes failed for '" + path + "': " + ex.Message); }
        }
        /// <summary>
        /// Creates any missing destination folders, overwrites an existing file and returns the
        /// resolved absolute destination path.
        /// </summary>
        private static string CopyAsset(string source, string destination)
        {
            try
            {
                string fullDestination = Path.GetFullPath(destination);
                string directory = Path.GetDirectoryName(fullDestination);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.Copy(source, fullDestination, true);
                return fullDestination;
            }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-AssetLoader.copy failed from '" + source + "' to '" + destination + "': " + ex.Message); }
        }
        /// <summary>
        /// Builds the JSON by hand, escaping only backslashes and double quotes in the two path
        /// fields. For a path that does not exist, fullPath repeats the given path and sizeBytes is
        /// 0, but kind, extension and mime still come from the name. Example: a missing "x.png"
        /// reports kind image, mime image/png and sizeBytes 0.
        /// </summary>
        private static string AssetManifest(string path)
        {
            bool exists = File.Exists(path);
            string extension = AssetExtension(path);
            string jsonPath = (path ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            string fullPath = exists ? Path.GetFullPath(path) : path;
            string jsonFull = (fullPath ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            string size = exists ? AssetSizeBytes(path).ToString(CultureInfo.InvariantCulture) : "0";
            return "{\"path\":\"" + jsonPath + "\",\"fullPath\":\"" + jsonFull + "\",\"exists\":" + (exists ? "true" : "false") +
                   ",\"supported\":" + (IsSupportedAssetPath(path) ? "true" : "false") + ",\"kind\":\"" + AssetKind(path) +
                   "\",\"extension\":\"" + extension + "\",\"mime\":\"" + AssetMime(path) + "\",\"sizeBytes\":" + size + "}";
        }
        /// <summary>
        /// A single space-separated string of every group in the same order AssetKind uses; it
        /// includes duplicates if a group list has any.
        /// </summary>
        private static string SupportedAssetExtensions()
        {
            return string.Join(" ", AssetImageExtensions) + " " + string.Join(" ", AssetAudioExtensions) + " " + string.Join(" ", AssetVideoExtensions) + " " + string.Join(" ", AssetModelExtensions) + " " + string.Join(" ", AssetMaterialExtensions) + " " + string.Join(" ", AssetFontExtensions) + " " + string.Join(" ", AssetDataExtensions) + " " + string.Join(" ", AssetArchiveExtensions);
        }
        /// <summary>
        /// Unlike ReadAssetText, this uses the default File.ReadAllText decoding, so malformed
        /// UTF-8 does not raise an error here.
        /// </summary>
        private static string ReadTextFile(string path)
        {
            try { return File.ReadAllText(path); }
            catch (Exception ex) { throw new CbVmRuntimeException("file.readText failed for '" + path + "': " + ex.Message); }
        }

        /// <summary>
        /// The cache is keyed by full path, so relative and absolute spellings of one file share a
        /// single loaded index. The Load argument is 512 under the Ai profile and 64 otherwise.
        /// Once cached, an index is returned on later calls without being reloaded.
        /// </summary>
        private CbTaggedIndex GetTaggedIndex(string path)
        {
            string key = Path.GetFullPath(path);
            CbTaggedIndex index;
            if (!taggedIndexCache.TryGetValue(key, out index))
            {
                index = CbTaggedIndex.Load(key, profile.Ai ? 512 : 64);
                taggedIndexCache[key] = index;
            }
            return index;
        }

        private static void WriteTextFile(string path, string value)
        {
            try { File.WriteAllText(path, value); }
            catch (Exception ex) { throw new CbVmRuntimeException("file.writeText failed for '" + path + "': " + ex.Message); }
        }
        /// <summary>
        /// Any Console.Beep failure is ignored, so the sound call is best-effort.
        /// </summary>
        private static void TryBeep(int frequency, int duration)
        {
            try { Console.Beep(frequency, duration); }
            catch {}
        }
        /// <summary>
        /// Returns false for a missing file or any exception. True only means Play returned without
        /// throwing.
        /// </summary>
        private static bool TryPlayWav(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(path)) { player.Play(); }
                return true;
            }
            catch { return false; }
        }
        private static string HttpGetText(string url)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // The client is configured before each request because a new WebClient is
                    // created per call.
                    ConfigureHttpClient(webClient);
                    return webClient.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                throw new CbVmRuntimeException("CB-Network.http_get failed for '" + url + "': " + ex.Message);
            }
        }
        /// <summary>
        /// Any failure, including the wrapped http_get error, yields the fallback string.
        /// </summary>
        private static string HttpGetTextOr(string url, string fallback)
        {
            try { return HttpGetText(url); } catch { return fallback; }
        }
        private static string HttpPostText(string url, string body, string contentType)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    ConfigureHttpClient(webClient);
                    // The caller's content type is set before UploadString, which sends body as
                    // the POST payload.
                    webClient.Headers[HttpRequestHeader.ContentType] = contentType;
                    return webClient.UploadString(url, body);
                }
            }
            catch (Exception ex)
            {
                throw new CbVmRuntimeException("CB-Network.http_post failed for '" + url + "': " + ex.Message);
            }
        }
        /// <summary>
        /// The |= adds TLS 1.2 to the process-wide ServicePointManager setting while keeping the
        /// protocols already enabled, so it affects every request in the process.
        /// </summary>
        private static void ConfigureHttpClient(WebClient client)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            client.Headers[HttpRequestHeader.UserAgent] = "RalnoTorRuntime/0.10";
        }
        private static string HttpPostTextOr(string url, string body, string fallback)
        {
            // Always posts with the fixed application/x-ralnotor content type, and any failure
            // returns the fallback.
            try { return HttpPostText(url, body, "application/x-ralnotor"); } catch { return fallback; }
        }
        private static string JoinEndpoint(string baseUrl, string path)
        {
            if (string.IsNullOrEmpty(baseUrl)) return path ?? "";
            if (string.IsNullOrEmpty(path)) return baseUrl;
            bool baseHasSlash = baseUrl.EndsWith("/", StringComparison.Ordinal);
            bool pathHasSlash = path.StartsWith("/", StringComparison.Ordinal);
            if (baseHasSlash && pathHasSlash) return baseUrl + path.Substring(1);
            if (!baseHasSlash && !pathHasSlash) return baseUrl + "/" + path;
            return baseUrl + path;
        }
        /// <summary>
        /// Example: status 200, "text/plain" and "ok" give "status=200; content_type=text/plain;
        /// body=ok". The body is appended unescaped, so it may itself contain "; ".
        /// </summary>
        private static string ApiResponse(long status, string contentType, string body)
        {
            return "status=" + status.ToString(CultureInfo.InvariantCulture) +
                   "; content_type=" + contentType + "; body=" + body;
        }
        /// <summary>
        /// Waits at most 1000 ms, and any exception or non-success status counts as unreachable.
        /// </summary>
        private static bool TryPing(string host)
        {
            try
            {
                using (Ping pinger = new Ping())
                {
                    PingReply reply = pinger.Send(host, 1000);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// UnpackBlob's own runtime errors are rethrown unchanged, and only other failures, such as
        /// I/O or invalid UTF-8, are wrapped as read_text errors.
        /// </summary>
        private static string ReadRalnoTorText(string path)
        {
            try { return new UTF8Encoding(false, true).GetString(RalnoTorVmCompiler.UnpackBlob(File.ReadAllBytes(path))); }
            catch (CbVmRuntimeException) { throw; }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-Storage.read_text failed for '" + path + "': " + ex.Message); }
        }
        private static void WriteRalnoTorText(string path, string value)
        {
            // Null is stored as an empty string, encoded as UTF-8 without a byte-order mark before
            // PackBlob.
            try { File.WriteAllBytes(path, RalnoTorVmCompiler.PackBlob(new UTF8Encoding(false).GetBytes(value ?? ""))); }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-Storage.write_text failed for '" + path + "': " + ex.Message); }
        }

        // Argument helpers.
        private static List<CbValue> RequireArray(CbValue value)
        {
            if (value.Kind != CbValueKind.Array) throw new CbVmRuntimeException("Expected array value.");
            return value.Array;
        }
        /// <summary>
        /// Requires an exact count; RequireArgsRange below accepts an inclusive min..max range.
        /// </summary>
        private static void RequireArgs(string name, List<CbValue> args, int count)
        {
            if (args.Count != count) throw new CbVmRuntimeException(name + " expects " + count.ToString(CultureInfo.InvariantCulture) + " argument(s).");
        }
        private static void RequireArgsRange(string name, List<CbValue> args, int min, int max)
        {
            if (args.Count < min || args.Count > max) throw new CbVmRuntimeException(name + " expects " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + " argument(s).");
        }

        /// <summary>
        /// Node of an integer expression tree. Kind 1 is a literal, 2 a slot read, 3 a unary
        /// operation, 5 a conditional choosing Left or Right, and any other kind is treated as
        /// binary. Evaluate always works in BigInteger, while TryEvaluateInt32 tries the cheaper
        /// Int32 route and reports false when it cannot.
        /// </summary>
        private sealed class FastIntegerExpression
        {
            internal byte Kind;
            internal BigInteger Literal;
            /// <summary>
            /// When set, TryEvaluateInt32 returns Int32Literal directly and skips the BigInteger
            /// range test.
            /// </summary>
            internal bool HasInt32Literal;
            internal int Int32Literal;
            internal CbSlot Slot;
            /// <summary>
            /// The text form is only used in error messages; dispatch goes through OperationCode.
            /// </summary>
            internal string Operation;
            internal byte OperationCode;
            internal FastIntegerCondition Condition;
            internal FastIntegerExpression Left;
            internal FastIntegerExpression Right;

            /// <summary>
            /// Unary codes: 1 plus, 2 negate, 11 bitwise not via XOR with MaxUnsigned256. Binary
            /// codes 1..10: add, subtract, multiply, divide, remainder, and, or, xor, shift left,
            /// shift right. Arithmetic results pass through CheckedInteger, and bitwise operands
            /// through RequireFastUnsigned.
            /// </summary>
            internal BigInteger Evaluate()
            {
                if (Kind == 1) return Literal;
                // A slot in the Int32 lane is read from FastInt32Value; otherwise its general
                // Value is converted.
                if (Kind == 2) return Slot.FastInt32Enabled
                    ? new BigInteger(Slot.FastInt32Value)
                    : CbVm.AsInteger(Slot.Value);
                if (Kind == 5) return Condition.Evaluate() ? Left.Evaluate() : Right.Evaluate();
                if (Kind == 3)
                {
                    BigInteger value = Left.Evaluate();
                    if (OperationCode == 1) return value;
                    if (OperationCode == 2) return CbVm.CheckedInteger(-value);
                    if (OperationCode == 11) return MaxUnsigned256 ^ CbVm.RequireFastUnsigned(value);
                    throw new CbVmRuntimeException("Unknown fast unary operator " + Operation + ".");
                }
                BigInteger leftValue = Left.Evaluate();
                BigInteger rightValue = Right.Evaluate();
                if (OperationCode == 1) return CbVm.CheckedInteger(leftValue + rightValue);
                if (OperationCode == 2) return CbVm.CheckedInteger(leftValue - rightValue);
                if (OperationCode == 3) return CbVm.CheckedInteger(leftValue * rightValue);
                if (OperationCode == 4)
                {
                    if (rightValue.IsZero) throw new CbVmRuntimeException("Division by zero.");
                    // BigInteger division truncates toward zero and the remainder takes the
                    // dividend's sign: -7 / 2 is -3 and -7 % 2 is -1.
                    return CbVm.CheckedInteger(BigInteger.Divide(leftValue, rightValue));
                }
                if (OperationCode == 5)
                {
                    if (rightValue.IsZero) throw new CbVmRuntimeException("Division by zero.");
                    return CbVm.CheckedInteger(leftValue % rightValue);
                }
                if (OperationCode == 6) return CbVm.RequireFastUnsigned(leftValue) & CbVm.RequireFastUnsigned(rightValue);
                if (OperationCode == 7) return CbVm.RequireFastUnsigned(leftValue) | CbVm.RequireFastUnsigned(rightValue);
                if (OperationCode == 8) return CbVm.RequireFastUnsigned(leftValue) ^ CbVm.RequireFastUnsigned(rightValue);
                if (OperationCode == 9) return CbVm.CheckedInteger(CbVm.RequireFastUnsigned(leftValue) << CbVm.FastShift(rightValue));
                // Unlike shift left, this result is returned without a CheckedInteger call.
                if (OperationCode == 10) return CbVm.RequireFastUnsigned(leftValue) >> CbVm.FastShift(rightValue);
                throw new CbVmRuntimeException("Unknown fast binary operator " + Operation + ".");
            }

            /// <summary>
            /// Returning false means the caller must use Evaluate instead. That happens for values
            /// outside Int32, any overflow, division or remainder by zero, negative bitwise
            /// operands, unary code 11 and unknown codes. Zero divisors return false so that the
            /// BigInteger path raises the Division by zero error.
            /// </summary>
            internal bool TryEvaluateInt32(out int value)
            {
                value = 0;
                if (Kind == 1)
                {
                    if (HasInt32Literal)
                    {
                        value = Int32Literal;
                        return true;
                    }
                    if (Literal < int.MinValue || Literal > int.MaxValue) return false;
                    value = (int)Literal;
                    return true;
                }
                if (Kind == 2)
                {
                    if (Slot.FastInt32Enabled)
                    {
                        value = Slot.FastInt32Value;
                        return true;
                    }
                    BigInteger slotValue = CbVm.AsInteger(Slot.Value);
                    if (slotValue < int.MinValue || slotValue > int.MaxValue) return false;
                    value = (int)slotValue;
                    return true;
                }
                // The condition is evaluated once, and only the chosen branch is attempted in
                // Int32.
                if (Kind == 5) return (Condition.Evaluate() ? Left : Right).TryEvaluateInt32(out value);
                int leftValue;
                // The left operand is shared by the unary and binary cases, so it is evaluated
                // before Kind is checked.
                if (!Left.TryEvaluateInt32(out leftValue)) return false;
                try
                {
                    if (Kind == 3)
                    {
                        if (OperationCode == 1) { value = leftValue; return true; }
                        if (OperationCode == 2) { value = checked(0 - leftValue); return true; }
                        return false;
                    }
                    int rightValue;
                    if (!Right.TryEvaluateInt32(out rightValue)) return false;
                    if (OperationCode == 1) value = checked(leftValue + rightValue);
                    else if (OperationCode == 2) value = checked(leftValue - rightValue);
                    else if (OperationCode == 3) value = checked(leftValue * rightValue);
                    else if (OperationCode == 4)
                    {
                        if (rightValue == 0) return false;
                        // int.MinValue / -1 (and the matching remainder) raises OverflowException,
                        // which the catch below turns into false.
                        value = leftValue / rightValue;
                    }
                    else if (OperationCode == 5)
                    {
                        if (rightValue == 0) return false;
                        value = leftValue % rightValue;
                    }
                    else if (OperationCode == 6)
                    {
                        if (leftValue < 0 || rightValue < 0) return false;
                        value = leftValue & rightValue;
                    }
                    else if (OperationCode == 7)
                    {
                        if (leftValue < 0 || rightValue < 0) return false;
                        value = leftValue | rightValue;
                    }
                    else if (OperationCode == 8)
                    {
                        if (leftValue < 0 || rightValue < 0) return false;
                        value = leftValue ^ rightValue;
                    }
                    else if (OperationCode == 9)
                    {
                        // Shift left is computed in long so overflow can be detected. Example: 1
                        // << 30 = 1073741824 fits, but 3 << 30 = 3221225472 exceeds int.MaxValue
                        // and returns false. For counts of 31..255, only a zero left operand
                        // succeeds, with value staying 0.
                        if (leftValue < 0 || rightValue < 0 || rightValue > 255) return false;
                        if (rightValue >= 31) return leftValue == 0;
                        long shifted = ((long)leftValue) << rightValue;
                        if (shifted > int.MaxValue) return false;
                        value = (int)shifted;
                    }
                    else if (OperationCode == 10)
                    {
                        if (leftValue < 0 || rightValue < 0 || rightValue > 255) return false;
                        // For counts of 31..255 the result is 0, since the left operand is already
                        // known to be non-negative.
                        value = rightValue >= 31 ? 0 : (leftValue >> rightValue);
                    }
                    else return false;
                    return true;
                }
                catch (OverflowException) { return false; }
            }
        }

        /// <summary>
        /// Comparison node. Codes 1..5 are &lt;, &gt;, &lt;=, &gt;= and ==, and every other code
        /// means !=.
        /// </summary>
        private sealed class FastIntegerCondition
        {
            internal string Operation;
            internal byte OperationCode;
            internal FastIntegerExpression Left;
            internal FastIntegerExpression Right;

            internal bool Evaluate()
            {
                int leftInt32, rightInt32;
                // If either side does not fit in Int32, both sides are evaluated again in
                // BigInteger, so the left side may be computed twice.
                int comparison = Left.TryEvaluateInt32(out leftInt32) && Right.TryEvaluateInt32(out rightInt32)
                    ? leftInt32.CompareTo(rightInt32)
                    : Left.Evaluate().CompareTo(Right.Evaluate());
                return OperationCode == 1 ? comparison < 0
                    : OperationCode == 2 ? comparison > 0
                    : OperationCode == 3 ? comparison <= 0
                    : OperationCode == 4 ? comparison >= 0
                    : OperationCode == 5 ? comparison == 0
                    : comparison != 0;
            }
        }

        private sealed class FastIntegerAssignment
        {
            internal CbSlot Target;
            internal FastIntegerExpression Value;

            /// <summary>
            /// In the Int32 lane the value is checked against the slot's own
            /// FastInt32Min..FastInt32Max range. For example, with a range of 0..255, the value 300
            /// throws an overflow error instead of being stored. Any other case goes through
            /// AssignFastInteger with the BigInteger result.
            /// </summary>
            internal void Execute()
            {
                int value32;
                if (Target.FastInt32Enabled && Value.TryEvaluateInt32(out value32))
                {
                    if (value32 < Target.FastInt32Min || value32 > Target.FastInt32Max)
                        throw new CbVmRuntimeException(Target.Type + " overflow: value is outside the FPS Runtime Int32 lane.");
                    Target.FastInt32Value = value32;
                    return;
                }
                CbVm.AssignFastInteger(Target, Value.Evaluate());
            }
        }

        /// <summary>
        /// A precompiled unit of work that the runtime can run by calling Execute.
        /// </summary>
        private abstract class FastFpsAction
        {
            internal abstract void Execute();
        }

        private sealed class FastFpsDelegateAction : FastFpsAction
        {
            /// <summary>
            /// Execute calls this delegate directly, so it must be set before the action runs.
            /// </summary>
            internal Action Work;

            internal override void Execute()
            {
                Work();
            }
        }

        private sealed partial class FastFpsCallAction : FastFpsAction
        {
            internal CbImmediateUi Ui;
            internal byte Opcode;
            /// <summary>
            /// Argument trees of the same FastIntegerExpression form, so they can use the Int32 and
            /// BigInteger evaluators above.
            /// </summary>
            internal FastIntegerExpression[] Args;
            internal string Text;
        }
    }
}
