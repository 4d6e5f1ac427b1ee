/*
 * A managed front for a native timeline store, where each instance owns one non-zero native
 * handle. Most instance methods pin their string arguments and call a native function with that
 * handle. They pass its result to TimelineNativeException.ThrowIfFailed and then convert the
 * native output into managed records. Where native buffers or records are freed here, that happens
 * in finally blocks after conversion, so they are released even if conversion throws. Static
 * members open stores, resolve and export repository files, and import bundles without an
 * instance, and Dispose releases the handle through SafeTimelineStoreHandle.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Almetec.Core.Timeline;

public sealed class TimelineStore : IDisposable
{
    /// <summary>
    /// GetMainBranch labels its result with this fixed name rather than reading a name from the
    /// native record.
    /// </summary>
    private const string MainBranchName = "main";

    private readonly SafeTimelineStoreHandle _handle;

    private TimelineStore(ulong handle)
    {
        // Zero is rejected, so an instance always wraps a handle; each factory passes the handle
        // its native open call produced.
        if (handle == 0)
        {
            throw new ArgumentException("Timeline store handle must be non-zero.", nameof(handle));
        }

        _handle = new SafeTimelineStoreHandle(handle);
    }

    public static TimelineStore OpenAt(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The using keeps the pinned path alive until after the native call returns and disposes
        // it when the method ends.
        using var pinnedPath = new PinnedUtf8String(path);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.StoreOpenAt(pinnedPath.Slice, out var handle));
        return new TimelineStore(handle);
    }

    /// <summary>
    /// Opens by repository uuid. GetRepositoryPath resolves the same uuid to the store's file path.
    /// </summary>
    public static TimelineStore OpenForRepository(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedUuid = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(
            TimelineNativeMethods.StoreOpenForRepository(pinnedUuid.Slice, out var handle));
        return new TimelineStore(handle);
    }

    public static string GetRepositoryPath(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedUuid = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(
            TimelineNativeMethods.StorePathForRepository(pinnedUuid.Slice, out var buffer));
        // The path comes back in a native buffer that TakeUtf8String turns into the returned
        // string.
        return TimelineNativeBuffers.TakeUtf8String(buffer);
    }

    public static void ExportRepository(string repositoryUuid, string bundlePath)
    {
        EnsureNotWhiteSpace(repositoryUuid, nameof(repositoryUuid));
        EnsureNotWhiteSpace(bundlePath, nameof(bundlePath));

        // Existence is checked before the store is opened, so a missing repository surfaces as a
        // FileNotFoundException naming the expected path.
        string sourcePath = GetRepositoryPath(repositoryUuid);
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Timeline repository store file is missing.", sourcePath);
        }

        // Checkpoint runs and the store is disposed before copying, so the copy is taken after the
        // checkpoint and without this method holding the store open.
        using (TimelineStore store = OpenForRepository(repositoryUuid))
        {
            store.Checkpoint();
        }

        CopyBundleFile(sourcePath, bundlePath);
    }

    /// <summary>
    /// Unlike export, import is a single native call given the bundle path and the new repository
    /// uuid.
    /// </summary>
    public static void ImportBundle(string bundlePath, string newRepositoryUuid)
    {
        EnsureNotWhiteSpace(bundlePath, nameof(bundlePath));
        EnsureNotWhiteSpace(newRepositoryUuid, nameof(newRepositoryUuid));

        using var pinnedBundlePath = new PinnedUtf8String(bundlePath);
        using var pinnedRepositoryUuid = new PinnedUtf8String(newRepositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.ImportBundle(
            pinnedBundlePath.Slice,
            pinnedRepositoryUuid.Slice));
    }

    /// <summary>
    /// Works like ImportBundle, but the native call also receives an explicit target store path.
    /// </summary>
    internal static void ImportBundleToPath(string bundlePath, string targetPath, string newRepositoryUuid)
    {
        EnsureNotWhiteSpace(bundlePath, nameof(bundlePath));
        EnsureNotWhiteSpace(targetPath, nameof(targetPath));
        EnsureNotWhiteSpace(newRepositoryUuid, nameof(newRepositoryUuid));

        using var pinnedBundlePath = new PinnedUtf8String(bundlePath);
        using var pinnedTargetPath = new PinnedUtf8String(targetPath);
        using var pinnedRepositoryUuid = new PinnedUtf8String(newRepositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.ImportBundleToPath(
            pinnedBundlePath.Slice,
            pinnedTargetPath.Slice,
            pinnedRepositoryUuid.Slice));
    }

    private static void CopyBundleFile(string sourcePath, string bundlePath)
    {
        // The bundle path is made absolute first, so a relative name still yields a parent folder
        // to create. An existing bundle file is overwritten.
        string fullBundlePath = Path.GetFullPath(bundlePath);
        string? directory = Path.GetDirectoryName(fullBundlePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(sourcePath, fullBundlePath, overwrite: true);
    }

    private static void EnsureNotWhiteSpace(string value, string parameterName)
    {
        // Null, empty and whitespace-only values all raise ArgumentException, not the
        // ArgumentNullException the instance methods raise for null.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", parameterName);
        }
    }

    public static TimelineStore OpenInMemory()
    {
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.StoreOpenInMemory(out ulong handle));
        return new TimelineStore(handle);
    }

    public void Checkpoint()
    {
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.StoreCheckpoint(NativeHandle));
    }

    public TimelineRepository OpenOrCreateRepository(string? uuid, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        using var pinnedName = new PinnedUtf8String(name);
        // The uuid is optional, so its pin is created inside the try and disposed in finally
        // rather than through using. When uuid is null, an empty slice and a flag byte of 0 are
        // passed; otherwise the slice and a flag of 1 are passed.
        PinnedUtf8String? pinnedUuid = null;
        try
        {
            pinnedUuid = uuid is null ? null : new PinnedUtf8String(uuid);
            TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.RepositoryOpenOrCreate(
                NativeHandle,
                pinnedUuid?.Slice ?? NativeByteSlice.Empty,
                pinnedUuid is null ? (byte)0 : (byte)1,
                pinnedName.Slice,
                out NativeByteBuffer uuidBuffer));
            // The returned TimelineRepository carries the uuid read from the native output buffer,
            // not the uuid argument.
            return new TimelineRepository(TimelineNativeBuffers.TakeUtf8String(uuidBuffer));
        }
        finally
        {
            pinnedUuid?.Dispose();
        }
    }

    public TimelineBranch GetMainBranch(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedUuid = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.RepositoryGetMainBranch(
            NativeHandle,
            pinnedUuid.Slice,
            out NativeBranchRecord record));
        // Both uuid buffers in the record are freed in finally, even when HasHead is 0 and the
        // head is not read.
        try
        {
            return new TimelineBranch(
                TimelineNativeBuffers.ToUtf8String(record.BranchUuid),
                MainBranchName,
                record.HasHead == 0 ? null : TimelineNativeBuffers.ToUtf8String(record.HeadUuid));
        }
        finally
        {
            TimelineNativeBuffers.Free(record.BranchUuid);
            TimelineNativeBuffers.Free(record.HeadUuid);
        }
    }

    public IReadOnlyList<TimelineBranch> ListBranches(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedUuid = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.BranchList(
            NativeHandle,
            pinnedUuid.Slice,
            out NativeBranchListRecordList records));
        // The native list goes whole to TakeBranchRecordList, with no free call here, unlike
        // GetMainBranch.
        return TimelineNativeRecords.TakeBranchRecordList(records);
    }

    public TimelineBranch CreateBranch(string repositoryUuid, string name, string? fromHeadUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        ArgumentNullException.ThrowIfNull(name);
        using var pinnedUuid = new PinnedUtf8String(repositoryUuid);
        using var pinnedName = new PinnedUtf8String(name);
        PinnedUtf8String? pinnedFromHead = null;
        try
        {
            // Same optional-pin pattern as OpenOrCreateRepository: without fromHeadUuid, an empty
            // slice and flag 0 are passed.
            pinnedFromHead = fromHeadUuid is null ? null : new PinnedUtf8String(fromHeadUuid);
            TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.BranchCreate(
                NativeHandle,
                pinnedUuid.Slice,
                pinnedName.Slice,
                pinnedFromHead?.Slice ?? NativeByteSlice.Empty,
                pinnedFromHead is null ? (byte)0 : (byte)1,
                out NativeBranchListRecord record));
            try
            {
                // The record is freed in finally whether or not ToBranch throws.
                return TimelineNativeRecords.ToBranch(record);
            }
            finally
            {
                TimelineNativeRecords.FreeBranchRecord(record);
            }
        }
        finally
        {
            pinnedFromHead?.Dispose();
        }
    }

    public TimelineCommitOutcome CreateCommit(TimelineCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // PinnedCreateCommitRequest wraps the request for the lifetime of the using. Its Native
        // struct is copied to a local so it can be passed by in reference.
        using var pinned = new PinnedCreateCommitRequest(request);
        NativeCreateCommitRequest nativeRequest = pinned.Native;
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitCreate(
            NativeHandle,
            in nativeRequest,
            out NativeCommitOutcome outcome));
        try
        {
            // NewBranchUuid and NewBranchName are read only when Forked is non-zero; otherwise
            // both come back null.
            return new TimelineCommitOutcome(
                TimelineNativeBuffers.ToUtf8String(outcome.CommitUuid),
                TimelineNativeBuffers.ToUtf8String(outcome.BranchUuid),
                outcome.Forked != 0,
                outcome.Forked == 0 ? null : TimelineNativeBuffers.ToUtf8String(outcome.NewBranchUuid),
                outcome.Forked == 0 ? null : TimelineNativeBuffers.ToUtf8String(outcome.NewBranchName));
        }
        finally
        {
            // All four buffers are freed whatever the value of Forked.
            TimelineNativeBuffers.Free(outcome.CommitUuid);
            TimelineNativeBuffers.Free(outcome.BranchUuid);
            TimelineNativeBuffers.Free(outcome.NewBranchUuid);
            TimelineNativeBuffers.Free(outcome.NewBranchName);
        }
    }

    public TimelineObjectRecord? GetObject(string commitUuid, string identityId)
    {
        ArgumentNullException.ThrowIfNull(commitUuid);
        ArgumentNullException.ThrowIfNull(identityId);
        using var pinnedCommit = new PinnedUtf8String(commitUuid);
        using var pinnedIdentity = new PinnedUtf8String(identityId);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitGetObject(
            NativeHandle,
            pinnedCommit.Slice,
            pinnedIdentity.Slice,
            out NativeObjectRecord record));
        // A not-found record returns null before the try, so FreeObjectRecord runs only for found
        // records.
        if (record.Found == 0)
        {
            return null;
        }

        try
        {
            return TimelineNativeRecords.ToObjectRecord(record);
        }
        finally
        {
            TimelineNativeRecords.FreeObjectRecord(record);
        }
    }

    public IReadOnlyList<TimelineObjectRecord> GetObjectsForCommit(string commitUuid)
    {
        ArgumentNullException.ThrowIfNull(commitUuid);
        using var pinnedCommit = new PinnedUtf8String(commitUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitListObjects(
            NativeHandle,
            pinnedCommit.Slice,
            out NativeObjectRecordList records));
        return TimelineNativeRecords.TakeObjectRecordList(records);
    }

    public TimelineContainerRecord? GetContainer(string commitUuid)
    {
        ArgumentNullException.ThrowIfNull(commitUuid);
        using var pinnedCommit = new PinnedUtf8String(commitUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitGetContainer(
            NativeHandle,
            pinnedCommit.Slice,
            out NativeContainerRecord record));
        // As in GetObject, nothing is freed when Found is 0.
        if (record.Found == 0)
        {
            return null;
        }

        try
        {
            return TimelineNativeRecords.ToContainerRecord(record);
        }
        finally
        {
            TimelineNativeRecords.FreeContainerRecord(record);
        }
    }

    public IReadOnlyList<TimelineCommitRecord> Log(string branchUuid, bool includeCheckpoints)
    {
        ArgumentNullException.ThrowIfNull(branchUuid);
        using var pinnedBranch = new PinnedUtf8String(branchUuid);
        // includeCheckpoints is sent as a byte, 1 for true and 0 for false.
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitLog(
            NativeHandle,
            pinnedBranch.Slice,
            includeCheckpoints ? (byte)1 : (byte)0,
            out NativeCommitRecordList records));
        return TimelineNativeRecords.TakeCommitRecordList(records);
    }

    /// <summary>
    /// Lists commits by repository rather than by one branch, and has no checkpoint flag, unlike
    /// Log.
    /// </summary>
    public IReadOnlyList<TimelineCommitRecord> ListCommits(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedRepository = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CommitList(
            NativeHandle,
            pinnedRepository.Slice,
            out NativeCommitRecordList records));
        return TimelineNativeRecords.TakeCommitRecordList(records);
    }

    public TimelineCommitRecord PromoteCheckpoint(
        string checkpointUuid,
        string message,
        string? description,
        string turnId)
    {
        ArgumentNullException.ThrowIfNull(checkpointUuid);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(turnId);
        using var pinnedCheckpoint = new PinnedUtf8String(checkpointUuid);
        using var pinnedMessage = new PinnedUtf8String(message);
        using var pinnedTurn = new PinnedUtf8String(turnId);
        // description is the only optional input. It is pinned inside the try, and when it is null
        // an empty slice and flag 0 are passed.
        PinnedUtf8String? pinnedDescription = null;
        try
        {
            pinnedDescription = description is null ? null : new PinnedUtf8String(description);
            TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.CheckpointPromote(
                NativeHandle,
                pinnedCheckpoint.Slice,
                pinnedMessage.Slice,
                pinnedDescription?.Slice ?? NativeByteSlice.Empty,
                pinnedDescription is null ? (byte)0 : (byte)1,
                pinnedTurn.Slice,
                out NativeCommitRecord record));
            try
            {
                return TimelineNativeRecords.ToCommitRecord(record);
            }
            finally
            {
                TimelineNativeRecords.FreeCommitRecord(record);
            }
        }
        finally
        {
            pinnedDescription?.Dispose();
        }
    }

    public TimelineGcReport Gc(string repositoryUuid, TimelineGcOptions options)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        ArgumentNullException.ThrowIfNull(options);
        using var pinnedRepository = new PinnedUtf8String(repositoryUuid);
        // The options are pinned for the call and copied into a local struct passed by in
        // reference, as CreateCommit does.
        using var pinnedOptions = new PinnedGcOptions(options);
        NativeGcOptions nativeOptions = pinnedOptions.Native;
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.Gc(
            NativeHandle,
            pinnedRepository.Slice,
            in nativeOptions,
            out NativeGcReport report));
        return TimelineNativeRecords.ToGcReport(report);
    }

    public TimelineDeleteCommitsReport DeleteCommits(
        string repositoryUuid,
        IReadOnlyList<string> commitUuids)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        ArgumentNullException.ThrowIfNull(commitUuids);
        using var pinnedRepository = new PinnedUtf8String(repositoryUuid);
        // The uuid list is pinned as one array, whose pointer and length are passed to the native
        // call.
        using var pinnedCommitUuids = new PinnedUtf8StringArray(commitUuids);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.DeleteCommits(
            NativeHandle,
            pinnedRepository.Slice,
            pinnedCommitUuids.Pointer,
            pinnedCommitUuids.Length,
            out NativeDeleteCommitsReport report));
        return TimelineNativeRecords.ToDeleteCommitsReport(report);
    }

    public TimelineRepositoryStats GetRepositoryStats(string repositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(repositoryUuid);
        using var pinnedRepository = new PinnedUtf8String(repositoryUuid);
        TimelineNativeException.ThrowIfFailed(TimelineNativeMethods.RepositoryStats(
            NativeHandle,
            pinnedRepository.Slice,
            out NativeRepositoryStats stats));
        return TimelineNativeRecords.ToRepositoryStats(stats);
    }

    public void Dispose()
    {
        // Disposes the handle wrapper, which owns the native store.
        _handle.Dispose();
    }

    /// <summary>
    /// Raw handle value passed as the first argument to every instance-level native call.
    /// </summary>
    private ulong NativeHandle => _handle.RawHandle;
}
