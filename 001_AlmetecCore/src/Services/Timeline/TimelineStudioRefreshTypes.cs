/*
 * Records for refreshing a timeline view: one request, and one result combining status, branches,
 * log and diffs.
 */
namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// Record equality compares the list reference, not the cached identifiers inside it.
    /// </summary>
    public sealed record TimelineRefreshSnapshotRequest(
        TimelineLogRequest LogRequest,
        IReadOnlyList<string> CachedCommitUuids
    );

    public sealed record TimelineRefreshSnapshotResult(
        TimelineProjectMaintenanceStatus MaintenanceStatus,
        TimelineListBranchesResult Branches,
        TimelineLogResult Log,
        IReadOnlyList<TimelineDiffResult> Diffs
    );
}
