/*
 * Builds the Grasshopper catalogue once in the background through
 * GrasshopperCatalogProvider.GetOrBuildForPrebuildAsync, using the given dumper and cache store.
 * Stop cancels the run through the owned token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class GrasshopperCatalogPrebuilder
{
    private readonly GrasshopperCatalogDumper _dumper;
    private readonly GrasshopperCatalogCacheStore _cacheStore;
    private readonly CancellationTokenSource _cts = new();
    private int _started;

    public GrasshopperCatalogPrebuilder(GrasshopperCatalogDumper dumper, GrasshopperCatalogCacheStore cacheStore)
    {
        _dumper = dumper;
        _cacheStore = cacheStore;
    }

    public void Start()
    {
        // Interlocked.Exchange lets only the first Start call, from any thread, launch the run.
        // Later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;
        // The task is not awaited, so RunAsync handles its own failures.
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Stop() => _cts.Cancel();

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await GrasshopperCatalogProvider.GetOrBuildForPrebuildAsync(_dumper, _cacheStore, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[Almetec] Grasshopper catalog prebuild failed: " + ex.Message);
        }
    }
}
