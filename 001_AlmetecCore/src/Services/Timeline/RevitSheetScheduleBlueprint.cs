/*
 * Defines immutable records for a sheet/schedule blueprint payload: a top-level record carrying a
 * schema version, identity, kind, optional sheet and schedule definitions and fidelity, plus
 * nested records for sheet contents, viewport placements and fill grids. Only
 * SheetBlueprintDefinition normalises its optional lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Immutable, Core-owned sheet/schedule blueprint payload.
/// </summary>
public sealed record SheetScheduleBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    RevitTimelineSheetScheduleKind Kind,
    SheetBlueprintDefinition? Sheet,
    ScheduleBlueprintDefinition? Schedule,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null,
    string? ParentIdentityId = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The version suffix here matches CurrentSchemaVersion, so changing one without the other
    /// leaves them disagreeing.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.revit-sheet-schedule+json;version=1";
}

public sealed record SheetBlueprintDefinition(
    string Name,
    string SheetNumber,
    bool IsPlaceholder,
    RevitTimelineElementIdRef? TitleBlockTypeRef,
    ParameterBag TitleBlockParameters,
    IReadOnlyList<SheetViewportPlacement>? Viewports,
    IReadOnlyList<SheetSchedulePlacement>? SchedulePlacements,
    IReadOnlyList<RevitTimelineElementIdRef>? AdditionalRevisionRefs)
{
    /// <summary>
    /// This property shadows the positional parameter, turning a null argument into an empty array
    /// so readers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<SheetViewportPlacement> Viewports { get; init; } =
        Viewports ?? Array.Empty<SheetViewportPlacement>();

    /// <summary>
    /// Same null-to-empty normalisation as Viewports.
    /// </summary>
    public IReadOnlyList<SheetSchedulePlacement> SchedulePlacements { get; init; } =
        SchedulePlacements ?? Array.Empty<SheetSchedulePlacement>();

    /// <summary>
    /// Same null-to-empty normalisation as Viewports.
    /// </summary>
    public IReadOnlyList<RevitTimelineElementIdRef> AdditionalRevisionRefs { get; init; } =
        AdditionalRevisionRefs ?? Array.Empty<RevitTimelineElementIdRef>();
}

public sealed record SheetViewportPlacement(
    string ViewRef,
    RevitTimelinePoint Center,
    string TypeRef,
    string Rotation,
    RevitTimelinePoint? LabelOffset = null,
    double? LabelLineLength = null,
    ParameterBag? Parameters = null);

/// <summary>
/// Segments is stored as given, with no null-to-empty normalisation.
/// </summary>
public sealed record RevitFillGridDefinition(
    double Angle,
    RevitTimelinePoint Origin,
    double Offset,
    double Shift,
    IReadOnlyList<double> Segments);
