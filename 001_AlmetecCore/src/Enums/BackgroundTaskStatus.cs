/*
 * Background task lifecycle states, and whether a task's notification is pending or consumed.
 */
namespace Almetec.Core.Enums;

public enum BackgroundTaskNotificationState
{
    None,
    Pending,
    Consumed
}

public enum BackgroundTaskStatus
{
    Running,
    Resuming,
    CancellationRequested,
    Completed,
    Failed,
    Cancelled
}
