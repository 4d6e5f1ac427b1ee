/*
 * Value-equal RGB color whose three byte channels each range from 0 to 255.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelineColor(byte Red, byte Green, byte Blue);
}
