namespace Almetec.Core.Services.Execution;

/// <summary>
/// Tracks whether the application currently owns an execution slot.
/// </summary>
/// <remarks>
/// Used to prevent duplicate execution runs. The tracker stays independent of HTTP, native host, and script
/// execution code so it can be tested as a small concurrency primitive.
/// </remarks>
public sealed class ExecutionStateTracker
{
    private int _isExecuting;
    private long _lastExecutionId;
    private long _currentExecutionId;

    /// <summary>
    /// Gets a value indicating whether an execution slot has been acquired.
    /// </summary>
    public bool IsExecuting => Volatile.Read(ref _isExecuting) == 1;

    /// <summary>
    /// Gets the identifier assigned to the current execution slot, or <c>0</c> when no execution is running.
    /// </summary>
    public long CurrentExecutionId => Volatile.Read(ref _currentExecutionId);

    /// <summary>
    /// Attempts to acquire the execution slot.
    /// </summary>
    /// <param name="executionId">
    /// When this method returns <c>true</c>, contains the identifier assigned to the newly acquired execution
    /// slot. Pass that identifier to <see cref="Complete" /> when the same execution finishes. When this
    /// method returns <c>false</c>, <paramref name="executionId" /> is <c>0</c>.
    /// </param>
    /// <returns><c>true</c> when the caller should run an execution, or <c>false</c> when one is already running.</returns>
    public bool TryBegin(out long executionId)
    {
        // Only the caller that changes the flag from 0 to 1 gets the slot; every other caller
        // fails and gets no id.
        if (Interlocked.CompareExchange(ref _isExecuting, 1, 0) != 0)
        {
            executionId = 0;

            return false;
        }

        // Ids start at 1 and only go up, so 0 can always stand for "no execution".
        executionId = Interlocked.Increment(ref _lastExecutionId);
        // The flag is set before the id is published, so for a short time IsExecuting may be true
        // while CurrentExecutionId is still 0.
        Volatile.Write(ref _currentExecutionId, executionId);

        return true;
    }

    /// <summary>
    /// Releases the execution slot owned by the specified execution.
    /// </summary>
    /// <param name="executionId">The identifier returned by <see cref="TryBegin" />.</param>
    /// <returns>
    /// <c>true</c> when the specified execution owned the slot and it was released; otherwise
    /// <c>false</c> for cancelled or superseded executions.
    /// </returns>
    public bool Complete(long executionId)
    {
        // 0 is the id handed out by a failed TryBegin, so passing it can never release the slot.
        if (executionId == 0)
            return false;

        // Only the id that matches the current one clears the slot, so a late Complete from an
        // older run cannot release a newer run.
        if (Interlocked.CompareExchange(ref _currentExecutionId, 0, executionId) != executionId)
            return false;

        return Interlocked.Exchange(ref _isExecuting, 0) == 1;
    }
}
