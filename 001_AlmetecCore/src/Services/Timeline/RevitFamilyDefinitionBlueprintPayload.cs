/*
 * Describes a family definition as an immutable record carrying identity, definition kind,
 * optional category and blob references, per-type definitions, grouped parameters and restore
 * fidelity.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitFamilyDefinitionBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    RevitTimelineFamilyDefinitionKind DefinitionKind,
    string? FamilyName,
    string TypeName,
    RevitTimelineSystemFamilyTypeKind? SystemTypeKind,
    RevitTimelineElementIdRef? Category,
    RevitFamilyBlobRef? Blob,
    IReadOnlyList<RevitFamilyTypeDefinition> Types,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The media type names version 1, the same number as CurrentSchemaVersion.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.revit-family-definition+json;version=1";

    /// <summary>
    /// A null Types argument is replaced by an empty array, so the constructor never leaves Types
    /// null.
    /// </summary>
    public IReadOnlyList<RevitFamilyTypeDefinition> Types { get; init; } = Types ?? Array.Empty<RevitFamilyTypeDefinition>();
}
