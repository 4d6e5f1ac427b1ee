/*
 * Measures, deletes and reports on timeline stores kept as SQLite files, either one per repository
 * under paths from TimelineRepositoryStorePaths or a single legacy global store. Every size and
 * delete goes through the same expansion of a store path into the main file plus its -wal and -shm
 * companions, and missing files are skipped. RunWithRepositoryStoreDeleteOnFailure wraps an
 * operation that builds a store, so a failure removes its files and is rethrown as an
 * InvalidOperationException carrying the original error. The report helpers only repackage counts
 * and identities and touch no files.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineLegacyGlobalStoreStatus(string Path, ulong StorageBytes, bool Exists)
{
    public static TimelineLegacyGlobalStoreStatus Missing(string path) => new(path, 0, false);
}

public static class TimelineFileStoreMaintenance
{
    public static ulong GetRepositoryStoreBytes(string repositoryUuid)
        => GetStoreBytes(TimelineRepositoryStorePaths.GetRepositoryStorePath(repositoryUuid));

    public static TimelineRepositoryClearReport CreateClearReport(TimelineRepositoryStats stats, int branchCount)
    {
        ArgumentNullException.ThrowIfNull(stats);
        if (branchCount < 0) throw new ArgumentOutOfRangeException(nameof(branchCount));
        // The report copies commit, checkpoint, object and container counts from the stats and
        // adds the caller's branch count, which must not be negative.
        return new TimelineRepositoryClearReport(stats.Commits, stats.Checkpoints, stats.Objects, stats.Containers, branchCount);
    }

    public static TimelineProjectMaintenanceStatus CreateClearedStatus(TimelineDocumentIdentity document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The record copy clears only RepositoryUuid and keeps the rest of the document identity,
        // while every count becomes zero and the final flag false.
        return new TimelineProjectMaintenanceStatus(document with { RepositoryUuid = string.Empty }, 0, 0, 0, 0, 0, false);
    }

    public static void DeleteRepositoryStore(string repositoryUuid)
        => DeleteStoreFiles(TimelineRepositoryStorePaths.GetRepositoryStorePath(repositoryUuid));

    public static TimelineLegacyGlobalStoreStatus GetLegacyGlobalStoreStatus()
        => GetLegacyGlobalStoreStatus(TimelineRepositoryStorePaths.GetLegacyGlobalStorePath());

    public static void DeleteLegacyGlobalStore()
        => DeleteStoreFiles(TimelineRepositoryStorePaths.GetLegacyGlobalStorePath());

    public static T RunWithRepositoryStoreDeleteOnFailure<T>(string repositoryUuid, Func<T> operation)
    {
        EnsureNotWhiteSpace(repositoryUuid, nameof(repositoryUuid));
        return RunWithStoreDeleteOnFailure(TimelineRepositoryStorePaths.GetRepositoryStorePath(repositoryUuid), operation);
    }

    internal static T RunWithStoreDeleteOnFailure<T>(string storePath, Func<T> operation)
    {
        EnsureNotWhiteSpace(storePath, nameof(storePath));
        ArgumentNullException.ThrowIfNull(operation);
        try
        {
            return operation();
        }
        catch (Exception exception)
        {
            // The files are deleted before the error is wrapped; if the delete itself throws, that
            // exception propagates instead of the wrapped one.
            DeleteStoreFiles(storePath);
            throw new InvalidOperationException(
                "Timeline import failed after creating the imported store. The imported store was removed.",
                exception);
        }
    }

    internal static ulong GetRepositoryStoreBytes(string dataLocalDirectory, string repositoryUuid)
        => GetStoreBytes(TimelineRepositoryStorePaths.GetRepositoryStorePath(dataLocalDirectory, repositoryUuid));

    internal static void DeleteRepositoryStore(string dataLocalDirectory, string repositoryUuid)
        => DeleteStoreFiles(TimelineRepositoryStorePaths.GetRepositoryStorePath(dataLocalDirectory, repositoryUuid));

    internal static TimelineLegacyGlobalStoreStatus GetLegacyGlobalStoreStatus(string legacyGlobalStorePath)
    {
        // Existence is checked only on the main file, so a missing main file reports zero bytes
        // and false even if -wal or -shm files remain.
        if (!File.Exists(legacyGlobalStorePath)) return TimelineLegacyGlobalStoreStatus.Missing(legacyGlobalStorePath);
        return new TimelineLegacyGlobalStoreStatus(legacyGlobalStorePath, GetStoreBytes(legacyGlobalStorePath), true);
    }

    internal static void DeleteStoreFiles(string storePath)
    {
        EnsureNotWhiteSpace(storePath, nameof(storePath));
        foreach (var path in EnumerateSqliteStoreFiles(storePath))
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }

    internal static ulong GetStoreBytes(string storePath)
    {
        EnsureNotWhiteSpace(storePath, nameof(storePath));
        ulong bytes = 0;
        foreach (var path in EnumerateSqliteStoreFiles(storePath))
        {
            // Missing files add nothing, so a store with no files at all reports zero bytes.
            if (!File.Exists(path)) continue;
            bytes += checked((ulong)new FileInfo(path).Length);
        }
        return bytes;
    }

    private static void EnsureNotWhiteSpace(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Value cannot be null or whitespace.", parameterName);
    }

    private static IEnumerable<string> EnumerateSqliteStoreFiles(string storePath)
    {
        // SQLite keeps its write-ahead log and shared-memory files beside the main file with these
        // suffixes, so measuring or deleting only the main file would leave them out.
        yield return storePath;
        yield return storePath + "-wal";
        yield return storePath + "-shm";
    }
}
