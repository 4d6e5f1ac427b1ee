namespace Almetec.Core.Services.Execution;

/// <summary>
/// Passes cancellation from app-level timeout/stop requests into generated scripts.
/// </summary>
public static class ExecutionCancellation
{
    private static readonly object StateLock = new();
    private static CancellationTokenSource _source = new();

    /// <summary>
    /// Gets a value indicating whether the current execution has been cancelled.
    /// </summary>
    public static bool IsCancellationRequested => GetToken().IsCancellationRequested;

    /// <summary>
    /// Clears cancellation state before a new execution starts.
    /// </summary>
    public static void Reset()
    {
        // A new source replaces the old one rather than resetting it; an earlier Cancel never
        // carries over into the next run.
        lock (StateLock)
            Volatile.Write(ref _source, new CancellationTokenSource());
    }

    /// <summary>
    /// Requests cancellation for the current execution.
    /// </summary>
    public static void Cancel()
    {
        // The lock stops a Cancel from running at the same time as a Reset; without it the cancel
        // could land on a source that is already being replaced.
        lock (StateLock)
            _source.Cancel();
    }

    /// <summary>
    /// Throws when the current execution has been cancelled.
    /// </summary>
    /// <param name="cancellationMessage">Message included in the cancellation exception.</param>
    public static void ThrowIfCancellationRequested(string cancellationMessage)
    {
        // The token is read once, so the check and the exception refer to the same run's source.
        var token = GetToken();

        if (token.IsCancellationRequested)
            throw new OperationCanceledException(cancellationMessage, token);
    }

    /// <summary>
    /// Sleeps while observing cancellation so script stop/timeout interrupts generated <c>Thread.Sleep</c> calls.
    /// </summary>
    /// <param name="millisecondsTimeout">Milliseconds to sleep.</param>
    /// <param name="cancellationMessage">Message included in the cancellation exception.</param>
    public static void Sleep(int millisecondsTimeout, string cancellationMessage)
    {
        var token = GetToken();

        // WaitOne returns true only when the token is signalled, so a full timeout returns
        // normally and a stop cuts the wait short with a throw.
        if (token.WaitHandle.WaitOne(millisecondsTimeout))
            throw new OperationCanceledException(cancellationMessage, token);
    }

    /// <summary>
    /// Sleeps while observing cancellation so script stop/timeout interrupts generated <c>Thread.Sleep</c> calls.
    /// </summary>
    /// <param name="timeout">Time to sleep.</param>
    /// <param name="cancellationMessage">Message included in the cancellation exception.</param>
    public static void Sleep(TimeSpan timeout, string cancellationMessage)
    {
        var token = GetToken();

        if (token.WaitHandle.WaitOne(timeout))
            throw new OperationCanceledException(cancellationMessage, token);
    }

    /// <summary>
    /// Volatile.Read lets threads that take no lock see the source most recently set by Reset.
    /// </summary>
    private static CancellationToken GetToken() => Volatile.Read(ref _source).Token;
}
