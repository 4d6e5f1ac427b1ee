/*
 * Answers component searches against the Grasshopper catalog. It first makes sure Grasshopper is
 * loaded, then gets or builds the catalog within a bounded wait and formats the matches with a
 * fixed argument of 5. If the wait runs out, the search is done against a not-ready catalog
 * instead.
 */
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class RhinoGrasshopperComponentSearch : IGrasshopperComponentSearch
{
    private readonly GrasshopperCatalogDumper _dumper;
    private readonly GrasshopperCatalogCacheStore _cacheStore;
    private readonly IGrasshopperCanvasActivator _canvasActivator;

    public RhinoGrasshopperComponentSearch(
        GrasshopperCatalogDumper dumper,
        GrasshopperCatalogCacheStore cacheStore,
        IGrasshopperCanvasActivator canvasActivator)
    {
        _dumper = dumper;
        _cacheStore = cacheStore;
        _canvasActivator = canvasActivator;
    }

    public async Task<string> SearchAsync(string query, string category, CancellationToken ct)
    {
        await _canvasActivator.EnsureLoadedAsync(ct).ConfigureAwait(false);

        // The linked source cancels when the caller's token does or when the on-demand wait budget
        // elapses, whichever comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(GrasshopperCatalogDumpReadiness.OnDemandWaitBudget);

        try
        {
            var resolution = await GrasshopperCatalogProvider.GetOrBuildOnDemandAsync(
                _dumper, _cacheStore, budget.Token).ConfigureAwait(false);

            return GrasshopperCatalogSearch.SearchFormatted(resolution.Catalog, query, category, 5);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return GrasshopperCatalogSearch.SearchFormatted(GrasshopperCatalogProvider.NotReadyCatalog, query, category, 5);
        }
    }
}
