/*
 * Immutable record pairing a capture reason with an optional string set.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineCaptureContext(
    TimelineCaptureReason Reason,
    IReadOnlySet<string>? DirtySet = null);
