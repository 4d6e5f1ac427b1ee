namespace Almetec.Core.Services.Timeline;

/// <summary>
/// One schedule the create action should <b>create</b> in Revit before
/// <see cref="SheetSchedulePlacement"/> binds an instance: identity +
/// creation kind + plain refs (category/area scheme/family) and an optional
/// descriptive definition.
/// </summary>
public sealed record ScheduleBlueprintDefinition
{
    /// <summary>Name to apply to the schedule.</summary>
    public string Name { get; init; }

    /// <summary>What kind of scheduled item the create action creates.</summary>
    public RevitTimelineScheduleCreationKind CreationKind { get; init; }

    /// <summary>
    /// Category when CreationKind is a category schedule; null for
    /// multi-category, sheet, revision-sheet, note-block, and nested creation.
    /// </summary>
    public RevitTimelineElementIdRef CategoryRef { get; init; }

    /// <summary>
    /// Area scheme when CreationKind is area-plan. Area schemes are not
    /// Revit categories, so this must not be encoded as CategoryRef.
    /// </summary>
    public RevitTimelineElementIdRef AreaSchemeRef { get; init; }

    /// <summary>Family to create a nested schedule for; null otherwise.</summary>
    public RevitTimelineElementIdRef FamilyRef { get; init; }

    /// <summary>View template to apply on creation.</summary>
    public string ViewTemplateRef { get; init; }

    /// <summary>
    /// Optional descriptive definition applied after creation. Null means the
    /// create action should rely on the Revit preset / prior state defaults.
    /// </summary>
    public ScheduleDefinitionState Definition { get; init; }

    /// <summary>
    /// All seven arguments are required, with no defaults, unlike the placement record. Which refs
    /// are meaningful depends on CreationKind: CategoryRef for category schedules, AreaSchemeRef
    /// for area-plan schedules and FamilyRef for nested ones. The constructor does not enforce this
    /// pairing.
    /// </summary>
    public ScheduleBlueprintDefinition(
        string Name,
        RevitTimelineScheduleCreationKind CreationKind,
        RevitTimelineElementIdRef CategoryRef,
        RevitTimelineElementIdRef AreaSchemeRef,
        RevitTimelineElementIdRef FamilyRef,
        string ViewTemplateRef,
        ScheduleDefinitionState Definition)
    {
        // Assigned as given, with no validation. A null Definition is meaningful: it means
        // creation keeps the preset defaults, so it is not replaced with an empty state.
        this.Name = Name;
        this.CreationKind = CreationKind;
        this.CategoryRef = CategoryRef;
        this.AreaSchemeRef = AreaSchemeRef;
        this.FamilyRef = FamilyRef;
        this.ViewTemplateRef = ViewTemplateRef;
        this.Definition = Definition;
    }
}

/// <summary>
/// Descriptive schedule definition: everything reapplied to a dirty or
/// missing schedule, with fields, filters, and sort/group rows applied by
/// full replacement.
///
/// <para>
/// Collections default to empty arrays and are stored as
/// <c>IReadOnlyList&lt;T&gt;</c>; consumers should not add into them.
/// </para>
/// </summary>
public sealed record ScheduleDefinitionState
{
    /// <summary>Revit ScheduleDefinition.IsItemized; null leaves the Revit default.</summary>
    public bool? IsItemized { get; init; }

    /// <summary>Revit ScheduleDefinition.IncludeLinkedFiles.</summary>
    public bool? IncludeLinkedFiles { get; init; }

