/*
 * Encodes a string to UTF-8 and pins the bytes, exposing their address and byte count as a
 * NativeByteSlice.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Almetec.Core.Timeline;

/// <summary>
/// Pins UTF-8 text for a synchronous native store call.
/// </summary>
internal sealed class PinnedUtf8String : IDisposable
{
    private GCHandle _handle;
    private bool _hasHandle;

    public PinnedUtf8String(string value)
    {
        // Length counts encoded bytes, not characters, so "é" gives 2 bytes, and no terminating
        // zero is appended.
        var bytes = Encoding.UTF8.GetBytes(value);
        // Empty text gives Empty without pinning.
        if (bytes.Length == 0)
        {
            Slice = NativeByteSlice.Empty;
            return;
        }

        _handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        _hasHandle = true;
        Slice = new NativeByteSlice(
            _handle.AddrOfPinnedObject(),
            (nuint)bytes.Length);
    }

    public NativeByteSlice Slice { get; }

    public void Dispose()
    {
        if (!_hasHandle)
        {
            return;
        }

        _handle.Free();
        _hasHandle = false;
    }
}
