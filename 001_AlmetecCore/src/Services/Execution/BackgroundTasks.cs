/*
 * Defines immutable snapshot and result records for background tasks, a thread-safe queue that
 * gathers guidance text for a running task, and event argument types that carry a conversation id
 * with an SSE event or a snapshot list. Guidance is appended under a lock and taken by Consume.
 * DrainForCompletion, Reopen and CloseForTerminal switch whether the queue accepts more guidance.
 */
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

public sealed record BackgroundTaskSnapshot(
    Guid TaskId,
    Guid ConversationId,
    ConversationState SubState,
    string Label,
    BackgroundTaskStatus Status,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string? LastProgressText,
    string? ResultText,
    bool HasCancellationTokenSource,
    BackgroundTaskNotificationState NotificationState,
    BackgroundTaskGuidanceQueue GuidanceQueue,
    LoopConfig ResumeConfig);

public sealed record BackgroundTaskGuidanceResult(
    BackgroundTaskGuidanceDisposition Disposition,
    BackgroundTaskSnapshot Snapshot,
    BackgroundTaskSnapshot? RollbackSnapshot = null);

public sealed class BackgroundTaskGuidanceQueue
{
    private readonly SyncRoot _syncRoot = new();
    private bool _acceptingGuidance = true;
    private string? _pendingGuidance;

    public bool TryEnqueue(string guidance)
    {
        // Null, empty or whitespace guidance is rejected before the lock is taken, so it never
        // joins the pending text.
        if (string.IsNullOrWhiteSpace(guidance)) return false;

        lock (_syncRoot)
        {
            if (!_acceptingGuidance) return false;

            // Successive guidance is joined with newlines until consumed, so "a" then "b" yields
            // "a\nb".
            _pendingGuidance = string.IsNullOrEmpty(_pendingGuidance)
                ? guidance
                : _pendingGuidance + "\n" + guidance;
            return true;
        }
    }

    public void Reopen()
    {
        lock (_syncRoot)
        {
            _acceptingGuidance = true;
        }
    }

    public string? Consume()
    {
        lock (_syncRoot)
        {
            var value = _pendingGuidance;
            _pendingGuidance = null;
            return value;
        }
    }

    public string? DrainForCompletion()
    {
        lock (_syncRoot)
        {
            var value = _pendingGuidance;
            _pendingGuidance = null;
            // The queue keeps accepting only if real guidance was pending at completion. An empty
            // drain closes it until Reopen is called.
            _acceptingGuidance = !string.IsNullOrWhiteSpace(value);
            return value;
        }
    }

    public void CloseForTerminal()
    {
        lock (_syncRoot)
        {
            // Pending text is dropped rather than returned, and later TryEnqueue calls fail.
            _pendingGuidance = null;
            _acceptingGuidance = false;
        }
    }

    /// <summary>
    /// The lock object is of a private type, so no outside code can hold a reference to it.
    /// </summary>
    private sealed class SyncRoot
    {
    }
}

public sealed class BackgroundTaskNotificationQueuedEventArgs(Guid conversationId) : EventArgs
{
    public Guid ConversationId { get; } = conversationId;
}

public sealed class BackgroundTaskSseEventArgs(Guid taskId, Guid conversationId, SSEEvent evt) : EventArgs
{
    public Guid TaskId { get; } = taskId;
    public Guid ConversationId { get; } = conversationId;
    public SSEEvent Event { get; } = evt;
}

public sealed class BackgroundTaskSnapshotsChangedEventArgs(
    Guid conversationId,
    IReadOnlyList<BackgroundTaskSnapshot> snapshots) : EventArgs
{
    public Guid ConversationId { get; } = conversationId;
    public IReadOnlyList<BackgroundTaskSnapshot> Snapshots { get; } = snapshots;
}
