/*
 * Turns native timeline structs into managed records and releases native memory. The To* methods
 * copy fields through TimelineNativeBuffers and free nothing, so whoever holds a single native
 * record still calls the matching Free* method. The Take* methods walk a native array element by
 * element and free the whole list in a finally block, even when the list is empty or conversion
 * throws. Every Free* method turns a non-Ok code into a TimelineNativeException carrying the
 * native last-error text, read through a helper that does not throw.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

internal static class TimelineNativeRecords
{
    /// <summary>
    /// HeadUuid is decoded only when HasHead is nonzero, so a branch without a head gets null
    /// rather than whatever the buffer holds.
    /// </summary>
    public static TimelineBranch ToBranch(NativeBranchListRecord record)
    {
        return new TimelineBranch(
            TimelineNativeBuffers.ToUtf8String(record.BranchUuid),
            TimelineNativeBuffers.ToUtf8String(record.Name),
            OptionalString(record.HeadUuid, record.HasHead));
    }

    /// <summary>
    /// Takes ownership of the list: the finally block releases it on every path, so the caller must
    /// not free it again.
    /// </summary>
    public static IReadOnlyList<TimelineBranch> TakeBranchRecordList(NativeBranchListRecordList list)
    {
        try
        {
            // A Length above int.MaxValue throws OverflowException here, and the finally block
            // still frees the list.
            var count = checked((int)list.Length);
            // An empty list never touches Records, so a null pointer with length zero is accepted.
            if (count == 0)
            {
                return Array.Empty<TimelineBranch>();
            }

            // Nonzero length with a null pointer throws rather than reading address zero; the list
            // is still freed.
            if (list.Records == nint.Zero)
            {
                throw new InvalidOperationException(
                    "Native branch list record list has a non-zero length and null records pointer.");
            }

            var branches = new TimelineBranch[count];
            // The stride is the managed marshalled size, with elements taken to sit back to back;
            // if that size were 40, element 2 would start at Records + 80.
            var recordSize = Marshal.SizeOf<NativeBranchListRecord>();

            for (var index = 0; index < count; index += 1)
            {
                var recordPointer = nint.Add(list.Records, index * recordSize);
                // PtrToStructure copies the struct and ToBranch builds managed strings, so nothing
                // in the result points into the list once it is freed.
                var record = Marshal.PtrToStructure<NativeBranchListRecord>(recordPointer);
                branches[index] = ToBranch(record);
            }

            return branches;
        }
        finally
        {
            // If the try block threw and this free also throws, the free's exception replaces the
            // earlier one.
            FreeBranchRecordList(list);
        }
    }

    public static TimelineObjectRecord ToObjectRecord(NativeObjectRecord record)
    {
        return new TimelineObjectRecord(
            TimelineNativeBuffers.ToUtf8String(record.ObjectUuid),
            TimelineNativeBuffers.ToUtf8String(record.IdentityId),
            TimelineNativeBuffers.ToUtf8String(record.Format),
            TimelineNativeBuffers.ToByteArray(record.Payload));
    }

    /// <summary>
    /// Same contract as TakeBranchRecordList; each payload becomes a managed byte array before the
    /// list is released.
    /// </summary>
    public static IReadOnlyList<TimelineObjectRecord> TakeObjectRecordList(
        NativeObjectRecordList list)
    {
        try
        {
            var count = checked((int)list.Length);
            if (count == 0)
            {
                return Array.Empty<TimelineObjectRecord>();
            }

            if (list.Records == nint.Zero)
            {
                throw new InvalidOperationException(
                    "Native object record list has a non-zero length and null records pointer.");
            }

            var records = new TimelineObjectRecord[count];
            var recordSize = Marshal.SizeOf<NativeObjectRecord>();

            for (var index = 0; index < count; index += 1)
            {
                var recordPointer = nint.Add(list.Records, index * recordSize);
                var record = Marshal.PtrToStructure<NativeObjectRecord>(recordPointer);
                records[index] = ToObjectRecord(record);
            }

            return records;
        }
        finally
        {
            FreeObjectRecordList(list);
        }
    }

    /// <summary>
    /// Copies the data into a managed array; the native record stays allocated until
    /// FreeContainerRecord.
    /// </summary>
    public static TimelineContainerRecord ToContainerRecord(NativeContainerRecord record)
    {
        return new TimelineContainerRecord(
            TimelineNativeBuffers.ToUtf8String(record.ContainerUuid),
            TimelineNativeBuffers.ToUtf8String(record.CommitUuid),
            TimelineNativeBuffers.ToUtf8String(record.Format),
            TimelineNativeBuffers.ToByteArray(record.Data));
    }

    /// <summary>
    /// Tier is cast straight to TimelineTier, so a native value outside the declared members still
    /// converts. CreatedAt text that DateTimeOffset.Parse rejects under the invariant culture
    /// throws FormatException.
    /// </summary>
    public static TimelineCommitRecord ToCommitRecord(NativeCommitRecord record)
    {
        return new TimelineCommitRecord(
            TimelineNativeBuffers.ToUtf8String(record.Uuid),
            TimelineNativeBuffers.ToUtf8String(record.RepositoryUuid),
            TimelineNativeBuffers.ToUtf8String(record.BranchUuid),
            OptionalString(record.PrevUuid, record.HasPrevUuid),
            (TimelineTier)record.Tier,
            OptionalString(record.Message, record.HasMessage),
            OptionalString(record.Description, record.HasDescription),
            OptionalString(record.TurnId, record.HasTurnId),
            OptionalString(record.StepId, record.HasStepId),
            OptionalString(record.ConversationId, record.HasConversationId),
            DateTimeOffset.Parse(
                TimelineNativeBuffers.ToUtf8String(record.CreatedAt),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// One CreatedAt that fails to parse aborts the whole list, which the finally block still
    /// frees.
    /// </summary>
    public static IReadOnlyList<TimelineCommitRecord> TakeCommitRecordList(NativeCommitRecordList list)
    {
        try
        {
            var count = checked((int)list.Length);
            if (count == 0)
            {
                return Array.Empty<TimelineCommitRecord>();
            }

            if (list.Records == nint.Zero)
            {
                throw new InvalidOperationException(
                    "Native commit record list has a non-zero length and null records pointer.");
            }

            var records = new TimelineCommitRecord[count];
            var recordSize = Marshal.SizeOf<NativeCommitRecord>();

            for (var index = 0; index < count; index += 1)
            {
                var recordPointer = nint.Add(list.Records, index * recordSize);
                var record = Marshal.PtrToStructure<NativeCommitRecord>(recordPointer);
                records[index] = ToCommitRecord(record);
            }

            return records;
        }
        finally
        {
            FreeCommitRecordList(list);
        }
    }

    /// <summary>
    /// Checked casts make a count above int.MaxValue throw OverflowException instead of wrapping to
    /// a negative number.
    /// </summary>
    public static TimelineGcReport ToGcReport(NativeGcReport report)
    {
        return new TimelineGcReport(
            checked((int)report.DeletedCheckpoints),
            checked((int)report.DeletedObjects),
            checked((int)report.RewoundBranches));
    }

    public static TimelineDeleteCommitsReport ToDeleteCommitsReport(NativeDeleteCommitsReport report)
    {
        return new TimelineDeleteCommitsReport(
            checked((int)report.DeletedCommits),
            checked((int)report.DeletedObjects),
            checked((int)report.DeletedContainers),
            checked((int)report.Skipped));
    }

    /// <summary>
    /// Byte totals pass through at their native width, while the counts are narrowed with checked
    /// casts.
    /// </summary>
    public static TimelineRepositoryStats ToRepositoryStats(NativeRepositoryStats stats)
    {
        return new TimelineRepositoryStats(
            stats.ObjectBytes,
            stats.ContainerBytes,
            stats.TotalBytes,
            checked((int)stats.Commits),
            checked((int)stats.Checkpoints),
            checked((int)stats.Objects),
            checked((int)stats.Containers));
    }

    /// <summary>
    /// Frees one NativeBranchListRecord, such as the one BranchCreate returns; the message is
    /// fetched without throwing, so reporting cannot mask the original code.
    /// </summary>
    public static void FreeBranchRecord(NativeBranchListRecord record)
    {
        var code = TimelineNativeMethods.BranchListRecordFree(record);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    /// <summary>
    /// Called from TakeBranchRecordList's finally, so a failure here surfaces as
    /// TimelineNativeException even after a successful conversion.
    /// </summary>
    public static void FreeBranchRecordList(NativeBranchListRecordList list)
    {
        var code = TimelineNativeMethods.BranchRecordListFree(list);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    public static void FreeObjectRecord(NativeObjectRecord record)
    {
        var code = TimelineNativeMethods.ObjectRecordFree(record);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    public static void FreeObjectRecordList(NativeObjectRecordList list)
    {
        var code = TimelineNativeMethods.ObjectRecordListFree(list);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    public static void FreeContainerRecord(NativeContainerRecord record)
    {
        var code = TimelineNativeMethods.ContainerRecordFree(record);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    public static void FreeCommitRecord(NativeCommitRecord record)
    {
        var code = TimelineNativeMethods.CommitRecordFree(record);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    public static void FreeCommitRecordList(NativeCommitRecordList list)
    {
        var code = TimelineNativeMethods.CommitRecordListFree(list);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(
                code,
                TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
        }
    }

    /// <summary>
    /// Any nonzero flag, not only 1, counts as present; a zero flag yields null without reading the
    /// buffer.
    /// </summary>
    private static string? OptionalString(NativeByteBuffer buffer, byte hasValue)
    {
        return hasValue == 0 ? null : TimelineNativeBuffers.ToUtf8String(buffer);
    }
}
