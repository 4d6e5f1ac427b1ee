/*
 * Decides when Grasshopper's component server is ready enough for its catalogue to be dumped.
 * WaitForComponentServerReadyAsync hands GrasshopperComponentServerReadyLoop two UI-thread
 * callbacks: one reads the loading latch and one touches the server. WaitForSettledLibrariesAsync
 * then polls library and proxy counts through CaptureLiveSnapshotAsync, waiting on
 * GrasshopperCatalogSettleLoop first for the counts to settle and then for proxies to appear.
 * Every read of Instances in this class goes through RhinoUiMarshal onto the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Rhino.Services.Grasshopper;

internal static class GrasshopperCatalogDumpGate
{
    public static Task WaitForComponentServerReadyAsync(GrasshopperCatalogRequestOrigin origin, CancellationToken ct)
    {
        return GrasshopperComponentServerReadyLoop.WaitForReadyAsync(
            origin,
            token => RhinoUiMarshal.RunAsync(ReadLatchOnUi, token),
            token => RhinoUiMarshal.RunAsync(InitializeComponentServerOnUi, token),
            Task.Delay,
            ct);
    }

    private static GrasshopperComponentServerReadyLoop.LatchState ReadLatchOnUi()
    {
        // With no component server yet, the latch is (false, false). Otherwise the second flag is
        // the server's IsLoading, which is false if the property returned null.
        if (!Instances.IsComponentServer)
            return new GrasshopperComponentServerReadyLoop.LatchState(false, false);
        var server = Instances.ComponentServer;
        return new GrasshopperComponentServerReadyLoop.LatchState(true, server is not null && server.IsLoading);
    }

    private static void InitializeComponentServerOnUi()
    {
        // The getter is read only for its effect and the value is discarded.
        _ = Instances.ComponentServer;
    }

    public static async Task<DumpGateSnapshot> WaitForSettledLibrariesAsync(CancellationToken ct)
    {
        var (settled, stable) = await GrasshopperCatalogSettleLoop.WaitForSettledCountsAsync(
            CaptureLiveSnapshotAsync,
            Task.Delay,
            ct).ConfigureAwait(false);

        // The proxy wait runs even when the settle loop reports the counts as unstable.
        await GrasshopperCatalogSettleLoop.WaitForNonEmptyProxiesAsync(
            async token =>
            {
                var snap = await CaptureLiveSnapshotAsync(token).ConfigureAwait(false);
                return snap.ProxyCount;
            },
            Task.Delay,
            ct).ConfigureAwait(false);

        var after = await CaptureLiveSnapshotAsync(ct).ConfigureAwait(false);
        // Instability is only logged here. It also reaches the caller through CountsStable being
        // false.
        if (!stable)
        {
            RhinoApp.WriteLine(
                "[Almetec] Grasshopper catalog: library/proxy counts did not stabilize within "
                + $"{GrasshopperCatalogDumpReadiness.LibraryStabilityBudget.TotalSeconds:0}s "
                + $"(libs={settled.LibraryCount}, proxies={settled.ProxyCount}); dump will not be cached.");
        }

        // Counts come from the fresh snapshot taken after the proxy wait, not from the settled
        // pair. CountsStable needs both a stable settle loop and a server that is not loading at
        // that moment. For example, stable with IsLoading true gives false.
        return new DumpGateSnapshot(
            after.LibraryCount,
            after.ProxyCount,
            after.IsLoading,
            stable && !after.IsLoading);
    }

    public static Task<GrasshopperCatalogSettleLoop.Snapshot> CaptureLiveSnapshotAsync(CancellationToken ct)
    {
        return RhinoUiMarshal.RunAsync(
            () =>
            {
                // A missing server throws rather than reporting zero counts.
                var server = Instances.ComponentServer
                             ?? throw new InvalidOperationException(
                                 "Grasshopper ComponentServer is unavailable during catalogue snapshot.");
                return new GrasshopperCatalogSettleLoop.Snapshot(
                    server.Libraries.Count,
                    server.ObjectProxies.Count,
                    server.IsLoading);
            },
            ct);
    }

    internal readonly record struct DumpGateSnapshot(
        int LibraryCount,
        int ProxyCount,
        bool IsLoading,
        bool CountsStable);
}
