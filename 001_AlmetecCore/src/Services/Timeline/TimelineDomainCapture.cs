/*
 * Immutable record grouping a domain id with blueprint and manifest lists.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineDomainCapture(
    string DomainId,
    IReadOnlyList<TimelineBlueprint> Blueprints,
    IReadOnlyList<TimelineManifestEntry> Manifest);
