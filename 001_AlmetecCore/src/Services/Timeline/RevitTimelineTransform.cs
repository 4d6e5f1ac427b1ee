/*
 * Origin plus three basis vectors, all held as points, in an immutable record compared by value.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelineTransform(
        RevitTimelinePoint Origin,
        RevitTimelinePoint BasisX,
        RevitTimelinePoint BasisY,
        RevitTimelinePoint BasisZ);
}
