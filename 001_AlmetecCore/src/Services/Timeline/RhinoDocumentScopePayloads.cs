using System;
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

/// <summary>Whole-layout page+details blueprint. Details is never null; a missing list becomes empty.</summary>
public sealed record RhinoLayoutBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    string PageName,
    int PageNumber,
    double PageWidth,
    double PageHeight,
    IReadOnlyList<RhinoLayoutDetailView> Details,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The version in this media type should move together with CurrentSchemaVersion, so readers
    /// can tell payload shapes apart by either field.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.rhino-layout+json;version=1";

    /// <summary>
    /// Redeclaring the positional Details property replaces the generated one, so a null passed to
    /// the constructor becomes an empty array. Callers can enumerate without a null check. A
    /// with-expression that assigns null bypasses this initializer.
    /// </summary>
    public IReadOnlyList<RhinoLayoutDetailView> Details { get; init; } = Details ?? Array.Empty<RhinoLayoutDetailView>();
}

/// <summary>One detail viewport on a layout.</summary>
public sealed record RhinoLayoutDetailView(
    string IdentityId,
    string Name,
    RhinoTimelineViewProjection Projection,
    bool IsProjectionLocked,
    double PageToModelRatio,
    RhinoTimelinePoint2d PageCorner0,
    RhinoTimelinePoint2d PageCorner1,
    string ViewportJson);

/// <summary>Explicit 2D page point for layout detail rectangles.</summary>
public sealed record RhinoTimelinePoint2d(double X, double Y);

/// <summary>Encodes a named view with its viewport JSON and camera settings.</summary>
public sealed record RhinoNamedViewBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    string Name,
    string ViewportJson,
    RhinoTimelineViewProjection Projection,
    double LensLength,
    RhinoTimelinePoint CameraLocation,
    RhinoTimelinePoint TargetPoint,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Keep the version suffix here in step with CurrentSchemaVersion.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.rhino-named-view+json;version=1";
}
