/*
 * Dimension annotation geometry: a line, stable references, and optional text and leader
 * positions, leader and lock flags, and text overrides, where null means unset.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitDimensionAnnotation(
    RevitTimelineCurve Line,
    IReadOnlyList<RevitTimelineStableReference> References,
    RevitTimelinePoint? TextPosition = null,
    RevitTimelinePoint? LeaderEndPosition = null,
    bool? HasLeader = null,
    string? ValueOverride = null,
    string? Above = null,
    string? Below = null,
    string? Prefix = null,
    string? Suffix = null,
    bool? IsLocked = null
) {
    /// <summary>
    /// A null passed to the constructor becomes an empty array, so callers can enumerate References
    /// without a null check.
    /// </summary>
    public IReadOnlyList<RevitTimelineStableReference> References { get; init; } =
        References ?? Array.Empty<RevitTimelineStableReference>();
}
