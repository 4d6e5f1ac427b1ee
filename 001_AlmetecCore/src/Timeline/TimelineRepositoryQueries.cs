/*
 * Immutable result records: repository storage sizes in bytes with item counts, and counts of
 * items removed by a clear.
 */
namespace Almetec.Core.Timeline;

public sealed record TimelineRepositoryStats(
    ulong ObjectBytes,
    ulong ContainerBytes,
    ulong TotalBytes,
    int Commits,
    int Checkpoints,
    int Objects,
    int Containers);

public sealed record TimelineRepositoryClearReport(
    int DeletedCommits,
    int DeletedCheckpoints,
    int DeletedObjects,
    int DeletedContainers,
    int DeletedBranches);
