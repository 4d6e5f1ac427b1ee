/*
 * Groups optional graphic settings in one immutable value: pattern, color and weight for
 * projection and cut lines, foreground and background fill patterns for surfaces and cuts, plus
 * transparency, detail level and halftone.
 */
namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Every parameter defaults to null, so callers set any subset by named arguments; as a record it
/// compares by value and copies with a with-expression.
/// </summary>
public sealed record RevitGraphicOverrides(
    RevitTimelineElementIdRef? ProjectionLinePattern = null,
    RevitTimelineColor? ProjectionLineColor = null,
    int? ProjectionLineWeight = null,
    RevitTimelineElementIdRef? CutLinePattern = null,
    RevitTimelineColor? CutLineColor = null,
    int? CutLineWeight = null,
    int? SurfaceTransparency = null,
    string DetailLevel = null,
    bool? Halftone = null,
    RevitTimelineElementIdRef? SurfaceForegroundPattern = null,
    RevitTimelineColor? SurfaceForegroundPatternColor = null,
    bool? SurfaceForegroundPatternVisible = null,
    RevitTimelineElementIdRef? SurfaceBackgroundPattern = null,
    RevitTimelineColor? SurfaceBackgroundPatternColor = null,
    bool? SurfaceBackgroundPatternVisible = null,
    RevitTimelineElementIdRef? CutForegroundPattern = null,
    RevitTimelineColor? CutForegroundPatternColor = null,
    bool? CutForegroundPatternVisible = null,
    RevitTimelineElementIdRef? CutBackgroundPattern = null,
    RevitTimelineColor? CutBackgroundPatternColor = null,
    bool? CutBackgroundPatternVisible = null
);
