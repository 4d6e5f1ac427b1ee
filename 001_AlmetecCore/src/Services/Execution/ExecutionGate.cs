namespace Almetec.Core.Services.Execution;

/// <summary>
/// Serializes execution runs so only one runs at a time.
/// </summary>
public sealed class ExecutionGate
{
    /// <summary>
    /// With initial and maximum count both set to 1, calling Release without holding the gate
    /// throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Attempts to acquire execution without waiting.
    /// </summary>
    /// <returns><c>true</c> when execution was acquired; otherwise <c>false</c>.</returns>
    public bool TryAcquire() => _semaphore.Wait(TimeSpan.Zero);

    /// <summary>
    /// Waits for execution to become available.
    /// </summary>
    /// <param name="ct">Token used to stop waiting for execution.</param>
    /// <returns>A task that completes when execution has been acquired.</returns>
    public async Task AcquireAsync(CancellationToken ct) => await _semaphore.WaitAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Releases execution so another execution request or command can run.
    /// </summary>
    public void Release() => _semaphore.Release();
}
