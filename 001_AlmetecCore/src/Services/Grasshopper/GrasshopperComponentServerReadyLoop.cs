/*
 * Polls a latch reader until the readiness rule reports the component server ready, sleeping one
 * poll interval after each unready read. When the request origin permits, it calls the initializer
 * the first time the latch reports no component server, then re-reads at once without sleeping.
 * Cancellation is checked before every read. There is no time budget, so the loop ends only on
 * readiness, cancellation or a thrown exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Waits until the component server is ready, initializing it at most once when the origin allows.</summary>
public static class GrasshopperComponentServerReadyLoop
{
    public readonly record struct LatchState(bool IsComponentServer, bool IsLoading);

    public static async Task WaitForReadyAsync(
        GrasshopperCatalogRequestOrigin origin,
        Func<CancellationToken, Task<LatchState>> readLatch,
        Func<CancellationToken, Task> initializeComponentServer,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(readLatch);
        ArgumentNullException.ThrowIfNull(initializeComponentServer);
        ArgumentNullException.ThrowIfNull(delay);

        var mayInitializeServer = GrasshopperCatalogDumpReadiness.MayInitializeComponentServer(origin);
        bool initializeAttempted = false;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            LatchState latch = await readLatch(ct).ConfigureAwait(false);

            if (GrasshopperCatalogDumpReadiness.IsComponentServerReady(latch.IsComponentServer, latch.IsLoading))
                return;

            if (mayInitializeServer && !initializeAttempted && !latch.IsComponentServer)
            {
                // The flag is set first, so a later unready read falls through to the delay
                // instead of initializing again.
                initializeAttempted = true;
                await initializeComponentServer(ct).ConfigureAwait(false);
                continue;
            }

            await delay(GrasshopperCatalogDumpReadiness.PollInterval, ct).ConfigureAwait(false);
        }
    }
}
