/*
 * Compares the stored objects of two commits and reports each identity as added, modified or
 * deleted. The overload taking a repository UUID loads that repository's commits from the store
 * and delegates to the list overload. That overload checks both commit UUIDs against the list,
 * indexes each commit's objects by identity, and walks the two maps.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public static class TimelineCommitDiffer
{
    public static IReadOnlyList<TimelineDiffEntry> Diff(
        TimelineStore store,
        string repositoryUuid,
        string? fromCommitUuid,
        string? toCommitUuid)
    {
        ArgumentNullException.ThrowIfNull(store);

        return Diff(store, store.ListCommits(repositoryUuid), fromCommitUuid, toCommitUuid);
    }

    public static IReadOnlyList<TimelineDiffEntry> Diff(
        TimelineStore store,
        IReadOnlyList<TimelineCommitRecord> commits,
        string? fromCommitUuid,
        string? toCommitUuid)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(commits);

        // Both UUIDs must match a listed commit, so a commit from another document is rejected
        // before the store is queried for objects.
        EnsureBelongs(commits, fromCommitUuid);
        EnsureBelongs(commits, toCommitUuid);

        var before = ByIdentity(store.GetObjectsForCommit(fromCommitUuid));
        var after = ByIdentity(store.GetObjectsForCommit(toCommitUuid));
        var diffs = new List<TimelineDiffEntry>();

        foreach (var (identityId, afterRecord) in after)
        {
            if (!before.TryGetValue(identityId, out var beforeRecord))
            {
                diffs.Add(new TimelineDiffEntry(
                    TimelineDiffKind.Added,
                    identityId,
                    afterRecord.Format,
                    null,
                    Summarize(afterRecord)));
                continue;
            }

            // Identities present in both commits count as modified only when the format or the
            // payload bytes differ. Identical ones produce no entry.
            if (!IsSameObject(beforeRecord, afterRecord))
            {
                diffs.Add(new TimelineDiffEntry(
                    TimelineDiffKind.Modified,
                    identityId,
                    afterRecord.Format,
                    Summarize(beforeRecord),
                    Summarize(afterRecord)));
            }
        }

        // The second pass finds identities that exist only in the from commit.
        foreach (var (identityId, beforeRecord) in before)
        {
            if (!after.ContainsKey(identityId))
            {
                diffs.Add(new TimelineDiffEntry(
                    TimelineDiffKind.Deleted,
                    identityId,
                    beforeRecord.Format,
                    Summarize(beforeRecord),
                    null));
            }
        }

        return diffs;
    }

    private static void EnsureBelongs(
        IReadOnlyList<TimelineCommitRecord> commits,
        string? commitUuid)
    {
        if (!commits.Any(commit => string.Equals(
            commit.Uuid,
            commitUuid,
            StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                $"Timeline commit does not belong to this document: {commitUuid}");
        }
    }

    /// <summary>
    /// When a commit holds several records with the same identity, only the first one in the list
    /// is kept, so later duplicates never reach the comparison.
    /// </summary>
    private static Dictionary<string, TimelineObjectRecord> ByIdentity(
        IReadOnlyList<TimelineObjectRecord> records) =>
        records
            .GroupBy(record => record.IdentityId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);

    private static bool IsSameObject(
        TimelineObjectRecord before,
        TimelineObjectRecord after) =>
        string.Equals(before.Format, after.Format, StringComparison.Ordinal) &&
        before.Payload.AsSpan().SequenceEqual(after.Payload);

    /// <summary>
    /// For example, a record of format text with a 12-byte payload summarizes as "text (12 bytes)".
    /// </summary>
    private static string Summarize(TimelineObjectRecord record) =>
        $"{record.Format} ({record.Payload.Length} bytes)";
}
