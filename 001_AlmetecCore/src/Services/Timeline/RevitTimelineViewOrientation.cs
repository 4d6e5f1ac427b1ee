/*
 * Eye position plus up and forward directions, each held as a point.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelineViewOrientation(
        RevitTimelinePoint EyePosition,
        RevitTimelinePoint UpDirection,
        RevitTimelinePoint ForwardDirection);
}
