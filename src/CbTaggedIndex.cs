/*
 * Builds and reads a binary index over a newline-delimited text dataset in which every line
 * carries an @TAG: list, and answers tag queries with ranked line numbers. Build scans the dataset
 * once and writes a 32-byte header plus one 24-byte entry per line holding the line's byte offset,
 * its length and a 64-bit tag mask. Load checks that layout and returns an instance that keeps the
 * index file open. Query and Pick turn tag text into a mask with TagMask, get line numbers from
 * one of three backends through QueryIndexes, then read those lines from the dataset. Query
 * results and decoded lines sit in two LRU caches, and four separate locks guard the two caches,
 * the index stream and the dataset stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

// Persistent stream index for tagged line datasets.
// A line must contain @TAG:<comma-separated tags> before it can be indexed.

internal sealed class CbTaggedIndex : IDisposable {
    internal const uint Magic = 0x49474243;
    internal const uint Version = 1;
    /// <summary>
    /// The header holds the magic, the version, the dataset length (int64), the record count
    /// (int64), the entry size (int32) and a zero int32, which makes 32 bytes; Build writes this
    /// order and Load reads it.
    /// </summary>
    internal const int HeaderBytes = 32;
    /// <summary>
    /// Each entry holds an int64 dataset offset, an int32 length, a zero int32 and a uint64 tag
    /// mask, which makes 24 bytes.
    /// </summary>
    internal const int EntryBytes = 24;
    private readonly string indexPath;
    /// <summary>
    /// This is the dataset length recorded at build time. OpenDataset rejects any dataset of a
    /// different size, and ReadEntry rejects any range that ends past it.
    /// </summary>
    private readonly long datasetBytes;
    private readonly int count;
    /// <summary>
    /// This sets the maximum number of cached queries; the record cache holds eight times this
    /// many.
    /// </summary>
    private readonly int queryCacheCapacity;
    /// <summary>
    /// Stays open for the life of the instance so ReadEntry can seek into it under entryLock;
    /// Dispose sets it to null.
    /// </summary>
    private FileStream entryStream;
    private BinaryReader entryReader;
    private FileStream datasetStream;
    /// <summary>
    /// Holds the full path of datasetStream so OpenDataset can reuse the open stream while callers
    /// keep passing the same dataset.
    /// </summary>
    private string openDatasetPath;
    /// <summary>
    /// Each key maps to its node in queryCacheLru; the list's first node is the most recently used
    /// and its last node is evicted first.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<QueryCacheEntry>> queryCache = new Dictionary<string, LinkedListNode<QueryCacheEntry>>(StringComparer.Ordinal);
    private readonly LinkedList<QueryCacheEntry> queryCacheLru = new LinkedList<QueryCacheEntry>();
    private readonly Dictionary<int, LinkedListNode<RecordCacheEntry>> recordCache = new Dictionary<int, LinkedListNode<RecordCacheEntry>>();
    private readonly LinkedList<RecordCacheEntry> recordCacheLru = new LinkedList<RecordCacheEntry>();
    private readonly object queryCacheLock = new object();
    private readonly object recordCacheLock = new object();
    private readonly object entryLock = new object();
    private readonly object datasetLock = new object();

    private CbTaggedIndex(string path, long bytes, int recordCount, int cacheCapacity)
    {
        indexPath = path;
        datasetBytes = bytes;
        count = recordCount;
        queryCacheCapacity = cacheCapacity;
        // A second handle, separate from the one Load used for validation, is kept open for entry
        // lookups.
        entryStream = File.OpenRead(path);
        entryReader = new BinaryReader(entryStream, Encoding.UTF8);
    }

    internal int Count { get { return count; } }

    /// <summary>
    /// Validates the header and the file length before constructing, so ReadEntry can later seek to
    /// any index below Count without reading past the file.
    /// </summary>
    internal static CbTaggedIndex Load(string path, int cacheCapacity)
    {
        try {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                if (reader.ReadUInt32() != Magic) throw new CbVmRuntimeException("Tagged index has invalid magic.");
                if (reader.ReadUInt32() != Version) throw new CbVmRuntimeException("Tagged index uses an unsupported version.");
                long bytes = reader.ReadInt64();
                long records = reader.ReadInt64();
                int entry = reader.ReadInt32();
                reader.ReadInt32();
                if (records < 0 || records > int.MaxValue) throw new CbVmRuntimeException("Tagged index record count exceeds the supported runtime range.");
                // For example, 10 records need exactly 32 + 10 * 24 = 272 bytes; a truncated or
                // padded file fails here.
                if (entry != EntryBytes || HeaderBytes + records * EntryBytes != stream.Length) throw new CbVmRuntimeException("Tagged index length is invalid.");
                return new CbTaggedIndex(Path.GetFullPath(path), bytes, (int)records, cacheCapacity);
            }
        } catch (CbVmRuntimeException) {
            // Errors raised above pass through unchanged; any other I/O or format error is wrapped
            // together with the path.
            throw;
        } catch (Exception error) {
            throw new CbVmRuntimeException("Could not read tagged index '" + path + "': " + error.Message);
        }
    }

    /// <summary>
    /// Writes to a .tmp file first and moves it over outputPath only after success, so a failed
    /// build leaves any existing index in place. Returns the size of the new index file.
    /// </summary>
    internal static long Build(string datasetPath, string outputPath)
    {
        try {
            string temporary = outputPath + ".tmp";
            using (FileStream source = File.OpenRead(datasetPath))
            using (FileStream sink = File.Create(temporary))
            using (BinaryWriter writer = new BinaryWriter(sink, Encoding.UTF8)) {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(source.Length);
                // The record count is not known until the scan ends, so zero is written here and
                // patched later.
                writer.Write(0L);
                writer.Write(EntryBytes);
                writer.Write(0);
                long count = 0;
                long offset = 0;
                MemoryStream line = new MemoryStream();
                int value;
                // Reads one byte at a time and splits only on the byte '\n', so the offsets stay
                // exact byte positions whatever the text encoding.
                while ((value = source.ReadByte()) >= 0) {
                    line.WriteByte((byte)value);
                    // The newline stays in the record's bytes, so each entry's offset plus length
                    // reaches the start of the next line.
                    if (value != '\n') continue;
                    WriteEntry(writer, offset, line);
                    offset += line.Length;
                    line.SetLength(0);
                    count++;
                }
                // A last line without a trailing newline still gets an entry; an empty dataset
                // yields a 32-byte index with zero records.
                if (line.Length > 0) { WriteEntry(writer, offset, line); count++; }
                writer.Flush();
                // Byte 16 is where the record count sits, after the magic, the version and the
                // dataset length.
                sink.Position = 16;
                writer.Write(count);
                writer.Flush();
            }
            if (File.Exists(outputPath)) File.Delete(outputPath);
            File.Move(temporary, outputPath);
            return new FileInfo(outputPath).Length;
        } catch (CbVmRuntimeException) {
            throw;
        } catch (Exception error) {
            throw new CbVmRuntimeException("Could not build tagged index: " + error.Message);
        }
    }

    /// <summary>
    /// Returns the matching lines as string values in the order the backend ranked them.
    /// </summary>
    internal List<CbValue> Query(string datasetPath, string tags, int limit, int mode, ulong gpuBudgetBytes, out string backend)
    {
        ulong queryMask = TagMask(tags);
        List<int> indexes = QueryIndexes(queryMask, limit, mode, gpuBudgetBytes, out backend);
        return ReadRecords(datasetPath, indexes);
    }

    internal CbValue Pick(string datasetPath, string tags, BigInteger seed, int mode, ulong gpuBudgetBytes, out string backend)
    {
        ulong queryMask = TagMask(tags);
        // Pick always asks for at most 8 candidates, whatever limit callers use with Query.
        List<int> indexes = QueryIndexes(queryMask, 8, mode, gpuBudgetBytes, out backend);
        if (indexes.Count == 0) return CbValue.Null;
        // The sign of the seed is ignored. For example, a seed of -10 with 3 candidates gives 10 %
        // 3 = 1, so indexes[1] is returned.
        int offset = (int)(BigInteger.Abs(seed) % indexes.Count);
        return CbValue.FromString(ReadRecord(datasetPath, indexes[offset]));
    }

    /// <summary>
    /// Splits on commas, spaces, semicolons and pipes, and lowercases each tag, so "A,b" and "b a"
    /// give the same mask. Each tag sets a single bit out of 64, so two different tags can share a
    /// bit.
    /// </summary>
    internal static ulong TagMask(string tags)
    {
        string[] names = (tags ?? "").Split(new char[] { ',', ' ', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
        ulong mask = 0;
        for (int i = 0; i < names.Length; i++) {
            // This is 64-bit FNV-1a, applied to UTF-16 chars rather than UTF-8 bytes; the low 6
            // bits of the hash select the bit.
            ulong hash = 1469598103934665603UL;
            string tag = names[i].Trim().ToLowerInvariant();
            for (int j = 0; j < tag.Length; j++) { hash ^= tag[j]; hash *= 1099511628211UL; }
            mask |= 1UL << (int)(hash & 63UL);
        }
        // Text that is empty or holds only separators throws here; Build then reports a line whose
        // @TAG: has nothing after it.
        if (mask == 0) throw new CbVmRuntimeException("Tagged query requires at least one tag.");
        return mask;
    }

    private static void WriteEntry(BinaryWriter writer, long offset, MemoryStream line)
    {
        if (line.Length > int.MaxValue) throw new CbVmRuntimeException("Tagged dataset record exceeds the supported length.");
        string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
        int marker = text.IndexOf("@TAG:", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) throw new CbVmRuntimeException("Tagged dataset record is missing @TAG: at offset " + offset.ToString(CultureInfo.InvariantCulture) + ".");
        int end = text.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' }, marker + 5);
        if (end < 0) end = text.Length;
        ulong mask = TagMask(text.Substring(marker + 5, end - marker - 5));
        writer.Write(offset);
        writer.Write((int)line.Length);
        writer.Write(0);
        writer.Write(mask);
    }

    /// <summary>
    /// Mode 1 and mode 2 pick two backends, and every other value falls to the third. The result is
    /// cached under a key built from the backend, the mask, the limit and the budget.
    /// </summary>
    private List<int> QueryIndexes(ulong queryMask, int limit, int mode, ulong gpuBudgetBytes, out string backend)
    {
        if (mode == 1) backend = "direct3d12-gpu";
        else if (mode == 2) backend = "cpu-stream";
        else backend = "ralnotor-native-index";
        // Because the key uses the mask rather than the tag text, differently written queries with
        // equal masks share one cache entry.
        string key = backend + "|" + queryMask.ToString("X16", CultureInfo.InvariantCulture) + "|" + limit.ToString(CultureInfo.InvariantCulture) + "|" + gpuBudgetBytes.ToString(CultureInfo.InvariantCulture);
        List<int> cached = GetCachedQuery(key);
        // The cached list instance itself is returned and shared by every hit, so callers must not
        // modify it.
        if (cached != null) return cached;
        List<int> indexes;
        if (mode == 1) indexes = CbGpuBridge.TopTags(indexPath, queryMask, limit, gpuBudgetBytes);
        else if (mode == 2) indexes = CpuTopIndexes(queryMask, limit);
        else indexes = CbNativeIndexBridge.TopTags(indexPath, queryMask, limit);
        CacheQuery(key, indexes);
        return indexes;
    }

    /// <summary>
    /// A hit moves the node to the front of the list so it is evicted last.
    /// </summary>
    private List<int> GetCachedQuery(string key)
    {
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(queryCacheLock, ref taken);
            LinkedListNode<QueryCacheEntry> node;
            if (!queryCache.TryGetValue(key, out node)) return null;
            queryCacheLru.Remove(node);
            queryCacheLru.AddFirst(node);
            return node.Value.Indexes;
        } finally { if (taken) System.Threading.Monitor.Exit(queryCacheLock); }
    }

    /// <summary>
    /// Removes any old node for the key first, then evicts from the tail until there is room, so
    /// the dictionary and the list always hold the same entries.
    /// </summary>
    private void CacheQuery(string key, List<int> indexes)
    {
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(queryCacheLock, ref taken);
            LinkedListNode<QueryCacheEntry> existing;
            if (queryCache.TryGetValue(key, out existing)) {
                queryCacheLru.Remove(existing);
                queryCache.Remove(key);
            }
            while (queryCache.Count >= queryCacheCapacity) {
                LinkedListNode<QueryCacheEntry> oldest = queryCacheLru.Last;
                if (oldest == null) break;
                queryCache.Remove(oldest.Value.Key);
                queryCacheLru.RemoveLast();
            }
            LinkedListNode<QueryCacheEntry> node = queryCacheLru.AddFirst(new QueryCacheEntry(key, indexes));
            queryCache[key] = node;
        } finally { if (taken) System.Threading.Monitor.Exit(queryCacheLock); }
    }

    /// <summary>
    /// Reads every entry through its own file handle rather than entryStream, so the scan takes no
    /// entryLock and does not move the shared stream's position.
    /// </summary>
    private List<int> CpuTopIndexes(ulong queryMask, int limit)
    {
        List<int> indexes = new List<int>();
        List<uint> scores = new List<uint>();
        using (FileStream stream = File.OpenRead(indexPath))
        using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
            stream.Position = HeaderBytes;
            for (int index = 0; index < count; index++) {
                // Skips the offset, length and zero fields; only the mask takes part in scoring.
                reader.ReadInt64(); reader.ReadInt32(); reader.ReadInt32();
                AddRanked(indexes, scores, index, PopCount(reader.ReadUInt64() & queryMask), limit);
            }
        }
        return indexes;
    }

    /// <summary>
    /// Keeps the best records first by shared tag bits; among equal counts the earlier record stays
    /// first, and a record sharing no bit is left out.
    /// </summary>
    internal static void AddRanked(List<int> indexes, List<uint> scores, int index, uint popCount, int limit)
    {
        // A record with no matching bit is never inserted, so fewer than limit indexes can come
        // back.
        if (popCount == 0) return;
        // The position goes past every score greater than or equal to the new one, which keeps
        // earlier records ahead on ties.
        int position = 0;
        while (position < scores.Count && scores[position] >= popCount) position++;
        // For example, with scores [3,2,2] and a limit of 3, a new score of 2 lands at position 3
        // and is dropped, while a score of 3 goes in at position 1 and the last 2 is trimmed.
        if (position >= limit) return;
        indexes.Insert(position, index); scores.Insert(position, popCount);
        if (indexes.Count > limit) { indexes.RemoveAt(indexes.Count - 1); scores.RemoveAt(scores.Count - 1); }
    }

    internal static uint PopCount(ulong value)
    {
        uint count = 0;
        // Each pass clears the lowest set bit, so the loop runs once per set bit; 0b1011 takes
        // three passes.
        while (value != 0) { value &= value - 1; count++; }
        return count;
    }

    /// <summary>
    /// Holds datasetLock across the whole batch so no other caller can move the shared stream's
    /// Position between records.
    /// </summary>
    private List<CbValue> ReadRecords(string datasetPath, List<int> indexes)
    {
        List<CbValue> values = new List<CbValue>(indexes.Count);
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(datasetLock, ref taken);
            FileStream dataset = OpenDataset(datasetPath);
            for (int i = 0; i < indexes.Count; i++) values.Add(CbValue.FromString(ReadRecord(dataset, indexes[i])));
        } finally { if (taken) System.Threading.Monitor.Exit(datasetLock); }
        return values;
    }

    private string ReadRecord(string datasetPath, int index)
    {
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(datasetLock, ref taken);
            return ReadRecord(OpenDataset(datasetPath), index);
        } finally { if (taken) System.Threading.Monitor.Exit(datasetLock); }
    }

    private FileStream OpenDataset(string datasetPath)
    {
        string full = Path.GetFullPath(datasetPath);
        // Paths are compared as full paths, ignoring case.
        if (datasetStream != null && string.Equals(openDatasetPath, full, StringComparison.OrdinalIgnoreCase)) return datasetStream;
        if (datasetStream != null) datasetStream.Dispose();
        datasetStream = File.OpenRead(full);
        openDatasetPath = full;
        // The size is checked only when a stream is opened. On a mismatch the state is reset, so
        // the next call opens the file again and checks it again.
        if (datasetStream.Length != datasetBytes) { datasetStream.Dispose(); datasetStream = null; openDatasetPath = null; throw new CbVmRuntimeException("Tagged dataset size no longer matches index '" + indexPath + "'."); }
        return datasetStream;
    }

    /// <summary>
    /// Callers must hold datasetLock because this sets dataset.Position. The method takes
    /// recordCacheLock and entryLock inside that lock.
    /// </summary>
    private string ReadRecord(FileStream dataset, int index)
    {
        string cached = GetCachedRecord(index);
        if (cached != null) return cached;
        long offset; int length;
        ReadEntry(index, out offset, out length);
        byte[] bytes = new byte[length];
        dataset.Position = offset;
        int done = 0;
        // A single Read may return fewer bytes than asked, so the loop keeps reading until the
        // record is filled.
        while (done < bytes.Length) {
            int read = dataset.Read(bytes, done, bytes.Length - done);
            if (read == 0) throw new CbVmRuntimeException("Tagged dataset ended inside an indexed record.");
            done += read;
        }
        // Trimming drops the newline that Build kept in each record, along with any other
        // surrounding whitespace; the trimmed text is what gets cached.
        string value = Encoding.UTF8.GetString(bytes).Trim();
        CacheRecord(index, value);
        return value;
    }

    private string GetCachedRecord(int index)
    {
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(recordCacheLock, ref taken);
            LinkedListNode<RecordCacheEntry> node;
            if (!recordCache.TryGetValue(index, out node)) return null;
            recordCacheLru.Remove(node);
            recordCacheLru.AddFirst(node);
            return node.Value.Text;
        } finally { if (taken) System.Threading.Monitor.Exit(recordCacheLock); }
    }

    private void CacheRecord(int index, string text)
    {
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(recordCacheLock, ref taken);
            LinkedListNode<RecordCacheEntry> existing;
            if (recordCache.TryGetValue(index, out existing)) {
                recordCacheLru.Remove(existing);
                recordCache.Remove(index);
            }
            // checked makes an oversized capacity throw OverflowException instead of wrapping
            // around to a small or negative limit.
            int recordCapacity = checked(queryCacheCapacity * 8);
            while (recordCache.Count >= recordCapacity) {
                LinkedListNode<RecordCacheEntry> oldest = recordCacheLru.Last;
                if (oldest == null) break;
                recordCache.Remove(oldest.Value.Index);
                recordCacheLru.RemoveLast();
            }
            LinkedListNode<RecordCacheEntry> node = recordCacheLru.AddFirst(new RecordCacheEntry(index, text));
            recordCache[index] = node;
        } finally { if (taken) System.Threading.Monitor.Exit(recordCacheLock); }
    }

    /// <summary>
    /// Reads one entry through the shared index stream and rejects any range that falls outside the
    /// dataset length recorded in the header.
    /// </summary>
    private void ReadEntry(int index, out long offset, out int length)
    {
        if (index < 0 || index >= count) throw new CbVmRuntimeException("Tagged index record is outside the valid range.");
        bool taken = false;
        try {
            System.Threading.Monitor.Enter(entryLock, ref taken);
            if (entryReader == null) throw new CbVmRuntimeException("Tagged index reader is closed.");
            // The cast to long keeps index * 24 from overflowing int for large record counts.
            entryStream.Position = HeaderBytes + index * (long)EntryBytes;
            offset = entryReader.ReadInt64(); length = entryReader.ReadInt32(); entryReader.ReadInt32(); entryReader.ReadUInt64();
        } finally { if (taken) System.Threading.Monitor.Exit(entryLock); }
        // An offset plus length that overflows throws OverflowException through checked, not the
        // runtime exception.
        if (offset < 0 || length < 0 || checked(offset + length) > datasetBytes) throw new CbVmRuntimeException("Tagged index contains an invalid dataset range.");
    }

    /// <summary>
    /// Takes each lock in turn and releases it before taking the next. After this call ReadEntry
    /// throws, because entryReader is null.
    /// </summary>
    public void Dispose()
    {
        bool taken = false;
        try { System.Threading.Monitor.Enter(entryLock, ref taken); if (entryReader != null) entryReader.Dispose(); entryReader = null; entryStream = null; }
        finally { if (taken) System.Threading.Monitor.Exit(entryLock); }
        bool datasetTaken = false;
        try { System.Threading.Monitor.Enter(datasetLock, ref datasetTaken); if (datasetStream != null) datasetStream.Dispose(); datasetStream = null; openDatasetPath = null; }
        finally { if (datasetTaken) System.Threading.Monitor.Exit(datasetLock); }
        bool queryTaken = false;
        try { System.Threading.Monitor.Enter(queryCacheLock, ref queryTaken); queryCache.Clear(); queryCacheLru.Clear(); }
        finally { if (queryTaken) System.Threading.Monitor.Exit(queryCacheLock); }
        bool recordTaken = false;
        try { System.Threading.Monitor.Enter(recordCacheLock, ref recordTaken); recordCache.Clear(); recordCacheLru.Clear(); }
        finally { if (recordTaken) System.Threading.Monitor.Exit(recordCacheLock); }
    }

    /// <summary>
    /// The key is stored with the result so that evicting the list's tail can also remove its
    /// dictionary entry.
    /// </summary>
    private sealed class QueryCacheEntry {
        internal readonly string Key;
        internal readonly List<int> Indexes;
        internal QueryCacheEntry(string key, List<int> indexes) { Key = key; Indexes = indexes; }
    }

    /// <summary>
    /// The index is stored for the same reason: CacheRecord uses it to remove an evicted node from
    /// recordCache.
    /// </summary>
    private sealed class RecordCacheEntry {
        internal readonly int Index;
        internal readonly string Text;
        internal RecordCacheEntry(int index, string text) { Index = index; Text = text; }
    }
}
