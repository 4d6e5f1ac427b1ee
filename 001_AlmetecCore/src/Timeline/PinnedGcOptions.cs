/*
 * Pins TimelineGcOptions for a native GC call. The two ID lists become pinned arrays of UTF-8
 * slices, and the optional cutoff time becomes a pinned UTF-8 string. All of them are gathered
 * into Native, which stays valid until Dispose.
 */
using System.Globalization;

namespace Almetec.Core.Timeline;

/// <summary>
/// Pins GC options and their optional protection arrays.
/// </summary>
internal sealed class PinnedGcOptions : IDisposable
{
    private readonly PinnedUtf8StringArray _protectConversationIds;
    private readonly PinnedUtf8StringArray _protectTurnIds;
    private readonly PinnedUtf8String? _protectCreatedAfter;

    public PinnedGcOptions(TimelineGcOptions options)
    {
        _protectConversationIds = new PinnedUtf8StringArray(options.ProtectConversationIds);
        _protectTurnIds = new PinnedUtf8StringArray(options.ProtectTurnIds);
        // The cutoff is shifted to UTC and written in round-trip "O" format with invariant
        // culture, so a time of 12:00 at offset +02:00 is sent as 10:00 with a trailing Z.
        _protectCreatedAfter =
            options.ProtectCreatedAfter is null
                ? null
                : new PinnedUtf8String(
                    options.ProtectCreatedAfter.Value.UtcDateTime
                        .ToString("O", CultureInfo.InvariantCulture));
        Native = new NativeGcOptions
        {
            ProtectConversationIds = _protectConversationIds.Pointer,
            ProtectConversationIdsLength = _protectConversationIds.Length,
            ProtectTurnIds = _protectTurnIds.Pointer,
            ProtectTurnIdsLength = _protectTurnIds.Length,
            ProtectCreatedAfter = _protectCreatedAfter?.Slice ?? NativeByteSlice.Empty,
            HasProtectCreatedAfter = (byte)(_protectCreatedAfter is null ? 0 : 1)
        };
    }

    public NativeGcOptions Native { get; }

    public void Dispose()
    {
        _protectCreatedAfter?.Dispose();
        _protectTurnIds.Dispose();
        _protectConversationIds.Dispose();
    }
}
