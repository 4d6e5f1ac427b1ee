namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Full capture: tipo + creazione dai core estratti + parametri catalogati
/// + fidelity + geometry fallback.
/// Schema versionato per evoluzione.
/// </summary>
public sealed record ElementBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string? DomainId,
    RevitTimelineElementKind ElementKind,
    string? TypeRef,
    ElementBlueprintContainerRefs ContainerRefs,
    ElementCreationCore CreationCore,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    ElementGeometryFallback? GeometryFallback = null)
{
    /// <summary>
    /// Written into SchemaVersion on new captures; readers compare against it to tell older
    /// payloads from current ones.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Media type whose version suffix must match CurrentSchemaVersion when the schema changes.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.revit-element+json;version=1";
}

/// <summary>
/// Each reference is optional; null means the element has no such container.
/// </summary>
public sealed record ElementBlueprintContainerRefs(
    string? LevelRef = null,
    string? HostRef = null,
    string? ParentRef = null,
    string? ViewRef = null);
