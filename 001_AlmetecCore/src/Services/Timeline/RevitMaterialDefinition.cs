/*
 * Immutable records holding the settings of a material, a line pattern and a fill pattern as plain
 * values with no logic of their own. The line and fill patterns nest their segment and grid
 * records in read-only lists.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Every parameter after MaterialCategory defaults to null, so a material can be built from the
/// seven leading values alone.
/// </summary>
public sealed record RevitMaterialDefinition(
    RevitTimelineColor Color,
    int Transparency,
    int Smoothness,
    int Shininess,
    bool UseRenderAppearanceForShading,
    string MaterialClass,
    string MaterialCategory,
    RevitTimelineElementIdRef? SurfaceForegroundPattern = null,
    RevitTimelineColor? SurfaceForegroundPatternColor = null,
    RevitTimelineElementIdRef? SurfaceBackgroundPattern = null,
    RevitTimelineColor? SurfaceBackgroundPatternColor = null,
    RevitTimelineElementIdRef? CutForegroundPattern = null,
    RevitTimelineColor? CutForegroundPatternColor = null,
    RevitTimelineElementIdRef? CutBackgroundPattern = null,
    RevitTimelineColor? CutBackgroundPatternColor = null,
    string? AppearanceAssetName = null,
    string? StructuralAssetName = null,
    string? ThermalAssetName = null);

/// <summary>
/// Record equality compares Segments by reference, so two definitions with equal segment contents
/// in different list instances are unequal.
/// </summary>
public sealed record RevitLinePatternDefinition(
    IReadOnlyList<RevitLinePatternSegmentDefinition> Segments,
    bool IsSolid = false);

public sealed record RevitLinePatternSegmentDefinition(
    RevitTimelineLinePatternSegmentKind Kind,
    double Length);

/// <summary>
/// Grids is likewise compared by reference in record equality.
/// </summary>
public sealed record RevitFillPatternDefinition(
    string Target,
    string HostOrientation,
    bool IsSolidFill,
    IReadOnlyList<RevitFillGridDefinition> Grids);
