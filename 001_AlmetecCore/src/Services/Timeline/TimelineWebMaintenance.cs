/*
 * Repository storage summary, clear permission, commit count, and legacy global store size and
 * delete status.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineWebMaintenance(
    string RepositoryUuid,
    string StorageText,
    bool CanClear,
    int CommitCount,
    bool CanDeleteLegacyGlobalStore,
    string LegacyGlobalStorageText);
