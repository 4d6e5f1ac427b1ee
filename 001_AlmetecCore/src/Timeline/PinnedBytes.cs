/*
 * Pins a byte array and exposes it as a NativeByteSlice of address and byte count, valid until
 * Dispose frees the pin.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

/// <summary>
/// Pins one immutable managed byte array for a synchronous native store call.
/// </summary>
internal sealed class PinnedBytes : IDisposable
{
    private GCHandle _handle;
    private bool _hasHandle;

    public PinnedBytes(byte[] value)
    {
        // Zero-length input yields NativeByteSlice.Empty without a handle, so Dispose returns
        // early.
        if (value.Length == 0)
        {
            Slice = NativeByteSlice.Empty;
            return;
        }

        _handle = GCHandle.Alloc(value, GCHandleType.Pinned);
        _hasHandle = true;
        Slice = new NativeByteSlice(
            _handle.AddrOfPinnedObject(),
            (nuint)value.Length);
    }

    public NativeByteSlice Slice { get; }

    public void Dispose()
    {
        if (!_hasHandle)
        {
            return;
        }

        _handle.Free();
        // Clearing the flag makes any later Dispose call do nothing.
        _hasHandle = false;
    }
}
