/*
 * Tracks background tasks per conversation in one lock-guarded dictionary, caps how many may be
 * active at once, and turns terminal outcomes into queued notifications that the conversation
 * later consumes. A task enters as Running through TryRegister, can move to CancellationRequested
 * through TryCancel, and ends through MarkCompleted, MarkFailed, MarkCancelled or
 * UpdateTerminalResult. A Completed task can be reopened by TryBeginResume and then either
 * promoted with TryPromoteResume or restored with RollbackResumeStart. Public methods change state
 * under the lock, then raise events and cancel or dispose token sources after releasing it, so
 * handlers and token callbacks are invoked outside the lock. Subscribers receive snapshot records
 * rather than the private entries.
 */
using Almetec.Core.Enums;
using Almetec.Core.Helpers;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using System.Text.Json;

namespace Almetec.Core.Services.Execution;

public sealed class BackgroundTaskRegistry
{
    /// <summary>
    /// The cap counts the Running, Resuming and CancellationRequested entries of one conversation.
    /// Finished tasks stay in the dictionary but are not counted, so with five running a sixth
    /// registration fails until one of them reaches a terminal status.
    /// </summary>
    private const int MaxConcurrentTasksPerConversation = 5;

    /// <summary>
    /// A private lock object of a private type, so no outside code can lock on it; every read or
    /// write of the two collections below goes through it.
    /// </summary>
    private readonly SyncRoot _syncRoot = new();
    /// <summary>
    /// Entries are keyed by task id. Terminal entries are kept so snapshots and resumes can still
    /// find them; they leave only through PurgeConversation or when a registration with the same id
    /// overwrites them.
    /// </summary>
    private readonly Dictionary<Guid, BackgroundTaskEntry> _tasks = [];
    /// <summary>
    /// Notifications are added when an active task first reaches a terminal status through
    /// MarkTerminal. They are held in insertion order until ConsumeNotifications or
    /// PurgeConversation takes out those of a conversation.
    /// </summary>
    private readonly List<BackgroundTaskNotification> _pendingNotifications = [];

    public event EventHandler<BackgroundTaskNotificationQueuedEventArgs>? NotificationsQueued;
    public event EventHandler<BackgroundTaskSseEventArgs>? SseEventRaised;
    public event EventHandler<BackgroundTaskSnapshotsChangedEventArgs>? TasksChanged;

    /// <summary>
    /// Adds the task as Running unless the conversation is already at the cap, in which case
    /// nothing is stored and false is returned. A missing guidance queue is replaced with a fresh
    /// one, and an existing entry with the same task id is overwritten.
    /// </summary>
    public bool TryRegister(BackgroundTaskRegistration registration)
    {
        lock (_syncRoot)
        {
            if (GetActiveCountUnsafe(registration.ConversationId) >= MaxConcurrentTasksPerConversation)
            {
                return false;
            }

            _tasks[registration.TaskId] = new BackgroundTaskEntry(
                registration.TaskId,
                registration.ConversationId,
                registration.SubState,
                registration.Label,
                registration.CancellationTokenSource,
                registration.GuidanceQueue ?? new BackgroundTaskGuidanceQueue(),
                registration.ResumeConfig,
                DateTimeOffset.UtcNow);
        }

        // Raised after the lock is released, so TasksChanged handlers, which receive a freshly
        // built snapshot list, run without holding it.
        RaiseTasksChanged(registration.ConversationId);
        return true;
    }

    public int GetRunningCount(Guid conversationId)
    {
        lock (_syncRoot)
        {
            return GetActiveCountUnsafe(conversationId);
        }
    }

    public bool HasPendingNotifications(Guid conversationId)
    {
        lock (_syncRoot)
        {
            return _pendingNotifications.Exists(notification => notification.ConversationId == conversationId);
        }
    }

