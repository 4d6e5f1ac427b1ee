/*
 * Defines the error codes, tier values and sequential-layout structs passed across the native
 * timeline boundary. Request structs such as new objects, commit requests and GC options hold
 * NativeByteSlice fields. Outcome and record structs hold NativeByteBuffer fields, each a pointer
 * with a length and a capacity. Optional values are paired with a byte Has flag, and arrays travel
 * as a pointer plus a nuint length.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

/// <summary>
/// The codes have explicit values grouped as 0 to 5 for argument and lookup errors, 10 to 20 for
/// storage and repository errors, and 100 and 101 for panic and unknown. Renumbering one would
/// change which code an integer maps to.
/// </summary>
public enum TimelineNativeErrorCode
{
    Ok = 0,
    NullArgument = 1,
    InvalidUtf8 = 2,
    InvalidHandle = 3,
    InvalidArgument = 4,
    NotFound = 5,
    Sqlite = 10,
    Io = 11,
    Compression = 12,
    Migration = 13,
    DataLocalDirUnavailable = 14,
    InvalidExpectedHeadRepository = 15,
    InvalidReusedObjectRepository = 16,
    DuplicateIdentity = 17,
    CheckpointNotHead = 18,
    NotCheckpoint = 19,
    MissingGcProtectionFilter = 20,
    Panic = 100,
    Unknown = 101,
}

/// <summary>
/// Checkpoint is 0 and Commit is 1, matching the int type of the Tier fields in the commit request
/// and commit record.
/// </summary>
public enum TimelineTier
{
    Checkpoint = 0,
    Commit = 1,
}

/// <summary>
/// LayoutKind.Sequential makes field order and types the memory layout. Reordering fields or
/// changing their widths would misplace every later field: here a pointer, then a pointer-sized
/// length and capacity.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeByteBuffer
{
    public nint Data;
    public nuint Length;
    public nuint Capacity;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeNewObject
{
    public NativeByteSlice IdentityId;
    public NativeByteSlice Format;
    public NativeByteSlice Payload;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCreateCommitRequest
{
    public NativeByteSlice BranchUuid;
    public NativeByteSlice ExpectedHead;
    /// <summary>
    /// Flags like this are bytes rather than bool because a C# bool in a marshalled struct defaults
    /// to a four-byte Win32 BOOL, which would shift every later field. Here the flag sits after
    /// ExpectedHead, and message, description, turn, step, conversation and container follow the
    /// same pairing.
    /// </summary>
    public byte HasExpectedHead;
    public int Tier;
    public NativeByteSlice Message;
    public byte HasMessage;
    public NativeByteSlice Description;
    public byte HasDescription;
    public NativeByteSlice TurnId;
    public byte HasTurnId;
    public NativeByteSlice StepId;
    public byte HasStepId;
    public NativeByteSlice ConversationId;
    public byte HasConversationId;
    /// <summary>
    /// New objects and reused object UUIDs each travel as a pointer with a separate nuint element
    /// count.
    /// </summary>
    public nint NewObjects;
    public nuint NewObjectsLength;
    public nint ReusedObjectUuids;
    public nuint ReusedObjectUuidsLength;
    public NativeByteSlice ContainerFormat;
    public NativeByteSlice ContainerData;
    public byte HasContainer;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeGcOptions
{
    public nint ProtectConversationIds;
    public nuint ProtectConversationIdsLength;
    public nint ProtectTurnIds;
    public nuint ProtectTurnIdsLength;
    public NativeByteSlice ProtectCreatedAfter;
    public byte HasProtectCreatedAfter;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeGcReport
{
    public nuint DeletedCheckpoints;
    public nuint DeletedObjects;
    public nuint RewoundBranches;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeDeleteCommitsReport
{
    public nuint DeletedCommits;
    public nuint DeletedObjects;
    public nuint DeletedContainers;
    public nuint Skipped;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCommitOutcome
{
    public NativeByteBuffer CommitUuid;
    public NativeByteBuffer BranchUuid;
    public NativeByteBuffer NewBranchUuid;
    public NativeByteBuffer NewBranchName;
    public byte Forked;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeRepositoryStats
{
    /// <summary>
    /// Byte totals are ulong, a fixed 64 bits, while the record counts are nuint, which is
    /// pointer-sized.
    /// </summary>
    public ulong ObjectBytes;
    public ulong ContainerBytes;
    public ulong TotalBytes;
    public nuint Commits;
    public nuint Checkpoints;
    public nuint Objects;
    public nuint Containers;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCommitRecord
{
    public NativeByteBuffer Uuid;
    public NativeByteBuffer RepositoryUuid;
    public NativeByteBuffer BranchUuid;
    public NativeByteBuffer PrevUuid;
    public byte HasPrevUuid;
    public int Tier;
    public NativeByteBuffer Message;
    public byte HasMessage;
    public NativeByteBuffer Description;
    public byte HasDescription;
    public NativeByteBuffer TurnId;
    public byte HasTurnId;
    public NativeByteBuffer StepId;
    public byte HasStepId;
    public NativeByteBuffer ConversationId;
    public byte HasConversationId;
    public NativeByteBuffer CreatedAt;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCommitRecordList
{
    /// <summary>
    /// List structs such as this one pair a pointer with a nuint count; the object and branch lists
    /// use the same two fields.
    /// </summary>
    public nint Records;
    public nuint Length;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeObjectRecord
{
    public NativeByteBuffer ObjectUuid;
    public NativeByteBuffer IdentityId;
    public NativeByteBuffer Format;
    public NativeByteBuffer Payload;
    public byte Found;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeObjectRecordList
{
    public nint Records;
    public nuint Length;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeContainerRecord
{
    public NativeByteBuffer ContainerUuid;
    public NativeByteBuffer CommitUuid;
    public NativeByteBuffer Format;
    public NativeByteBuffer Data;
    public byte Found;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeBranchRecord
{
    public NativeByteBuffer BranchUuid;
    public NativeByteBuffer HeadUuid;
    public byte HasHead;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeBranchListRecord
{
    public NativeByteBuffer BranchUuid;
    public NativeByteBuffer Name;
    public NativeByteBuffer HeadUuid;
    public byte HasHead;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeBranchListRecordList
{
    public nint Records;
    public nuint Length;
}
