/*
 * Assigns each commit in a list a lane number for drawing a commit graph. Each lane remembers the
 * parent uuid it expects next: a commit takes the lane that expects it, or else the lowest free
 * lane, and then makes that lane expect its own parent.
 */
namespace Almetec.Core.Services.Timeline;

internal static class TimelineGraphLayout
{
    public static int[] ComputeLanes(IReadOnlyList<TimelineCommitState> commits)
    {
        ArgumentNullException.ThrowIfNull(commits);
        var lanes = new int[commits.Count];
        var laneExpectations = new List<string?>();
        for (var commitIndex = 0; commitIndex < commits.Count; commitIndex++)
        {
            var commit = commits[commitIndex];
            var lane = FindExpectedLane(laneExpectations, commit.CommitUuid);
            // When several lanes expect the same commit, the lowest keeps it and the others are
            // freed, so branches join back. Example: lanes [p, p] and commit p keep lane 0 and
            // free lane 1.
            if (lane >= 0) ReleaseConvergedLanes(laneExpectations, commit.CommitUuid, lane);
            else lane = AllocateFreeLane(laneExpectations);
            lanes[commitIndex] = lane;
            // A null parent frees the lane, so the next commit nothing expects can reuse it.
            laneExpectations[lane] = commit.ParentUuid;
        }
        return lanes;
    }

    private static int AllocateFreeLane(List<string?> laneExpectations)
    {
        var lane = FindFreeLane(laneExpectations);
        if (lane >= 0) return lane;
        laneExpectations.Add(null);
        return laneExpectations.Count - 1;
    }

    private static int FindExpectedLane(List<string?> laneExpectations, string commitUuid)
    {
        for (var lane = 0; lane < laneExpectations.Count; lane++)
        {
            if (string.Equals(laneExpectations[lane], commitUuid, StringComparison.Ordinal)) return lane;
        }
        return -1;
    }

    private static int FindFreeLane(List<string?> laneExpectations)
    {
        for (var lane = 0; lane < laneExpectations.Count; lane++)
        {
            if (laneExpectations[lane] is null) return lane;
        }
        return -1;
    }

    private static void ReleaseConvergedLanes(List<string?> laneExpectations, string commitUuid, int keepLane)
    {
        for (var lane = 0; lane < laneExpectations.Count; lane++)
        {
            if (lane != keepLane && string.Equals(laneExpectations[lane], commitUuid, StringComparison.Ordinal))
                laneExpectations[lane] = null;
        }
    }
}