    /// <summary>Revit ScheduleDefinition.IsFilteredBySheet.</summary>
    public bool? IsFilteredBySheet { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowTitle.</summary>
    public bool? ShowTitle { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowHeaders.</summary>
    public bool? ShowHeaders { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowGridLines.</summary>
    public bool? ShowGridLines { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowGrandTotal.</summary>
    public bool? ShowGrandTotal { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowGrandTotalTitle.</summary>
    public bool? ShowGrandTotalTitle { get; init; }

    /// <summary>Revit ScheduleDefinition.ShowGrandTotalCount.</summary>
    public bool? ShowGrandTotalCount { get; init; }

    /// <summary>Grand-total title text; null leaves the Revit default / empty.</summary>
    public string GrandTotalTitle { get; init; }

    /// <summary>Key schedule parameter name; null when the schedule has none.</summary>
    public string KeyScheduleParameterName { get; init; }

    /// <summary>
    /// Revit's raw string snapshot of the schedule's configured row height,
    /// carried so an unchanged value round-trips without parsing.
    /// </summary>
    public string RowHeightOverride { get; init; }

    /// <summary>
    /// Portable row height value derived from <see cref="RowHeightOverride"/>.
    /// Null when unknown.
    /// </summary>
    public double? RowHeight { get; init; }

    /// <summary>Revit ScheduleDefinition.HasStripedRows.</summary>
    public bool? HasStripedRows { get; init; }

    /// <summary>Revit ScheduleDefinition.UseStripedRowsOnSheets.</summary>
    public bool? UseStripedRowsOnSheets { get; init; }

    /// <summary>Ordered field rows; replaces all existing fields when applied. Default empty.</summary>
    public System.Collections.Generic.IReadOnlyList<ScheduleFieldDefinition> Fields { get; init; }

    /// <summary>Ordered filter rows; replaces all existing filters when applied. Default empty.</summary>
    public System.Collections.Generic.IReadOnlyList<ScheduleFilterDefinition> Filters { get; init; }

    /// <summary>
    /// Ordered sort/group rows; replaces all existing sort/group settings when
    /// applied. Default empty.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ScheduleSortGroupDefinition> SortGroups { get; init; }

    /// <summary>
    /// Parameter names match the properties one for one, so System.Text.Json can deserialize
    /// through this constructor. Each nullable bool left null means "leave the Revit setting alone"
    /// rather than false.
    /// </summary>
    public ScheduleDefinitionState(
        bool? IsItemized,
        bool? IncludeLinkedFiles,
        bool? IsFilteredBySheet,
        bool? ShowTitle,
        bool? ShowHeaders,
        bool? ShowGridLines,
        bool? ShowGrandTotal,
        bool? ShowGrandTotalTitle,
        bool? ShowGrandTotalCount,
        string GrandTotalTitle,
        string KeyScheduleParameterName,
        string RowHeightOverride,
        double? RowHeight,
        bool? HasStripedRows,
        bool? UseStripedRowsOnSheets,
        System.Collections.Generic.IReadOnlyList<ScheduleFieldDefinition> Fields,
        System.Collections.Generic.IReadOnlyList<ScheduleFilterDefinition> Filters,
        System.Collections.Generic.IReadOnlyList<ScheduleSortGroupDefinition> SortGroups)
    {
        // The scalar settings are copied unchanged, so null survives here and later reads as "not
        // specified". Replacing a null with false would turn a preserved setting into an explicit
        // override.
        this.IsItemized = IsItemized;
        this.IncludeLinkedFiles = IncludeLinkedFiles;
        this.IsFilteredBySheet = IsFilteredBySheet;
        this.ShowTitle = ShowTitle;
        this.ShowHeaders = ShowHeaders;
        this.ShowGridLines = ShowGridLines;
        this.ShowGrandTotal = ShowGrandTotal;
        this.ShowGrandTotalTitle = ShowGrandTotalTitle;
        this.ShowGrandTotalCount = ShowGrandTotalCount;
        this.GrandTotalTitle = GrandTotalTitle;
        this.KeyScheduleParameterName = KeyScheduleParameterName;
        // RowHeightOverride and RowHeight are stored independently; nothing here keeps RowHeight
        // consistent with the raw string, so a caller that changes one must update the other
        // itself.
        this.RowHeightOverride = RowHeightOverride;
        this.RowHeight = RowHeight;
        this.HasStripedRows = HasStripedRows;
        this.UseStripedRowsOnSheets = UseStripedRowsOnSheets;
        // Null collections become shared empty arrays, so Fields, Filters and SortGroups are never
        // null after construction. Because they are applied by full replacement, an empty list is
        // a real instruction: applying it clears every existing field, filter or sort/group row.
        this.Fields = Fields ?? System.Array.Empty<ScheduleFieldDefinition>();
        this.Filters = Filters ?? System.Array.Empty<ScheduleFilterDefinition>();
        this.SortGroups = SortGroups ?? System.Array.Empty<ScheduleSortGroupDefinition>();
    }
}
