/*
 * Records for a project's timeline storage figures and a request to clear a repository by its
 * identifier.
 */
namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// The storage size is an unsigned 64-bit count, while the other counts are signed ints.
    /// </summary>
    public sealed record TimelineProjectMaintenanceStatus(
        TimelineDocumentIdentity Document,
        ulong StorageBytes,
        int CommitCount,
        int CheckpointCount,
        int ObjectCount,
        int ContainerCount,
        bool CanClear
    );

    public sealed record TimelineProjectClearRequest(string RepositoryUuid);
}
