using System;
using System.Collections.Generic;

/// <summary>
/// One node of a parsed .cbp program. The compiler builds and serializes the tree; the runtime
/// reads it back and keeps its evaluation caches on the nodes.
/// </summary>
internal sealed class CbNode
{
    internal readonly byte Kind;
    internal string Text;
    internal string Extra;
    internal int Line;
    internal readonly List<CbNode> Children = new List<CbNode>();
    internal CbValue CachedLiteral;
    internal object CachedSlot;
    internal int CachedSlotGeneration;
    // The scope a cached slot was looked up from, so a recursive call with its own scope never
    // reads the caller's slot.
    internal object CachedSlotScope;
    // -1 means not yet computed.
    internal int CachedScopeRequirement = -1;

    internal CbNode(byte kind)
    {
        Kind = kind;
    }
}
