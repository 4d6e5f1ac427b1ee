/*
 * Immutable records describing graphic overrides in a timeline view: one targets an element by a
 * reference string, one targets a category, and both carry the same settings record.
 */
namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Identifies its element only by the ElementRef string; as a record, it equals another instance
/// with the same reference and equal settings.
/// </summary>
public sealed record ViewElementGraphicOverride(
    string ElementRef,
    ViewGraphicOverrideSettings Settings);

public sealed record ViewCategoryGraphicOverride(
    string BuiltInCategory,
    string CategoryName,
    long CategoryIdValue,
    ViewGraphicOverrideSettings Settings);

/// <summary>
/// Every setting defaults to null, so a caller can name only the fields it supplies; the weight and
/// transparency integers get no range check here.
/// </summary>
public sealed record ViewGraphicOverrideSettings(
    RevitTimelineViewElementRef? CutBackgroundPatternRef = null,
    RevitTimelineViewElementRef? CutForegroundPatternRef = null,
    RevitTimelineViewElementRef? SurfaceBackgroundPatternRef = null,
    RevitTimelineViewElementRef? SurfaceForegroundPatternRef = null,
    RevitTimelineColor? CutBackgroundPatternColor = null,
    RevitTimelineColor? CutForegroundPatternColor = null,
    RevitTimelineColor? SurfaceBackgroundPatternColor = null,
    RevitTimelineColor? SurfaceForegroundPatternColor = null,
    bool? CutBackgroundPatternVisible = null,
    bool? CutForegroundPatternVisible = null,
    bool? SurfaceBackgroundPatternVisible = null,
    bool? SurfaceForegroundPatternVisible = null,
    RevitTimelineViewElementRef? CutLinePatternRef = null,
    RevitTimelineColor? CutLineColor = null,
    int? CutLineWeight = null,
    int? SurfaceTransparency = null,
    RevitTimelineViewElementRef? ProjectionLinePatternRef = null,
    RevitTimelineColor? ProjectionLineColor = null,
    int? ProjectionLineWeight = null,
    RevitTimelineViewDetailLevel? DetailLevel = null,
    bool? Halftone = null);
