/*
 * Holds one captured Rhino layer for timeline restore, with its appearance, state and optional
 * parent and material references. The constants give the schema version and the media type string
 * for this format.
 */
using System.Text.Json;
using IOFile = System.IO.File;

namespace Almetec.Core.Services.Timeline;

public sealed record RhinoLayerBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    string Name,
    string FullPath,
    RhinoTimelineColor Color,
    bool IsVisible,
    bool IsLocked,
    string? ParentLayerRef = null,
    string? MaterialRef = null,
    string? MaterialName = null,
    TimelineRestoreFidelity Fidelity = TimelineRestoreFidelity.Full,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    public const string Format = "application/vnd.almetec.timeline.rhino-layer+json;version=1";
}
