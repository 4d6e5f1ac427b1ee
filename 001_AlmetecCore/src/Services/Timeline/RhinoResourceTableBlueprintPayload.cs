/*
 * Immutable records describe one Rhino resource-table entry as a versioned payload, with identity
 * and domain strings, a resource kind, a name, a fidelity value and an optional limitation note
 * wrapped around a definition holder. The material, linetype, hatch-pattern and dimension-style
 * definitions keep the native JSON text alongside a few extracted fields.
 */
using System.Text.Json;

namespace Almetec.Core.Services.Timeline;

public sealed record RhinoTimelinePoint(double X, double Y, double Z);

public sealed record RhinoResourceTableBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    RhinoTimelineResourceKind ResourceKind,
    string Name,
    RhinoResourceTableDefinition Definition,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    /// <summary>
    /// The media type embeds version=1, the same number as CurrentSchemaVersion; the caller
    /// supplies SchemaVersion on each instance, and it is not checked against either constant.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.rhino-resource-table+json;version=1";
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// Every slot defaults to null, so a caller names only the definitions it fills, and nothing here
/// prevents several from being set at once.
/// </summary>
public sealed record RhinoResourceTableDefinition(
    RhinoRenderContentDefinition? RenderContent = null,
    RhinoMaterialDefinition? Material = null,
    RhinoLinetypeDefinition? Linetype = null,
    RhinoHatchPatternDefinition? HatchPattern = null,
    RhinoDimensionStyleDefinition? DimensionStyle = null);

public sealed record RhinoRenderContentDefinition(
    string Xml,
    string TypeName,
    string TypeId,
    bool Hidden,
    bool IsLocked,
    string? Notes = null,
    string? Tags = null);

public sealed record RhinoLinetypeDefinition(
    string NativeJson,
    double PatternLength,
    int SegmentCount,
    string LineCapStyle,
    string LineJoinStyle,
    double Width,
    string WidthUnits,
    bool AlwaysModelDistances,
    bool IsPatternLocked);

public sealed record RhinoHatchPatternDefinition(
    string NativeJson,
    string? Description,
    string FillType,
    int HatchLineCount);

public sealed record RhinoDimensionStyleDefinition(
    string NativeJson,
    string? ParentStyleRef,
    string? ParentStyleName,
    string? FontFaceName);

public sealed record RhinoMaterialDefinition(
    string NativeJson,
    RhinoTimelineColor DiffuseColor,
    double Shine,
    double Transparency,
    double Reflectivity,
    string? RenderContentRef = null,
    string? RenderContentName = null);
