using Rhino;

namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Runs an action on the Rhino UI thread and relays its result (or exception) back through a
/// TaskCompletionSource. If already on the UI thread, it runs inline; otherwise it invokes onto the
/// UI thread. Cancellation before/while waiting propagates to the awaiting task.
/// </summary>
internal static class RhinoUiMarshal
{
    public static Task RunAsync(Action action, CancellationToken ct) =>
        RunAsync(() => { action(); return true; }, ct);

    public static Task<T> RunAsync<T>(Func<T> action, CancellationToken ct)
    {
        // An already-cancelled token never runs the action, even when called on the UI thread.
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<T>(ct);

        // An exception thrown inline propagates synchronously to the caller instead of faulting
        // the returned task.
        if (!RhinoApp.InvokeRequired)
        {
            // Already on the UI thread: run inline rather than marshalling (avoids a deadlock).
            return Task.FromResult(action());
        }

        return AwaitUi(action, ct);
    }

    private static async Task<T> AwaitUi<T>(Func<T> action, CancellationToken ct)
    {
        // Asynchronous continuations keep the awaiting code from running on the UI thread inside
        // TrySetResult.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation while queued completes the task at once; the UI callback then still runs
        // but its TrySet calls become no-ops.
        using var registration = ct.Register(() => tcs.TrySetCanceled(ct));

        RhinoApp.InvokeOnUiThread(() =>
        {
            // Re-checked on the UI thread so a token cancelled while the work was queued skips the
            // action.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            try
            {
                tcs.TrySetResult(action());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return await tcs.Task.ConfigureAwait(false);
    }
}
