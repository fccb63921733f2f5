using System;

/// <summary>
/// CB-Runtime.raw_kernel and CB-Math.kernel: the mix kernel of the native runtime library.
/// </summary>
internal static class CbRawRuntimeBridge {
    internal static ulong MixKernel(ulong iterations, ulong seed) {
        return RalnoTorRuntimeNative.RalnoTor_MixKernel(iterations, seed);
    }
}
