/*
 * Pairs a stable reference string with its element and reference kind.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitTimelineStableReference(
    string StableRepresentation,
    RevitTimelineElementIdRef Element,
    RevitTimelineReferenceKind ReferenceKind
);