    /// <summary>
    /// Returns this conversation's pending notifications in queue order, removes them from the
    /// queue and marks each task whose entry still exists as Consumed.
    /// </summary>
    public IReadOnlyList<BackgroundTaskNotification> ConsumeNotifications(Guid conversationId)
    {
        IReadOnlyList<BackgroundTaskNotification> notifications;

        lock (_syncRoot)
        {
            notifications = _pendingNotifications
                .Where(notification => notification.ConversationId == conversationId)
                .ToList();
            if (notifications.Count == 0)
            {
                // The early exit skips the RemoveAll and the TasksChanged event when there is
                // nothing to consume.
                return notifications;
            }

            _pendingNotifications.RemoveAll(notification => notification.ConversationId == conversationId);
            foreach (BackgroundTaskNotification notification in notifications)
            {
                if (_tasks.TryGetValue(notification.TaskId, out BackgroundTaskEntry? entry))
                {
                    entry.SetNotificationState(BackgroundTaskNotificationState.Consumed, DateTimeOffset.UtcNow);
                }
            }
        }

        RaiseTasksChanged(conversationId);
        return notifications;
    }

    /// <summary>
    /// Unknown ids return false, and a repeated request returns true without cancelling again. Only
    /// Running or Resuming tasks move to CancellationRequested. The token is cancelled after the
    /// lock is released because Cancel runs registered callbacks synchronously on this thread.
    /// </summary>
    public bool TryCancel(Guid taskId)
    {
        CancellationTokenSource? cancellationTokenSource = null;
        Guid? conversationId = null;

        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry))
            {
                return false;
            }

            if (entry.Status == BackgroundTaskStatus.CancellationRequested)
            {
                return true;
            }

            if (entry.Status is not (BackgroundTaskStatus.Running or BackgroundTaskStatus.Resuming))
            {
                return false;
            }

            entry.SetStatus(BackgroundTaskStatus.CancellationRequested, DateTimeOffset.UtcNow);
            cancellationTokenSource = entry.CancellationTokenSource;
            conversationId = entry.ConversationId;
        }

        // The captured source may be null, or already disposed by a terminal update that ran
        // between the lock release and this call; CancelSafely tolerates both.
        CancelSafely(cancellationTokenSource);
        if (conversationId.HasValue)
        {
            RaiseTasksChanged(conversationId.Value);
        }

        return true;
    }

    /// <summary>
    /// Collects the ids of the conversation's Running or Resuming tasks under the lock, then
    /// cancels each through TryCancel, which rechecks its status. Returns true if at least one call
    /// succeeded and false when there was nothing to cancel.
    /// </summary>
    public bool TryCancelAll(Guid conversationId)
    {
        IReadOnlyList<Guid> taskIds;
        lock (_syncRoot)
        {
            taskIds = _tasks.Values
                .Where(entry => entry.ConversationId == conversationId && entry.Status is BackgroundTaskStatus.Running or BackgroundTaskStatus.Resuming)
                .Select(entry => entry.TaskId)
                .ToList();
        }

        bool cancelled = false;
        foreach (var taskId in taskIds)
        {
            cancelled |= TryCancel(taskId);
        }

        return cancelled;
    }

    /// <summary>
    /// Returns NotFound when the id is unknown or belongs to another conversation, Enqueued or
    /// Completing for a live task, ResumeRequired when a Completed task has been reopened, and
    /// NotResumable otherwise. On ResumeRequired the message itself is not queued; the entry is
    /// already Resuming with the given token source. Later TryPromoteResume or RollbackResumeStart
    /// calls take effect only with that same source.
    /// </summary>
    public BackgroundTaskGuidanceResult TryBeginResume(Guid conversationId, Guid taskId, string message,
        CancellationTokenSource cancellationTokenSource)
    {
        bool resumed = false;
        BackgroundTaskGuidanceResult result;

        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || entry.ConversationId != conversationId)
            {
                return new BackgroundTaskGuidanceResult(BackgroundTaskGuidanceDisposition.NotFound, null, null);
            }

            // Guidance for a live task is queued; Completing means the queue refused it, for example
            // after the task drained it for completion.
            if (entry.Status is BackgroundTaskStatus.Running or BackgroundTaskStatus.Resuming)
            {
                bool enqueued = entry.GuidanceQueue.TryEnqueue(message);
                if (enqueued)
                {
                    entry.RecordProgress("Guidance queued", DateTimeOffset.UtcNow);
                }

                return new BackgroundTaskGuidanceResult(
                    enqueued ? BackgroundTaskGuidanceDisposition.Enqueued : BackgroundTaskGuidanceDisposition.Completing,
                    CreateSnapshotUnsafe(entry),
                    null);
            }

            if (entry.Status == BackgroundTaskStatus.Completed)
            {
                // The Completed entry is not counted as active, but resuming it would make it
                // active. With five other tasks active, the resume is refused and the entry stays
                // Completed.
                if (GetActiveCountUnsafe(conversationId) >= MaxConcurrentTasksPerConversation)
                {
                    return new BackgroundTaskGuidanceResult(
                        BackgroundTaskGuidanceDisposition.NotResumable,
                        CreateSnapshotUnsafe(entry),
                        null);
                }

                // Taken before BeginResume clears the result, completion time and notification
                // state, so a start that cannot proceed can restore them.
                BackgroundTaskSnapshot resumeRollbackSnapshot = CreateSnapshotUnsafe(entry);
                entry.BeginResume(cancellationTokenSource, DateTimeOffset.UtcNow);
                // Reopened so that TryEnqueue can accept guidance again while the resumed task
                // runs.
                entry.GuidanceQueue.Reopen();
                resumed = true;
                result = new BackgroundTaskGuidanceResult(
                    BackgroundTaskGuidanceDisposition.ResumeRequired,
                    CreateSnapshotUnsafe(entry),
                    resumeRollbackSnapshot);
            }
            else
            {
                // Failed, Cancelled and CancellationRequested tasks land here and are not resumed.
                result = new BackgroundTaskGuidanceResult(
                    BackgroundTaskGuidanceDisposition.NotResumable,
                    CreateSnapshotUnsafe(entry),
                    null);
            }
        }

        if (resumed)
        {
            RaiseTasksChanged(conversationId);
        }

        return result;
    }

    /// <summary>
    /// Moves a resumed task from Resuming to Running only if it is still Resuming and still holds
    /// the exact token source passed to TryBeginResume. If a newer resume or a terminal update
    /// happened in between, this returns false and changes nothing.
    /// </summary>
    public bool TryPromoteResume(Guid conversationId, Guid taskId, CancellationTokenSource cancellationTokenSource)
    {
        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || entry.ConversationId != conversationId)
            {
                return false;
            }

            if (entry.Status != BackgroundTaskStatus.Resuming)
            {
                return false;
            }

            if (!ReferenceEquals(entry.CancellationTokenSource, cancellationTokenSource))
            {
                return false;
            }

            entry.SetStatus(BackgroundTaskStatus.Running, DateTimeOffset.UtcNow);
        }

        RaiseTasksChanged(conversationId);
        return true;
    }

    /// <summary>
    /// Puts an entry reopened by TryBeginResume back to Completed, restoring the result, completion
    /// time, notification state and progress text from the snapshot and closing its guidance queue.
    /// It does nothing when the task is gone, no longer active, or holds a different token source,
    /// so it cannot overwrite a later resume or an already recorded result.
    /// </summary>
    public void RollbackResumeStart(Guid conversationId, Guid taskId, CancellationTokenSource cancellationTokenSource,
        BackgroundTaskSnapshot rollbackSnapshot)
    {
        bool stateChanged = false;
        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || entry.ConversationId != conversationId)
            {
                return;
            }

            if (!IsActive(entry.Status))
            {
                return;
            }

            if (!ReferenceEquals(entry.CancellationTokenSource, cancellationTokenSource))
            {
                return;
            }

            entry.RollbackResume(rollbackSnapshot, DateTimeOffset.UtcNow);
            stateChanged = true;
        }

        if (stateChanged)
        {
            RaiseTasksChanged(conversationId);
        }
    }

    /// <summary>
    /// Hands the task's queued guidance to the finishing run while the task is still active. It
    /// returns null for unknown, foreign or already terminal tasks; the content returned is decided
    /// by BackgroundTaskGuidanceQueue.DrainForCompletion.
    /// </summary>
    public string? DrainGuidanceForCompletion(Guid conversationId, Guid taskId)
    {
        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || entry.ConversationId != conversationId)
            {
                return null;
            }

            if (!IsActive(entry.Status))
            {
                return null;
            }

            return entry.GuidanceQueue.DrainForCompletion();
        }
    }

    /// <summary>
    /// Closes the guidance queue of a task in this conversation whatever its status; unknown or
    /// foreign ids are ignored.
    /// </summary>
    public void CloseGuidanceForTerminal(Guid conversationId, Guid taskId)
    {
        lock (_syncRoot)
        {
            if (_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) && entry.ConversationId == conversationId)
            {
                entry.GuidanceQueue.CloseForTerminal();
            }
        }
    }

    /// <summary>
    /// Unlike MarkTerminal, this does not check that the task is still active, does not queue a
    /// notification, and leaves the notification state as it was. The token source is detached
    /// under the lock and disposed afterwards.
    /// </summary>
    public void UpdateTerminalResult(Guid conversationId, Guid taskId, BackgroundTaskStatus status, string resultText)
    {
        CancellationTokenSource? cancellationTokenSource = null;

        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || entry.ConversationId != conversationId)
            {
                return;
            }

            entry.MarkTerminal(status, resultText, DateTimeOffset.UtcNow);
            cancellationTokenSource = entry.CancellationTokenSource;
            entry.CancellationTokenSource = null;
        }

        cancellationTokenSource?.Dispose();
        RaiseTasksChanged(conversationId);
    }

    /// <summary>
    /// MarkCompleted, MarkFailed and MarkCancelled all go through MarkTerminal, so only the first
    /// terminal call for an active task has an effect.
    /// </summary>
    public void MarkCompleted(Guid taskId, string resultText)
    {
        MarkTerminal(taskId, BackgroundTaskStatus.Completed, resultText);
    }

    public void MarkFailed(Guid taskId, string resultText)
    {
        MarkTerminal(taskId, BackgroundTaskStatus.Failed, resultText);
    }

    public void MarkCancelled(Guid taskId, string resultText)
    {
        MarkTerminal(taskId, BackgroundTaskStatus.Cancelled, resultText);
    }

    /// <summary>
    /// Forwards a streamed event to SseEventRaised, tagged with the task's conversation. When the
    /// event carries a progress message, it also stores it and raises TasksChanged. Events for
    /// unknown task ids are dropped without raising anything.
    /// </summary>
    public void PublishSseEvent(Guid taskId, SSEEvent evt)
    {
        BackgroundTaskSseEventArgs? eventArgs = null;
        bool progressUpdated = false;

        lock (_syncRoot)
        {
            if (_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry))
            {
                string? progress = ExtractProgressMessage(evt);
                if (progress != null)
                {
                    entry.RecordProgress(progress, DateTimeOffset.UtcNow);
                    progressUpdated = true;
                }

                eventArgs = new BackgroundTaskSseEventArgs(taskId, entry.ConversationId, evt);
            }
        }

        if (eventArgs == null)
        {
            return;
        }

        SseEventRaised?.Invoke(this, eventArgs);
        if (progressUpdated)
        {
            RaiseTasksChanged(eventArgs.ConversationId);
        }
    }

    public BackgroundTaskSnapshot? GetSnapshot(Guid taskId)
    {
        lock (_syncRoot)
        {
            return _tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry)
                ? CreateSnapshotUnsafe(entry)
                : null;
        }
    }

    /// <summary>
    /// Ordered by registration time, which BeginResume does not reset, so a resumed task keeps its
    /// place in the list.
    /// </summary>
    public IReadOnlyList<BackgroundTaskSnapshot> GetSnapshots(Guid conversationId)
    {
        lock (_syncRoot)
        {
            return _tasks.Values
                .Where(entry => entry.ConversationId == conversationId)
                .OrderBy(entry => entry.StartedAtUtc)
                .Select(CreateSnapshotUnsafe)
                .ToList();
        }
    }

    /// <summary>
    /// Removes every task and pending notification of the conversation, then cancels and disposes
    /// each removed token source outside the lock. No TasksChanged event is raised here.
    /// </summary>
    public void PurgeConversation(Guid conversationId)
    {
        List<CancellationTokenSource> ctsToDispose = [];

        lock (_syncRoot)
        {
            var taskIds = _tasks
                .Where(pair => pair.Value.ConversationId == conversationId)
                .Select(pair => pair.Key)
                .ToList();

            foreach (var taskId in taskIds)
            {
                var entry = _tasks[taskId];
                if (entry.CancellationTokenSource != null)
                {
                    ctsToDispose.Add(entry.CancellationTokenSource);
                }

                _tasks.Remove(taskId);
            }

            _pendingNotifications.RemoveAll(notification => notification.ConversationId == conversationId);
        }

        foreach (CancellationTokenSource cts in ctsToDispose)
        {
            CancelSafely(cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Joins notification texts with a blank line between them; an empty list gives an empty
    /// string.
    /// </summary>
    public static string FormatNotificationBatch(IReadOnlyList<BackgroundTaskNotification> notifications)
    {
        return string.Join("\n\n", notifications.Select(notification => notification.Text));
    }

    /// <summary>
    /// Only an active entry is changed, so a second terminal call, or one after a rollback, is
    /// ignored. The entry becomes terminal with a Pending notification, its token source is
    /// detached, and one notification is queued. TasksChanged is raised before NotificationsQueued,
    /// both outside the lock.
    /// </summary>
    private void MarkTerminal(Guid taskId, BackgroundTaskStatus status, string resultText)
    {
        CancellationTokenSource? cancellationTokenSource = null;
        BackgroundTaskNotification? notification = null;

        lock (_syncRoot)
        {
            if (!_tasks.TryGetValue(taskId, out BackgroundTaskEntry? entry) || !IsActive(entry.Status))
            {
                return;
            }

            entry.MarkTerminal(status, resultText, DateTimeOffset.UtcNow);
            entry.SetNotificationState(BackgroundTaskNotificationState.Pending, DateTimeOffset.UtcNow);
            cancellationTokenSource = entry.CancellationTokenSource;
            entry.CancellationTokenSource = null;
            notification = CreateNotification(entry);
            _pendingNotifications.Add(notification);
        }

        cancellationTokenSource?.Dispose();
        // notification is non-null here because every path that leaves the lock without returning
        // has assigned it.
        RaiseTasksChanged(notification.ConversationId);
        RaiseNotificationQueued(notification.ConversationId);
    }

    private int GetActiveCountUnsafe(Guid conversationId)
    {
        return _tasks.Values.Count(entry =>
            entry.ConversationId == conversationId &&
            IsActive(entry.Status));
    }

    private static bool IsActive(BackgroundTaskStatus status)
    {
        return status is BackgroundTaskStatus.Running or BackgroundTaskStatus.Resuming
            or BackgroundTaskStatus.CancellationRequested;
    }

    /// <summary>
    /// Cancel on a disposed source throws ObjectDisposedException, which is swallowed because a
    /// terminal update may have disposed the source concurrently. Other exceptions, including those
    /// from token callbacks, still propagate.
    /// </summary>
    private static void CancelSafely(CancellationTokenSource? cts)
    {
        if (cts == null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static BackgroundTaskSnapshot CreateSnapshotUnsafe(BackgroundTaskEntry entry)
    {
        return entry.ToSnapshot();
    }

    /// <summary>
    /// For ToolCall events the text comes from TurnRunnerHelper.GetToolProgressMessage; for
    /// Thinking events it is the data's "message" string. A blank or missing message, or any other
    /// event type, yields null, so no progress is recorded.
    /// </summary>
    private static string? ExtractProgressMessage(SSEEvent evt)
    {
        if (evt.Type == SSEEventType.ToolCall)
        {
            return TurnRunnerHelper.GetToolProgressMessage(evt.Data);
        }

        if (evt.Type != SSEEventType.Thinking)
        {
            return null;
        }

        if (!evt.Data.TryGetProperty("message", out JsonElement messageElement))
        {
            return null;
        }

        string? progress = messageElement.GetString();
        return string.IsNullOrWhiteSpace(progress) ? null : progress;
    }

    /// <summary>
    /// Example: label "build", status Completed, result "ok" gives "[task-notification] (build)
    /// completed. task_id=", then the id in hyphenated D format, a newline, "Result:", a newline
    /// and "ok". With a blank result the suffix is omitted, and statuses other than the three
    /// listed read "updated".
    /// </summary>
    private static BackgroundTaskNotification CreateNotification(BackgroundTaskEntry entry)
    {
        string statusLabel = entry.Status switch
        {
            BackgroundTaskStatus.Completed => "completed",
            BackgroundTaskStatus.Failed => "failed",
            BackgroundTaskStatus.Cancelled => "cancelled",
            _ => "updated",
        };
        string resultSuffix = string.IsNullOrWhiteSpace(entry.ResultText)
            ? ""
            : $"\nResult:\n{entry.ResultText}";
        string text = $"[task-notification] ({entry.Label}) {statusLabel}. task_id={entry.TaskId:D}{resultSuffix}";
        return new BackgroundTaskNotification(entry.TaskId, entry.ConversationId, entry.Label, entry.Status, text);
    }

    private void RaiseNotificationQueued(Guid conversationId)
    {
        NotificationsQueued?.Invoke(this, new BackgroundTaskNotificationQueuedEventArgs(conversationId));
    }

    private void RaiseTasksChanged(Guid conversationId)
    {
        TasksChanged?.Invoke(this, new BackgroundTaskSnapshotsChangedEventArgs(conversationId, GetSnapshots(conversationId)));
    }

    private sealed class SyncRoot;

    /// <summary>
    /// A mutable per-task record that is only touched under the registry lock. Each mutator also
    /// stamps UpdatedAtUtc with the time the registry passes in.
    /// </summary>
    private sealed class BackgroundTaskEntry
    {
        public Guid TaskId { get; }
        public Guid ConversationId { get; }
        public ConversationState SubState { get; }
        public string Label { get; }
        public DateTimeOffset StartedAtUtc { get; }
        public DateTimeOffset UpdatedAtUtc { get; private set; }
        public DateTimeOffset? CompletedAtUtc { get; private set; }
        public string? LastProgressText { get; private set; }
        /// <summary>
        /// Settable so the registry can detach it on terminal updates. It is null afterwards, which
        /// ToSnapshot passes on as a false flag.
        /// </summary>
        public CancellationTokenSource? CancellationTokenSource { get; set; }
        public BackgroundTaskStatus Status { get; private set; }
        public BackgroundTaskNotificationState NotificationState { get; private set; }
        public string? ResultText { get; private set; }
        public BackgroundTaskGuidanceQueue GuidanceQueue { get; }
        public LoopConfig? ResumeConfig { get; }

        public BackgroundTaskEntry(
            Guid taskId,
            Guid conversationId,
            ConversationState subState,
            string label,
            CancellationTokenSource? cancellationTokenSource,
            BackgroundTaskGuidanceQueue guidanceQueue,
            LoopConfig? resumeConfig,
            DateTimeOffset startedAtUtc)
        {
            TaskId = taskId;
            ConversationId = conversationId;
            SubState = subState;
            Label = label;
            CancellationTokenSource = cancellationTokenSource;
            GuidanceQueue = guidanceQueue;
            ResumeConfig = resumeConfig;
            // New entries always start as Running; NotificationState keeps its default until a
            // terminal update sets it.
            Status = BackgroundTaskStatus.Running;
            StartedAtUtc = startedAtUtc;
            UpdatedAtUtc = startedAtUtc;
        }

        public void SetStatus(BackgroundTaskStatus status, DateTimeOffset now)
        {
            Status = status;
            UpdatedAtUtc = now;
        }

        /// <summary>
        /// Clears what the last run produced, so the resumed task looks unfinished and has no
        /// notification state. Label, start time, queue and resume config stay as they were.
        /// </summary>
        public void BeginResume(CancellationTokenSource cancellationTokenSource, DateTimeOffset now)
        {
            Status = BackgroundTaskStatus.Resuming;
            ResultText = null;
            CompletedAtUtc = null;
            CancellationTokenSource = cancellationTokenSource;
            NotificationState = BackgroundTaskNotificationState.None;
            LastProgressText = "Resuming";
            UpdatedAtUtc = now;
        }

        /// <summary>
        /// Restores the fields cleared by BeginResume from the snapshot taken just before it. The
        /// status is set to Completed rather than read from the snapshot, because only Completed
        /// tasks are resumed. UpdatedAtUtc gets the rollback time.
        /// </summary>
        public void RollbackResume(BackgroundTaskSnapshot snapshot, DateTimeOffset now)
        {
            Status = BackgroundTaskStatus.Completed;
            ResultText = snapshot.ResultText;
            CompletedAtUtc = snapshot.CompletedAtUtc;
            CancellationTokenSource = null;
            NotificationState = snapshot.NotificationState;
            LastProgressText = snapshot.LastProgressText;
            GuidanceQueue.CloseForTerminal();
            UpdatedAtUtc = now;
        }

        public void RecordProgress(string progress, DateTimeOffset now)
        {
            LastProgressText = progress;
            UpdatedAtUtc = now;
        }

        public void MarkTerminal(BackgroundTaskStatus status, string resultText, DateTimeOffset now)
        {
            Status = status;
            ResultText = resultText;
            CompletedAtUtc = now;
            // A blank result falls back to the status name, so a failure with empty text shows
            // "Failed" as its last progress.
            LastProgressText = string.IsNullOrWhiteSpace(resultText) ? StatusToProgressText(status) : resultText;
            UpdatedAtUtc = now;
        }

        public void SetNotificationState(BackgroundTaskNotificationState notificationState, DateTimeOffset now)
        {
            NotificationState = notificationState;
            UpdatedAtUtc = now;
        }

        /// <summary>
        /// Scalar fields are copied, but the guidance queue object itself is passed, so a snapshot
        /// shares the entry's live queue.
        /// </summary>
        public BackgroundTaskSnapshot ToSnapshot()
        {
            return new BackgroundTaskSnapshot(
                TaskId, ConversationId, SubState, Label, Status,
                StartedAtUtc, UpdatedAtUtc, CompletedAtUtc,
                LastProgressText, ResultText,
                CancellationTokenSource != null,
                NotificationState,
                GuidanceQueue,
                ResumeConfig);
        }

        private static string StatusToProgressText(BackgroundTaskStatus status)
        {
            return status switch
            {
                BackgroundTaskStatus.Completed => "Completed",
                BackgroundTaskStatus.Failed => "Failed",
                BackgroundTaskStatus.Cancelled => "Cancelled",
                _ => status.ToString(),
            };
        }
    }
}
