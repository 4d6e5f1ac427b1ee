/*
 * Returns a Grasshopper component catalog. It uses the on-disk cache when that cache is valid for
 * the current environment signature, and otherwise dumps the catalog from the live host. Each
 * request waits for the component server and for loaded libraries to settle, then takes a gate
 * snapshot before reading the cache. A dump is saved only if a second snapshot taken afterwards
 * matches that first one and the result passes the readiness and persistence checks. Every failure
 * path returns an empty envelope that is not saved, so the next request tries again.
 */
namespace Almetec.Rhino.Services.Grasshopper;

using global::Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

/// <summary>
/// 2-tier cache: 1) catalog cache on disk,
/// 2) host dump (libraries + proxy instantiation).
/// </summary>
internal static class GrasshopperCatalogProvider
{
    /// <summary>
    /// Entry point for the background prebuild; it differs from the on-demand path only in the
    /// origin handed to the readiness wait.
    /// </summary>
    internal static Task<CachedGrasshopperCatalog> GetOrBuildForPrebuildAsync(
        GrasshopperCatalogDumper dumper,
        GrasshopperCatalogCacheStore cacheStore,
        CancellationToken ct)
        => GetOrBuildAsync(dumper, cacheStore, GrasshopperCatalogRequestOrigin.BackgroundPrebuild, ct);

    /// <summary>
    /// Entry point for explicit requests, using the on-demand origin.
    /// </summary>
    internal static Task<CachedGrasshopperCatalog> GetOrBuildOnDemandAsync(
        GrasshopperCatalogDumper dumper,
        GrasshopperCatalogCacheStore cacheStore,
        CancellationToken ct)
        => GetOrBuildAsync(dumper, cacheStore, GrasshopperCatalogRequestOrigin.OnDemandRequest, ct);

    private static async Task<CachedGrasshopperCatalog> GetOrBuildAsync(
        GrasshopperCatalogDumper dumper,
        GrasshopperCatalogCacheStore cacheStore,
        GrasshopperCatalogRequestOrigin origin,
        CancellationToken ct)
    {
        // How long this waits depends on the origin, which is the only place the origin is used.
        await GrasshopperCatalogDumpGate.WaitForComponentServerReadyAsync(origin, ct)
            .ConfigureAwait(false);

        // This gate snapshot is taken before the dump, so it becomes the baseline that the
        // post-dump snapshot is compared against.
        var gate = await GrasshopperCatalogDumpGate
            .WaitForSettledLibrariesAsync(ct).ConfigureAwait(false);
        var signature = await dumper.CaptureEnvironmentSignatureAsync().ConfigureAwait(false);

        var cached = cacheStore.Load();
        if (GrasshopperCatalogCacheCodec.IsValidFor(cached, signature))
            return cached!;

        // Reached only on a cache miss; if counts are still changing or loading is in progress, no
        // dump is attempted.
        if (!gate.CountsStable || gate.IsLoading)
        {
            RhinoApp.WriteLine(
                "[Almetec] Grasshopper catalog not ready " +
                $"(libs={gate.LibraryCount}, proxies={gate.ProxyCount}, " +
                $"stable={gate.CountsStable}, loading={gate.IsLoading}); skipping dump.");
            return NotReadyEnvelope(signature);
        }

        // The range [..8] needs a signature hash of at least eight characters.
        RhinoApp.WriteLine(
            $"[Almetec] Grasshopper catalog cache miss (signature {signature.Hash[..8]}); " +
            $"dumping {signature.Libraries.Count} libraries…");

        var result = await dumper.DumpAsync().ConfigureAwait(false);

        // CancellationToken.None keeps this post-dump comparison from being cancelled once the
        // costly dump has already run.
        var settled = await GrasshopperCatalogDumpGate
            .CaptureLiveSnapshotAsync(CancellationToken.None)
            .ConfigureAwait(false);

        var snapshotMatch = GrasshopperCatalogDumpReadiness.MatchesGateSnapshot(
            gate.LibraryCount,
            gate.ProxyCount,
            gate.IsLoading,
            settled.LibraryCount,
            settled.ProxyCount,
            settled.IsLoading);

        // If any check fails, the freshly dumped catalog is discarded and the caller gets the
        // empty not-ready envelope instead.
        if (!snapshotMatch
            || !GrasshopperCatalogDumpReadiness.IsDumpPersistable(
                result.Catalog.Components.Count,
                settled.IsLoading,
                gate.CountsStable)
            || !GrasshopperCatalogCacheCodec.ShouldPersist(result.Catalog))
        {
            RhinoApp.WriteLine(
                "[Almetec] Grasshopper catalog dump not cached " +
                $"(libs={settled.LibraryCount}, proxies={settled.ProxyCount}, " +
                $"components={result.Catalog.Components.Count}, " +
                $"stable={gate.CountsStable}, loading={settled.IsLoading}, " +
                $"snapshotMatch={snapshotMatch}). Will retry on next request.");
            return NotReadyEnvelope(signature);
        }

        var envelope = GrasshopperCatalogCacheCodec.Wrap(
            result.Catalog,
            signature,
            result.SkippedProxyCount,
            DateTime.UtcNow);

        // Saved before returning, so a later call with the same signature is served from the
        // cache.
        cacheStore.Save(envelope);
        RhinoApp.WriteLine(
            $"[Almetec] Grasshopper catalog rebuilt: {result.Catalog.Count} components, " +
            $"{result.SkippedProxyCount} skipped.");
        return envelope;
    }

    /// <summary>
    /// Expression-bodied with new(), so each read creates a fresh empty catalog.
    /// </summary>
    internal static GrasshopperCatalog NotReadyCatalog => new()
    {
        Count = 0,
        Components = [],
    };

    /// <summary>
    /// The not-ready envelope still carries the current signature, with zero skipped proxies and
    /// the current UTC time.
    /// </summary>
    private static CachedGrasshopperCatalog NotReadyEnvelope(GrasshopperEnvironmentSignature signature)
        => GrasshopperCatalogCacheCodec.Wrap(NotReadyCatalog, signature, 0, DateTime.UtcNow);
}
