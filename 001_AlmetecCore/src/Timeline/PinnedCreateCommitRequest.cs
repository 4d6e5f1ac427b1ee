/*
 * Converts a TimelineCommitRequest into a NativeCreateCommitRequest whose byte slices and array
 * pointers all refer to managed buffers pinned by this object. Each string is pinned as UTF-8, and
 * each new object is pinned together with its nested buffers. The resulting native structs and
 * slices are then copied into pinned arrays, so native code can walk them by pointer and length.
 * Native is valid only until Dispose frees the pins, so the native call has to finish before
 * disposal.
 */
namespace Almetec.Core.Timeline;

/// <summary>
/// Pins all transient buffers referenced by a native commit request.
/// </summary>
internal sealed class PinnedCreateCommitRequest : IDisposable
{
    private readonly PinnedUtf8String _branchUuid;
    private readonly PinnedUtf8String? _expectedHead;
    private readonly PinnedUtf8String? _message;
    private readonly PinnedUtf8String? _description;
    private readonly PinnedUtf8String? _turnId;
    private readonly PinnedUtf8String? _stepId;
    private readonly PinnedUtf8String? _conversationId;
    /// <summary>
    /// These holders keep the buffers behind each NativeNewObject pinned, because the pinned struct
    /// array below only holds copies of their slices.
    /// </summary>
    private readonly List<PinnedNativeNewObject> _newObjects = new();
    private readonly List<PinnedUtf8String> _reusedObjectUuids = new();
    private readonly PinnedArray<NativeNewObject> _nativeNewObjects;
    private readonly PinnedArray<NativeByteSlice> _nativeReusedObjectUuids;
    private readonly PinnedUtf8String? _containerFormat;
    private readonly PinnedBytes? _containerData;

    public PinnedCreateCommitRequest(TimelineCommitRequest request)
    {
        _branchUuid = new PinnedUtf8String(request.BranchUuid);
        // An absent optional string stays null here and later becomes an Empty slice with a zero
        // Has flag. An empty string instead gets an Empty slice with Has set to 1, so native code
        // can tell the two apart.
        _expectedHead = PinOptional(request.ExpectedHead);
        _message = PinOptional(request.Message);
        _description = PinOptional(request.Description);
        _turnId = PinOptional(request.TurnId);
        _stepId = PinOptional(request.StepId);
        _conversationId = PinOptional(request.ConversationId);
        foreach (var value in request.NewObjects)
        {
            _newObjects.Add(new PinnedNativeNewObject(value));
        }

        foreach (var value in request.ReusedObjectUuids)
        {
            _reusedObjectUuids.Add(new PinnedUtf8String(value));
        }

        // This is built after the per-item loops because it reads Native and Slice from items that
        // are already pinned. With no items nothing is pinned, and the pointer and length are both
        // zero.
        _nativeNewObjects = new PinnedArray<NativeNewObject>(
            _newObjects.Select(static item => item.Native).ToArray());
        _nativeReusedObjectUuids = new PinnedArray<NativeByteSlice>(
            _reusedObjectUuids.Select(static item => item.Slice).ToArray());
        // Format and data are pinned only as a pair. Without a container both fields are Empty and
        // HasContainer is 0.
        if (request.Container is not null)
        {
            _containerFormat = new PinnedUtf8String(request.Container.Format);
            _containerData = new PinnedBytes(request.Container.Data);
        }

        Native = new NativeCreateCommitRequest
        {
            BranchUuid = _branchUuid.Slice,
            ExpectedHead = _expectedHead?.Slice ?? NativeByteSlice.Empty,
            HasExpectedHead = HasValue(_expectedHead),
            Tier = (int)request.Tier,
            Message = _message?.Slice ?? NativeByteSlice.Empty,
            HasMessage = HasValue(_message),
            Description = _description?.Slice ?? NativeByteSlice.Empty,
            HasDescription = HasValue(_description),
            TurnId = _turnId?.Slice ?? NativeByteSlice.Empty,
            HasTurnId = HasValue(_turnId),
            StepId = _stepId?.Slice ?? NativeByteSlice.Empty,
            HasStepId = HasValue(_stepId),
            ConversationId = _conversationId?.Slice ?? NativeByteSlice.Empty,
            HasConversationId = HasValue(_conversationId),
            NewObjects = _nativeNewObjects.Pointer,
            NewObjectsLength = _nativeNewObjects.Length,
            ReusedObjectUuids = _nativeReusedObjectUuids.Pointer,
            ReusedObjectUuidsLength = _nativeReusedObjectUuids.Length,
            ContainerFormat = _containerFormat?.Slice ?? NativeByteSlice.Empty,
            ContainerData = _containerData?.Slice ?? NativeByteSlice.Empty,
            HasContainer = (byte)(request.Container is null ? 0 : 1)
        };
    }

    public NativeCreateCommitRequest Native { get; }

    /// <summary>
    /// The outer pointer arrays are freed before the strings and objects their slices point into,
    /// roughly the reverse of the order they were created.
    /// </summary>
    public void Dispose()
    {
        _containerData?.Dispose();
        _containerFormat?.Dispose();
        _nativeReusedObjectUuids.Dispose();
        _nativeNewObjects.Dispose();
        foreach (var value in _reusedObjectUuids)
        {
            value.Dispose();
        }

        foreach (var value in _newObjects)
        {
            value.Dispose();
        }

        _conversationId?.Dispose();
        _stepId?.Dispose();
        _turnId?.Dispose();
        _description?.Dispose();
        _message?.Dispose();
        _expectedHead?.Dispose();
        _branchUuid.Dispose();
    }

    private static PinnedUtf8String? PinOptional(string? value) =>
        value is null ? null : new PinnedUtf8String(value);

    private static byte HasValue(PinnedUtf8String? value) =>
        (byte)(value is null ? 0 : 1);
}
