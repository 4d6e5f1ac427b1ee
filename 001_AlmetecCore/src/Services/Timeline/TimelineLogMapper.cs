/*
 * Turns stored commit records into log entries for a branch, either in the order given or, for the
 * graph view, newest first with checkpoints optionally left out.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public static class TimelineLogMapper
{
    public static TimelineLogResult ToResult(string branchUuid, IReadOnlyList<TimelineCommitRecord> commits, int limit)
    {
        // A limit of zero or less means no limit, so every record is mapped.
        var selected = limit <= 0 ? commits : commits.Take(limit);
        var entries = selected.Select(ToEntry).ToArray();
        return new(branchUuid, entries);
    }

    public static TimelineLogResult ToGraphResult(
        string branchUuid,
        IReadOnlyList<TimelineCommitRecord> commits,
        bool includeCheckpoints,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(commits);
        var visible = includeCheckpoints
            ? commits
            : commits.Where(commit => commit.Tier == TimelineTier.Commit);
        var ordered = visible
            .OrderByDescending(commit => commit.CreatedAt)
            .ThenByDescending(commit => commit.Uuid, StringComparer.Ordinal);
        var selected = limit <= 0 ? ordered : ordered.Take(limit);
        var entries = selected.Select(ToEntry).ToArray();
        return new TimelineLogResult(branchUuid, entries);
    }

    private static TimelineLogEntry ToEntry(TimelineCommitRecord commit)
    {
        return new TimelineLogEntry(
            commit.Uuid,
            commit.PrevUuid,
            commit.Tier,
            commit.Message,
            commit.Description,
            commit.TurnId,
            commit.StepId,
            commit.ConversationId,
            commit.CreatedAt);
    }
}
