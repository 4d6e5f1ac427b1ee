/*
 * Declares the P/Invoke surface of the almetec_timeline native library, all Cdecl with exact
 * entry-point names. The sizeof entry points take nothing and return a nuint. Every other call
 * returns a TimelineNativeErrorCode and hands results back through out parameters, so that code is
 * the only sign of whether the outputs can be read. A store handle from one of the open calls is a
 * plain 64-bit value passed to later calls until StoreFree. Returned records, lists and buffers
 * each have a matching free entry point, which TimelineNativeRecords calls after copying the data
 * out.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

internal static class TimelineNativeMethods
{
    /// <summary>
    /// As a const this is compiled into each DllImport attribute and into callers, so reading it
    /// does not run the static constructor below.
    /// </summary>
    public const string LibraryName = "almetec_timeline";

    /// <summary>
    /// Each sizeof entry point reports a size from the native side, and its name pairs it with a
    /// managed struct. TimelineNativeRecords steps through native arrays using Marshal.SizeOf of
    /// those managed structs, so a managed layout that disagrees with the native one misreads every
    /// element after the first.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_byte_slice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfByteSlice();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_byte_buffer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfByteBuffer();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_new_object", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfNewObject();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_create_commit_request", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfCreateCommitRequest();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_branch_record", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfBranchRecord();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_branch_list_record", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfBranchListRecord();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_branch_list_record_list", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfBranchListRecordList();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_commit_outcome", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfCommitOutcome();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_object_record", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfObjectRecord();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_object_record_list", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfObjectRecordList();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_container_record", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfContainerRecord();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_commit_record", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfCommitRecord();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_commit_record_list", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfCommitRecordList();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_gc_options", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfGcOptions();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_gc_report", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfGcReport();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_delete_commits_report", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfDeleteCommitsReport();

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_sizeof_repository_stats", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern nuint SizeOfRepositoryStats();

    /// <summary>
    /// The path goes in as a pointer-and-length slice, so the length is exact rather than found by
    /// a terminator. On success handle receives the id that every call taking a ulong handle
    /// expects, and StoreFree releases it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_open_at", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StoreOpenAt(
        NativeByteSlice path,
        out ulong handle);

    /// <summary>
    /// Same handle contract as StoreOpenAt, but keyed by a repository uuid slice instead of a file
    /// path.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_open_for_repository", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StoreOpenForRepository(
        NativeByteSlice uuid,
        out ulong handle);

    /// <summary>
    /// Needs no handle and opens nothing; the path comes back in a NativeByteBuffer, the type
    /// BufferFree accepts.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_path_for_repository", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StorePathForRepository(
        NativeByteSlice uuid,
        out NativeByteBuffer path);

    /// <summary>
    /// Takes no location, so there is no slice to pass; the resulting handle is used and released
    /// like any other store handle.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_open_in_memory", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StoreOpenInMemory(out ulong handle);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_checkpoint", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StoreCheckpoint(ulong handle);

    /// <summary>
    /// Neither import call takes or returns a store handle and both report only a status; this one
    /// has no target path slice, unlike ImportBundleToPath.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_import_bundle", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode ImportBundle(
        NativeByteSlice bundlePath,
        NativeByteSlice newUuid);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_import_bundle_to_path", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode ImportBundleToPath(
        NativeByteSlice bundlePath,
        NativeByteSlice targetPath,
        NativeByteSlice newUuid);

    /// <summary>
    /// Counterpart to the open calls; it takes the handle by value and reports failure only through
    /// its code.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_store_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode StoreFree(ulong handle);

    /// <summary>
    /// The buffer struct is copied into the call, so after freeing, any managed copy still holds
    /// the old pointer.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_buffer_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode BufferFree(NativeByteBuffer buffer);

    /// <summary>
    /// TimelineNativeRecords reaches this through
    /// TimelineNativeBuffers.GetLastErrorMessageWithoutThrow when it builds a
    /// TimelineNativeException, right after the failing free call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_last_error_message", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode LastErrorMessage(out NativeByteBuffer message);

    /// <summary>
    /// Optional inputs travel as a slice plus a byte flag. A byte keeps the flag one byte wide,
    /// whereas a bool parameter would marshal as a four-byte Win32 BOOL by default. The repository
    /// uuid comes back in a buffer whether or not one was supplied.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_repository_open_or_create", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode RepositoryOpenOrCreate(
        ulong handle,
        NativeByteSlice uuid,
        byte hasUuid,
        NativeByteSlice name,
        out NativeByteBuffer repositoryUuid);

    /// <summary>
    /// Fills a NativeBranchRecord, a different struct from the NativeBranchListRecord that
    /// BranchList and BranchCreate produce.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_repository_get_main_branch", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode RepositoryGetMainBranch(
        ulong handle,
        NativeByteSlice repositoryUuid,
        out NativeBranchRecord branch);

    /// <summary>
    /// TimelineNativeRecords.TakeBranchRecordList converts this counted array and then releases it
    /// through BranchRecordListFree.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_branch_list", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode BranchList(
        ulong handle,
        NativeByteSlice repositoryUuid,
        out NativeBranchListRecordList list);

    /// <summary>
    /// The optional starting head uses the same slice-plus-flag pattern; the single record returned
    /// is released with BranchListRecordFree.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_branch_create", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode BranchCreate(
        ulong handle,
        NativeByteSlice repositoryUuid,
        NativeByteSlice name,
        NativeByteSlice fromHeadUuid,
        byte hasFromHead,
        out NativeBranchListRecord branch);

    /// <summary>
    /// Despite the similar names, this frees one NativeBranchListRecord, while BranchRecordListFree
    /// frees a whole NativeBranchListRecordList.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_branch_list_record_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode BranchListRecordFree(NativeBranchListRecord record);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_branch_record_list_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode BranchRecordListFree(NativeBranchListRecordList list);

    /// <summary>
    /// The in modifier passes the request by reference with no copy back, so the native side reads
    /// it through a pointer; the outcome struct is written by the callee.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_create", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitCreate(
        ulong handle,
        in NativeCreateCommitRequest request,
        out NativeCommitOutcome outcome);

    /// <summary>
    /// The returned record is released with ObjectRecordFree, which
    /// TimelineNativeRecords.FreeObjectRecord wraps.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_get_object", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitGetObject(
        ulong handle,
        NativeByteSlice commitUuid,
        NativeByteSlice identityId,
        out NativeObjectRecord record);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_object_record_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode ObjectRecordFree(NativeObjectRecord record);

    /// <summary>
    /// TakeObjectRecordList converts this list and releases it through ObjectRecordListFree.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_list_objects", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitListObjects(
        ulong handle,
        NativeByteSlice commitUuid,
        out NativeObjectRecordList list);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_object_record_list_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode ObjectRecordListFree(NativeObjectRecordList list);

    /// <summary>
    /// The returned record stays allocated until ContainerRecordFree, wrapped by
    /// FreeContainerRecord.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_get_container", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitGetContainer(
        ulong handle,
        NativeByteSlice commitUuid,
        out NativeContainerRecord record);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_container_record_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode ContainerRecordFree(NativeContainerRecord record);

    /// <summary>
    /// Walks one branch, with includeCheckpoints as a byte flag. CommitLog and CommitList return
    /// the same list type, so TakeCommitRecordList serves both.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_log", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitLog(
        ulong handle,
        NativeByteSlice branchUuid,
        byte includeCheckpoints,
        out NativeCommitRecordList list);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_list", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitList(
        ulong handle,
        NativeByteSlice repositoryUuid,
        out NativeCommitRecordList list);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_record_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitRecordFree(NativeCommitRecord record);

    [DllImport(LibraryName, EntryPoint = "xtr_timeline_commit_record_list_free", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CommitRecordListFree(NativeCommitRecordList list);

    /// <summary>
    /// message and turnId are always sent without a flag, while description carries hasDescription.
    /// The single commit record returned is released with CommitRecordFree.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_checkpoint_promote", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode CheckpointPromote(
        ulong handle,
        NativeByteSlice checkpointUuid,
        NativeByteSlice message,
        NativeByteSlice description,
        byte hasDescription,
        NativeByteSlice turnId,
        out NativeCommitRecord commit);

    /// <summary>
    /// Options go in by reference. The report is a plain struct that TimelineNativeRecords converts
    /// by value, and no free entry point takes it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_gc", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode Gc(
        ulong handle,
        NativeByteSlice repositoryUuid,
        in NativeGcOptions options,
        out NativeGcReport report);

    /// <summary>
    /// The uuid list is a raw pointer plus element count rather than a marshalled array. The memory
    /// behind commitUuids must stay valid, and unmoved if it is managed, until the call returns.
    /// Its element layout is set by the caller, not by this declaration.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_delete_commits", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode DeleteCommits(
        ulong handle,
        NativeByteSlice repositoryUuid,
        nint commitUuids,
        nuint commitUuidsLength,
        out NativeDeleteCommitsReport report);

    /// <summary>
    /// Like the GC and delete reports, the stats struct has no free entry point and is converted by
    /// value.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "xtr_timeline_repository_stats", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern TimelineNativeErrorCode RepositoryStats(
        ulong handle,
        NativeByteSlice repositoryUuid,
        out NativeRepositoryStats stats);

    /// <summary>
    /// An explicit static constructor runs before the first call to any extern in this class, so
    /// EnsureResolverRegistered has run by the time the runtime first loads LibraryName.
    /// </summary>
    static TimelineNativeMethods()
    {
        TimelineNativeLibrary.EnsureResolverRegistered();
    }
}
