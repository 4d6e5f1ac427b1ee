/*
 * Pins the identity ID, format and payload of one TimelineNewObject and bundles their slices into
 * a NativeNewObject, which stays valid until Dispose frees all three.
 */
namespace Almetec.Core.Timeline;

/// <summary>
/// Pins one new native object argument and its nested byte buffers.
/// </summary>
internal sealed class PinnedNativeNewObject : IDisposable
{
    private readonly PinnedUtf8String _identityId;
    private readonly PinnedUtf8String _format;
    private readonly PinnedBytes _payload;

    public PinnedNativeNewObject(TimelineNewObject value)
    {
        _identityId = new PinnedUtf8String(value.IdentityId);
        _format = new PinnedUtf8String(value.Format);
        _payload = new PinnedBytes(value.Payload);
        Native = new NativeNewObject
        {
            IdentityId = _identityId.Slice,
            Format = _format.Slice,
            Payload = _payload.Slice,
        };
    }

    public NativeNewObject Native { get; }

    public void Dispose()
    {
        // Empty strings or payloads carry no handle, so disposing them does nothing.
        _payload.Dispose();
        _format.Dispose();
        _identityId.Dispose();
    }
}
