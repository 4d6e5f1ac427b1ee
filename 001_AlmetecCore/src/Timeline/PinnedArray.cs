/*
 * Pins a managed array so native code gets its address and element count as Pointer and Length,
 * until Dispose frees the pin.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

/// <summary>
/// Pins one managed array for a synchronous native store call.
/// </summary>
internal sealed class PinnedArray<T> : IDisposable
    where T : struct
{
    private readonly T[] _items;
    private GCHandle _handle;
    private bool _hasHandle;

    public PinnedArray(T[] items)
    {
        _items = items;
        Length = (nuint)_items.Length;
        // An empty array is never pinned, so Pointer stays zero and Dispose finds no handle to
        // free.
        if (_items.Length == 0)
        {
            Pointer = IntPtr.Zero;
            return;
        }

        _handle = GCHandle.Alloc(_items, GCHandleType.Pinned);
        _hasHandle = true;
        Pointer = _handle.AddrOfPinnedObject();
    }

    public nint Pointer { get; }

    public nuint Length { get; }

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
