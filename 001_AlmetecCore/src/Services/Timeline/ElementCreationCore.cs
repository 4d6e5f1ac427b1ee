/*
 * Holds everything needed to create one timeline element as an immutable record: a creation kind,
 * its curves and boundary loops, and optional placement, orientation and host-face values.
 */
namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Only Kind, Curves and BoundaryLoops are required; every other value defaults to null. Record
/// equality compares the lists by reference, not by content.
/// </summary>
public sealed record ElementCreationCore(
    RevitTimelineCreationKind Kind,
    IReadOnlyList<RevitTimelineCurve> Curves,
    IReadOnlyList<RevitTimelineCurveLoop> BoundaryLoops,
    RevitTimelinePoint? BubbleEnd = null,
    RevitTimelinePoint? FreeEnd = null,
    RevitTimelinePoint? CutVector = null,
    double? Elevation = null,
    string? Name = null,
    bool? Flipped = null,
    double? Height = null,
    double? Offset = null,
    bool? Structural = null,
    RevitTimelinePoint? LocationPoint = null,
    double? Rotation = null,
    RevitTimelinePoint? ReferenceDirection = null,
    RevitTimelineStructuralType? StructuralType = null,
    bool? FacingFlipped = null,
    bool? HandFlipped = null,
    string? HostFaceStableRepresentation = null,
    RevitTimelinePoint? HostFacePoint = null,
    RevitTimelinePoint? HostFaceNormal = null);
