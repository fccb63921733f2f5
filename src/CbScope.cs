using System;
using System.Collections.Generic;

/// <summary>
/// A variable scope of the VM; names are looked up here and then through the parents.
/// </summary>
internal sealed class CbScope {
    internal CbScope Parent;
    internal readonly Dictionary<string, CbSlot> Values = new Dictionary<string, CbSlot>(StringComparer.Ordinal);

    internal CbScope(CbScope parent) {
        Parent = parent;
    }

    internal CbSlot Find(string name) {
        for (CbScope scope = this; scope != null; scope = scope.Parent) {
            CbSlot slot;
            if (scope.Values.TryGetValue(name, out slot)) return slot;
        }
        return null;
    }
}
