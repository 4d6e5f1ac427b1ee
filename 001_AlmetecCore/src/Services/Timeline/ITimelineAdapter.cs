/*
 * Declares the timeline contracts and the shared vocabulary they exchange. ITimelineAdapter and
 * ITimelineService expose the same operations: identity, capture, restore, branch, checkout,
 * manual commit, diff, log, refresh snapshot, project clear, export and import. ITimelineDomain
 * captures and restores one named slice of a document. The enums and string constants name Rhino
 * and Revit element, view, resource and filter kinds and the domain identifiers, and all enums
 * here but one carry JsonStringEnumConverter, so they travel as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Every operation here takes a CancellationToken with no default value. All results except the
/// document identity, the identity report and the project-clear result are declared nullable, so
/// callers must handle a null result from capture, restore, branch, checkout, commit, diff, log,
/// snapshot, export and import.
/// </summary>
public interface ITimelineAdapter
{
    TimelineAdapterFidelity Fidelity { get; }
    TimelineAdapterRestoreContract? RestoreContract { get; }
    Task<TimelineDocumentIdentity> GetDocumentIdentityAsync(CancellationToken ct);
    Task<TimelineIdentityReport> EnsureIdentityAsync(TimelineIdentityRequest request, CancellationToken ct);
    Task<TimelineCaptureResult?> CaptureAsync(TimelineCaptureRequest request, CancellationToken ct);
    Task<TimelineRestoreResult?> RestoreAsync(TimelineRestoreRequest request, CancellationToken ct);
    Task<TimelineCreateBranchResult?> CreateBranchAsync(TimelineCreateBranchRequest request, CancellationToken ct);
    Task<TimelineCheckoutResult?> CheckoutBranchAsync(TimelineCheckoutRequest request, CancellationToken ct);
    /// <summary>
    /// Manual commits return the same TimelineCaptureResult type as CaptureAsync, not a separate
    /// commit result type.
    /// </summary>
    Task<TimelineCaptureResult?> CreateManualCommitAsync(TimelineManualCommitRequest request, CancellationToken ct);
    Task<TimelineDiffResult?> DiffAsync(TimelineDiffRequest request, CancellationToken ct);
    Task<TimelineLogResult?> LogAsync(TimelineLogRequest request, CancellationToken ct);
    Task<TimelineRefreshSnapshotResult?> GetRefreshSnapshotAsync(TimelineRefreshSnapshotRequest request, CancellationToken ct);
    /// <summary>
    /// ClearProjectAsync is declared with a non-nullable result, unlike most calls around it, so
    /// nullable-aware callers read its result without a null check.
    /// </summary>
    Task<TimelineProjectClearResult> ClearProjectAsync(TimelineProjectClearRequest request, CancellationToken ct);
    Task<TimelineExportResult?> ExportAsync(TimelineExportRequest request, CancellationToken ct);
    Task<TimelineImportResult?> ImportAsync(TimelineImportRequest request, CancellationToken ct);
}

/// <summary>
/// Names one capturable slice of a document through DomainId. Capture and Restore are synchronous,
/// unlike the adapter's calls. Restore takes the blueprints as a read-only list and returns
/// nothing, so it has no return value through which to report an outcome.
/// </summary>
public interface ITimelineDomain
{
    string DomainId { get; }
    IReadOnlyList<string> DependsOn { get; }
    TimelineDomainCapture Capture(TimelineCaptureContext context);
    void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context);
}

/// <summary>
/// Mirrors ITimelineAdapter member for member, including Fidelity and RestoreContract, but does not
/// inherit from it, so a type that implements one does not satisfy the other.
/// </summary>
public interface ITimelineService
{
    TimelineAdapterFidelity Fidelity { get; }
    TimelineAdapterRestoreContract? RestoreContract { get; }
    Task<TimelineDocumentIdentity> GetDocumentIdentityAsync(CancellationToken ct);
    Task<TimelineIdentityReport> EnsureIdentityAsync(TimelineIdentityRequest request, CancellationToken ct);
    Task<TimelineCaptureResult?> CaptureAsync(TimelineCaptureRequest request, CancellationToken ct);
    Task<TimelineRestoreResult?> RestoreAsync(TimelineRestoreRequest request, CancellationToken ct);
    Task<TimelineCreateBranchResult?> CreateBranchAsync(TimelineCreateBranchRequest request, CancellationToken ct);
    Task<TimelineCheckoutResult?> CheckoutBranchAsync(TimelineCheckoutRequest request, CancellationToken ct);
    Task<TimelineCaptureResult?> CreateManualCommitAsync(TimelineManualCommitRequest request, CancellationToken ct);
    Task<TimelineDiffResult?> DiffAsync(TimelineDiffRequest request, CancellationToken ct);
    Task<TimelineLogResult?> LogAsync(TimelineLogRequest request, CancellationToken ct);
    Task<TimelineRefreshSnapshotResult?> GetRefreshSnapshotAsync(TimelineRefreshSnapshotRequest request, CancellationToken ct);
    Task<TimelineProjectClearResult> ClearProjectAsync(TimelineProjectClearRequest request, CancellationToken ct);
    Task<TimelineExportResult?> ExportAsync(TimelineExportRequest request, CancellationToken ct);
    Task<TimelineImportResult?> ImportAsync(TimelineImportRequest request, CancellationToken ct);
}

/// <summary>
/// JsonStringEnumConverter makes this enum and the other attributed enums serialize as member
/// names. Renaming a member changes the JSON text, and JSON written with the old name fails to read
/// back. Reordering members leaves the JSON unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RhinoTimelineViewProjection
{
    Parallel,
    Perspective,
    TwoPointPerspective,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RhinoEnvironmentUsage
{
    Background,
    Reflection,
    Skylighting,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RhinoBackgroundStyle
{
    SolidColor,
    WallpaperImage,
    Gradient,
    Environment,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RhinoEnvironmentKind
{
    Environment,
    RenderSettings,
}

/// <summary>
/// This enum has no JsonConverter attribute, unlike the enums around it, so System.Text.Json writes
/// it as an integer (KeepOriginal 0, Relink 1, SkipUnresolved 2) unless the serializer options add
/// a string converter. Inserting or reordering members would change those numbers.
/// </summary>
public enum RhinoInstanceDefinitionReferenceRelinkKind
{
    KeepOriginal,
    Relink,
    SkipUnresolved,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RhinoTimelineResourceKind
{
    RenderContent,
    Material,
    Linetype,
    HatchPattern,
    DimensionStyle,
}

/// <summary>
/// Rhino domain IDs use a hyphenated rhino- prefix, while the Revit IDs below use a dotted revit.
/// prefix.
/// </summary>
public static class RhinoTimelineDomainIds
{
    public const string Layer = "rhino-layer";
    public const string ResourceTable = "rhino-resource-table";
    public const string InstanceDefinition = "rhino-instance-definition";
    public const string Display = "rhino-display";
    public const string Environment = "rhino-environment";
    public const string NamedView = "rhino-named-view";
    public const string Layout = "rhino-layout";
}

/// <summary>
/// Holds IDs for singleton entries apart from the domain IDs; its one value uses the same rhino-
/// prefix.
/// </summary>
public static class RhinoTimelineSingletonIds
{
    public const string RenderSettings = "rhino-render-settings";
}

/// <summary>
/// These eight Revit IDs are const strings, so their values are compiled into every assembly that
/// reads them, and changing one needs those callers rebuilt.
/// </summary>
public static class RevitTimelineDomainIds
{
    public const string ResourceTable = "revit.resource-table";
    public const string Datum = "revit.datum";
    public const string FamilyTypeDefinition = "revit.family-type-definition";
    public const string Geometry = "revit.geometry";
    public const string FamilyInstance = "revit.family-instance";
    public const string View = "revit.view";
    public const string SheetSchedule = "revit.sheet-schedule";
    public const string Annotation = "revit.annotation";
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineElementKind
{
    Level,
    Grid,
    ReferencePlane,
    Wall,
    Floor,
    Roof,
    Ceiling,
    FamilyInstance,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineStructuralType
{
    UnknownFraming,
    Footing,
    Column,
    Brace,
    Beam,
    NonStructural,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineFamilyDefinitionKind
{
    LoadableFamily,
    SystemFamilyType,
    InPlaceFamily,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineSystemFamilyTypeKind
{
    WallType,
    FloorType,
    RoofType,
    CeilingType,
}

/// <summary>
/// Family instance placement is split into six variants: point, curve, level, host, host plus
/// level, and face. GeometryFallback comes last.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineCreationKind
{
    Level,
    GridLine,
    GridArc,
    ReferencePlane,
    Wall,
    FloorSketch,
    RoofFootprint,
    CeilingSketch,
    FamilyInstancePoint,
    FamilyInstanceCurve,
    FamilyInstanceLevel,
    FamilyInstanceHost,
    FamilyInstanceHostAndLevel,
    FamilyInstanceFace,
    GeometryFallback,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineCurveKind
{
    Line,
    Arc,
}

/// <summary>
/// None is the last member, not the first, so default(RevitTimelineReferenceKind) is Subelement and
/// not None. None must be set explicitly when no reference applies.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineReferenceKind
{
    Subelement,
    Mesh,
    CutEdge,
    Instance,
    Foreign,
    Surface,
    Linear,
    None,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineAnnotationKind
{
    Dimension,
    IndependentTag,
    TextNote,
}

/// <summary>
/// ExistingOnly is also the last member of the view and schedule creation kinds.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineAnnotationCreationKind
{
    LinearDimension,
    IndependentTag,
    TextNote,
    ExistingOnly,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineTextHorizontalAlignment
{
    Left,
    Center,
    Right,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineTextVerticalAlignment
{
    Top,
    Middle,
    Bottom,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineTagOrientation
{
    AnyModelDirection,
    Vertical,
    Horizontal,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineTextLeaderKind
{
    StraightRight,
    StraightLeft,
    ArcRight,
    ArcLeft,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineTagLeaderEndCondition
{
    Free,
    Attached,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineLinePatternSegmentKind
{
    Dash,
    Dot,
    Space,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelinePlanViewPlaneKind
{
    UnderlayBottom,
    ViewDepthPlane,
    BottomClipPlane,
    TopClipPlane,
    CutPlane,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelinePlanViewRangeLevelKind
{
    Element,
    Current,
    LevelBelow,
    LevelAbove,
    Unlimited,
    Invalid,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineViewKind
{
    Plan,
    ThreeD,
    Section,
}

/// <summary>
/// Undefined is the first member, so it is the zero value and default of this enum, as it is for
/// RevitTimelineViewDetailLevel.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineViewDisplayStyle
{
    Undefined,
    Wireframe,
    Hlr,
    Shading,
    ShadingWithEdges,
    Rendering,
    Realistic,
    FlatColors,
    RealisticWithEdges,
    Textures,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineViewDetailLevel
{
    Undefined,
    Coarse,
    Medium,
    Fine,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineViewDiscipline
{
    Architectural,
    Structural,
    Mechanical,
    Electrical,
    Plumbing,
    Coordination,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineViewCreationKind
{
    FloorPlan,
    CeilingPlan,
    StructuralPlan,
    AreaPlan,
    ThreeDIsometric,
    ThreeDPerspective,
    Section,
    Detail,
    ExistingOnly,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineSheetScheduleKind
{
    Sheet,
    Schedule,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineScheduleCreationKind
{
    Regular,
    MaterialTakeoff,
    KeySchedule,
    SheetList,
    ViewList,
    NoteBlock,
    ExistingOnly,
}

/// <summary>
/// Has the same kinds as RevitTimelineParameterValueKind plus a leading None. A defaulted value of
/// this enum is therefore None, while the parameter enum defaults to String.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineScheduleFilterValueKind
{
    None,
    String,
    Double,
    Integer,
    ElementId,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineResourceKind
{
    ParameterFilter,
    ViewTemplate,
    Material,
    LinePattern,
    FillPattern,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineParameterValueKind
{
    String,
    Double,
    Integer,
    ElementId,
}

/// <summary>
/// Starts with the four value kinds of RevitTimelineParameterValueKind in the same order, then adds
/// value-presence, shared-parameter, category and global-parameter rules.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineFilterRuleKind
{
    String,
    Double,
    Integer,
    ElementId,
    HasValue,
    HasNoValue,
    SharedParameterApplicable,
    Category,
    GlobalParameterAssociation,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineFilterOperatorKind
{
    Equals,
    NotEquals,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,
    Contains,
    NotContains,
    BeginsWith,
    NotBeginsWith,
    EndsWith,
    NotEndsWith,
    HasValue,
    HasNoValue,
    Applicable,
    Associated,
    NotAssociated,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RevitTimelineFilterNodeKind
{
    Parameter,
    And,
    Or,
}
