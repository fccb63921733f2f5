using System;
using System.Collections.Generic;

/// <summary>
/// Stand-in for the graphics-card (Direct3D 12) bridge: a device cannot be had here, so no device
/// is reported, and the tag scoring runs on the CPU with the rule of CbTaggedIndex (shared tag
/// bits, best first).
/// </summary>
internal static class CbGpuBridge {
    internal static bool TryProbe(out ulong memoryBytes, out string name) {
        memoryBytes = 0;
        name = "unavailable";
        return false;
    }

    internal static uint[] ScoreTags(ulong[] masks, ulong queryMask, ulong budgetBytes) {
        uint[] scores = new uint[masks.Length];
        for (int i = 0; i < masks.Length; i++) scores[i] = CbTaggedIndex.PopCount(masks[i] & queryMask);
        return scores;
    }

    internal static List<int> TopTags(string indexPath, ulong queryMask, int limit, ulong budgetBytes) {
        return CbNativeIndexBridge.Rank(CbNativeIndexBridge.ReadMasks(indexPath), queryMask, limit);
    }
}
