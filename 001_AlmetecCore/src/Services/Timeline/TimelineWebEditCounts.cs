/*
 * Added, modified and deleted counts for one commit, with a zero-valued shared instance.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineWebEditCounts(int Added, int Modified, int Deleted)
{
    public static TimelineWebEditCounts Empty { get; } = new(0, 0, 0);
}
