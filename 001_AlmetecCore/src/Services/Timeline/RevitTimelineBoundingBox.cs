/*
 * Immutable record that pairs Min and Max corner points with a Transform, compared by value.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelineBoundingBox(
        RevitTimelinePoint Min,
        RevitTimelinePoint Max,
        RevitTimelineTransform Transform);
}
