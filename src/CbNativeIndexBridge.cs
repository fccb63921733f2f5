using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// The "ralnotor-native-index" backend of CbTaggedIndex: the tag masks of each index are held in
/// memory per index path and ranked as CbTaggedIndex.CpuTopIndexes ranks them.
/// </summary>
internal static class CbNativeIndexBridge {
    private static readonly object Sync = new object();
    private static readonly Dictionary<string, ulong[]> Masks = new Dictionary<string, ulong[]>(StringComparer.OrdinalIgnoreCase);
    private static long cacheHits;
    private static long cacheMisses;
    private static long recordsScanned;

    internal static long CacheHits { get { lock (Sync) return cacheHits; } }
    internal static long CacheMisses { get { lock (Sync) return cacheMisses; } }
    internal static long RecordsScanned { get { lock (Sync) return recordsScanned; } }

    internal static List<int> TopTags(string indexPath, ulong mask, int limit) {
        ulong[] masks = Load(indexPath);
        lock (Sync) recordsScanned += masks.Length;
        return Rank(masks, mask, limit);
    }

    /// <summary>
    /// Loads the index's masks and returns its record count.
    /// </summary>
    internal static long Warm(string fullPath) {
        return Load(fullPath).Length;
    }

    internal static void ClearCache() {
        lock (Sync) Masks.Clear();
    }

    /// <summary>
    /// Ranks the masks with the rule of CbTaggedIndex.CpuTopIndexes.
    /// </summary>
    internal static List<int> Rank(ulong[] masks, ulong queryMask, int limit) {
        List<int> indexes = new List<int>();
        List<uint> scores = new List<uint>();
        for (int index = 0; index < masks.Length; index++) CbTaggedIndex.AddRanked(indexes, scores, index, CbTaggedIndex.PopCount(masks[index] & queryMask), limit);
        return indexes;
    }

    /// <summary>
    /// Reads the tag mask of every entry of a tagged index file (32-byte header, 24-byte entries
    /// whose last 8 bytes are the mask).
    /// </summary>
    internal static ulong[] ReadMasks(string indexPath) {
        try {
            using (FileStream stream = File.OpenRead(indexPath))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                if (reader.ReadUInt32() != CbTaggedIndex.Magic || reader.ReadUInt32() != CbTaggedIndex.Version) throw new CbVmRuntimeException("Tagged index '" + indexPath + "' is not a version 1 index.");
                reader.ReadInt64();
                long count = reader.ReadInt64();
                if (reader.ReadInt32() != CbTaggedIndex.EntryBytes || count < 0 || CbTaggedIndex.HeaderBytes + count * CbTaggedIndex.EntryBytes != stream.Length) throw new CbVmRuntimeException("Tagged index length is invalid.");
                reader.ReadInt32();
                ulong[] masks = new ulong[count];
                for (long i = 0; i < count; i++) {
                    reader.ReadInt64(); reader.ReadInt32(); reader.ReadInt32();
                    masks[i] = reader.ReadUInt64();
                }
                return masks;
            }
        } catch (CbVmRuntimeException) {
            throw;
        } catch (Exception error) {
            throw new CbVmRuntimeException("Could not read tagged index '" + indexPath + "': " + error.Message);
        }
    }

    private static ulong[] Load(string indexPath) {
        string key = Path.GetFullPath(indexPath);
        lock (Sync) {
            ulong[] masks;
            if (Masks.TryGetValue(key, out masks)) {
                cacheHits++;
                return masks;
            }
            cacheMisses++;
            masks = ReadMasks(key);
            Masks[key] = masks;
            return masks;
        }
    }
}
