/*
 * Records for a versioned payload describing one Revit resource-table entry by identity, domain,
 * kind, name, parameters and restore fidelity; its definition holds five optional resource
 * definitions, each null by default.
 */
using System.Text.Json.Nodes;

namespace Almetec.Core.Services.Timeline;

public sealed record ResourceTableDefinition(
    RevitParameterFilterDefinition? ParameterFilter = null,
    RevitViewTemplateDefinition? ViewTemplate = null,
    RevitMaterialDefinition? Material = null,
    RevitLinePatternDefinition? LinePattern = null,
    RevitFillPatternDefinition? FillPattern = null);

public sealed record ResourceTableBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    RevitTimelineResourceKind ResourceKind,
    string Name,
    ResourceTableDefinition Definition,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The media type's version=1 matches CurrentSchemaVersion, so the two are kept in step.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.revit-resource-table+json;version=1";
}
