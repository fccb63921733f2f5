using System;

/// <summary>
/// A variable: its declared type, its value, and the native int copy that the fast frame loop
/// works on while FastInt32Enabled is set.
/// </summary>
internal sealed class CbSlot {
    internal string Type;
    internal CbValue Value;
    // Changes whenever the slot is rented or released, so node caches can tell a reused slot.
    internal int Generation;
    internal bool FastInt32Enabled;
    internal int FastInt32Value;
    internal int FastInt32Min;
    internal int FastInt32Max;
}
