/*
 * Wraps a native store handle number in a SafeHandle so the runtime releases it through StoreFree,
 * and release counts as successful only when StoreFree returns Ok.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

/// <summary>
/// Owns a Timeline native store handle.
/// </summary>
internal sealed class SafeTimelineStoreHandle : SafeHandle
{
    private SafeTimelineStoreHandle()
        : base(IntPtr.Zero, true)
    {
    }

    /// <summary>
    /// The unsigned value is reinterpreted bit for bit as a signed pointer, and zero counts as
    /// invalid.
    /// </summary>
    public SafeTimelineStoreHandle(ulong handle)
        : this() =>
        SetHandle(new IntPtr(unchecked((long)handle)));

    public override bool IsInvalid => handle == IntPtr.Zero;

    public ulong RawHandle
    {
        get
        {
            // Reading the raw value after close, or when it is zero, throws
            // ObjectDisposedException.
            if (IsClosed || IsInvalid)
            {
                throw new ObjectDisposedException(nameof(TimelineStore));
            }

            return unchecked((ulong)handle.ToInt64());
        }
    }

    protected override bool ReleaseHandle() =>
        TimelineNativeMethods.StoreFree(unchecked((ulong)handle.ToInt64())) ==
        TimelineNativeErrorCode.Ok;
}
