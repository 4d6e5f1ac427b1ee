/*
 * Describes one curve as a kind plus an ordered list of points.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitTimelineCurve(RevitTimelineCurveKind Kind, IReadOnlyList<RevitTimelinePoint> Points);
