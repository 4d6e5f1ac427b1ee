/*
 * Polls caller-supplied readers until the library and proxy counts stop changing, or until the
 * proxy count is no longer empty, within a time budget. The reader and the delay are passed in as
 * delegates, and elapsed time is summed in poll intervals rather than measured from a clock. The
 * settle rule, the interval and both budget checks come from GrasshopperCatalogDumpReadiness.
 * Between iterations the loops carry only the previous sample, the streak and the elapsed total.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Polls catalog library/proxy counts until consecutive samples settle.</summary>
public static class GrasshopperCatalogSettleLoop
{
    public readonly record struct Snapshot(int LibraryCount, int ProxyCount, bool IsLoading);

    /// <summary>
    /// Polls until consecutive samples report settled library+proxy counts or until the polling budget expires.
    /// Returns the last sample and whether the streak was confirmed.
    /// </summary>
    public static async Task<(Snapshot Counts, bool Settled)> WaitForSettledCountsAsync(
        Func<CancellationToken, Task<Snapshot>> readSnapshot,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        (int Library, int Proxy)? previous = null;
        int streak = 0;
        // This placeholder is always replaced before it can be returned, because the loop reads a
        // sample before any exit other than a cancellation throw.
        Snapshot last = new(0, 0, IsLoading: true);
        TimeSpan elapsed = TimeSpan.Zero;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            last = await readSnapshot(ct).ConfigureAwait(false);
            var (nextStreak, settled) = GrasshopperCatalogDumpReadiness.ObserveSettledCounts(
                previous, last.LibraryCount, last.ProxyCount, streak);
            // Previous is updated only after the comparison, so each sample is judged against the
            // one before it. The first sample is compared against null.
            previous = (last.LibraryCount, last.ProxyCount);
            streak = nextStreak;

            if (settled)
                return (last, true);

            // Elapsed is advanced before the budget check. When the check fails, the loop returns
            // without sleeping.
            elapsed += GrasshopperCatalogDumpReadiness.PollInterval;
            if (!GrasshopperCatalogDumpReadiness.ShouldContinueStabilityPolling(elapsed))
                return (last, false);

            await delay(GrasshopperCatalogDumpReadiness.PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Waits (bounded) for a non-empty proxy count.</summary>
    public static async Task WaitForNonEmptyProxiesAsync(
        Func<CancellationToken, Task<int>> readProxyCount,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken ct)
    {
        TimeSpan elapsed = TimeSpan.Zero;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int count = await readProxyCount(ct).ConfigureAwait(false);
            if (!GrasshopperCatalogDumpReadiness.ShouldRetryEmptyProxies(count, elapsed))
                return;

            await delay(GrasshopperCatalogDumpReadiness.PollInterval, ct).ConfigureAwait(false);
            // Here elapsed grows after the delay, so the first retry decision sees zero elapsed
            // time.
            elapsed += GrasshopperCatalogDumpReadiness.PollInterval;
        }
    }
}
