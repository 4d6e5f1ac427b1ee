/*
 * Records which background task, if any, the current async flow runs under. A tracker keeps a task
 * id and a conversation id under a lock and reports nothing until Promote is called. Enter puts a
 * tracker into an AsyncLocal slot and returns a scope; disposing that scope restores the previous
 * tracker, so scopes can nest. Current reads through the slot, so code that flowed from an Enter
 * also sees a later Promote on that same tracker.
 */
using System.Threading;

namespace Almetec.Core.Services.Execution;

public sealed record BackgroundTaskExecutionInfo(Guid TaskId, Guid ConversationId);

public sealed class BackgroundTaskExecutionTracker
{
    private readonly SyncRoot _syncRoot = new();
    private Guid _taskId;
    private Guid _conversationId;
    private bool _isPromoted;

    public BackgroundTaskExecutionInfo? CurrentInfo
    {
        get
        {
            lock (_syncRoot)
            {
                // Both ids are copied under the lock, so a reader never gets one id from one
                // Promote call and the other id from another.
                return _isPromoted ? new BackgroundTaskExecutionInfo(_taskId, _conversationId) : null;
            }
        }
    }

    public void Promote(Guid taskId, Guid conversationId)
    {
        lock (_syncRoot)
        {
            _taskId = taskId;
            _conversationId = conversationId;
            // Promote can run more than once, and the last call wins.
            _isPromoted = true;
        }
    }

    private sealed class SyncRoot
    {
    }
}

public static class BackgroundTaskExecutionContext
{
    private static readonly AsyncLocal<BackgroundTaskExecutionTracker?> CurrentTracker = new();

    public static BackgroundTaskExecutionInfo? Current => CurrentTracker.Value?.CurrentInfo;

    public static IDisposable Enter(BackgroundTaskExecutionTracker tracker)
    {
        return new BackgroundTaskExecutionScope(tracker);
    }

    private sealed class BackgroundTaskExecutionScope : IDisposable
    {
        private readonly BackgroundTaskExecutionTracker? _previous;
        private bool _disposed;

        public BackgroundTaskExecutionScope(BackgroundTaskExecutionTracker tracker)
        {
            // The tracker seen at creation is kept here so that Dispose can put it back.
            _previous = CurrentTracker.Value;
            CurrentTracker.Value = tracker;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot restore an old tracker again.
            if (_disposed) return;

            CurrentTracker.Value = _previous;
            _disposed = true;
        }
    }
}
