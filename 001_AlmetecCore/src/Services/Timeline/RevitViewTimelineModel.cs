/*
 * Immutable records describe a Revit view's identity, references and a serializable subset of its
 * settings, so the view can be recorded on a timeline and rebuilt later. The payload combines
 * config, graphic overrides, parameters and restore fidelity, and is stamped with a schema version
 * and media type. The config and override records turn null lists into empty lists, so readers can
 * iterate without null checks.
 */
namespace Almetec.Core.Services.Timeline;

/// <summary>
/// RevitView 的穩定身份與恢復配置。
/// </summary>
public sealed record ViewBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string? DomainId,
    RevitTimelineViewKind ViewKind,
    RevitTimelineViewCreationKind CreationKind,
    string? ViewFamilyTypeRef,
    string? LevelRef,
    RevitTimelineViewElementRef? AreaSchemeRef,
    string? ViewTemplateRef,
    ViewBlueprintConfig Config,
    ViewGraphicOverrides GraphicOverrides,
    ParameterBag Parameters,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    /// <summary>
    /// RevitView 時間線 Payload 的協議版本。
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The version in this media type matches CurrentSchemaVersion.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.revit-view+json;version=1";
}

/// <summary>
/// Revit View 可序列化配置子集；不包含 Document 或 Revit Element 本體。
/// </summary>
public sealed record ViewBlueprintConfig(
    string? Name,
    int? Scale,
    RevitTimelineViewDetailLevel? DetailLevel,
    RevitTimelineViewDisplayStyle? DisplayStyle,
    RevitTimelineViewDiscipline? Discipline,
    RevitTimelineViewElementRef? PhaseRef,
    bool? CropBoxActive,
    bool? CropBoxVisible,
    RevitTimelineBoundingBox? CropBox,
    IReadOnlyList<RevitTimelineCurveLoop>? CropRegion,
    RevitTimelinePlanViewRange? ViewRange,
    RevitTimelineBoundingBox? SectionBox,
    bool? IsSectionBoxActive,
    RevitTimelineViewOrientation? Orientation)
{
    /// <summary>
    /// Redeclaring the positional parameter as a property replaces the generated one, so a null
    /// argument becomes an empty list.
    /// </summary>
    public IReadOnlyList<RevitTimelineCurveLoop> CropRegion { get; init; } =
        CropRegion ?? [];
}

/// <summary>
/// RevitView override payload；Document 與 GraphicsStyle 引用在目標端解析。
/// </summary>
public sealed record ViewGraphicOverrides(
    IReadOnlyList<ViewElementGraphicOverride>? Elements,
    IReadOnlyList<ViewCategoryGraphicOverride>? Categories)
{
    /// <summary>
    /// A shared instance with no element or category overrides.
    /// </summary>
    public static ViewGraphicOverrides Empty { get; } = new([], []);

    /// <summary>
    /// A null argument for either list becomes an empty list.
    /// </summary>
    public IReadOnlyList<ViewElementGraphicOverride> Elements { get; init; } =
        Elements ?? [];

    public IReadOnlyList<ViewCategoryGraphicOverride> Categories { get; init; } =
        Categories ?? [];
}
