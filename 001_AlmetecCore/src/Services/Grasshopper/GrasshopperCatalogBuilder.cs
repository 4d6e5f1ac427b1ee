using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>
/// Pure functions that turn the raw Grasshopper reflection dump into a clean,
/// agent-readable catalog. No Rhino / Grasshopper dependencies, so this is fully
/// unit-testable.
/// </summary>
public static class GrasshopperCatalogBuilder
{
    /// <summary>
    /// Build a catalog from the raw reflection dump: filter obsolete entries, order
    /// deterministically (Category → SubCategory → Name → ComponentGuid), and stamp which
    /// entries are true components versus special objects or floating parameters.
    /// </summary>
    public static GrasshopperCatalog Build(IEnumerable<RawGrasshopperProxy> proxies)
    {
        // The filters run before ToEntry, so entries without a name or a usable GUID never reach
        // classification or the sort.
        var entries = proxies
            .Where(p => !p.Obsolete)
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Where(HasResolvableGuid)
            .Select(ToEntry)
            .OrderBy(e => e.Category ?? string.Empty, System.StringComparer.Ordinal)
            .ThenBy(e => e.SubCategory ?? string.Empty, System.StringComparer.Ordinal)
            .ThenBy(e => e.Name, System.StringComparer.Ordinal)
            .ThenBy(e => e.ComponentGuid, System.StringComparer.Ordinal)
            .ToList();

        // Count is taken from the materialized list, so it always equals Components.Count in the
        // built catalog.
        return new GrasshopperCatalog
        {
            Count = entries.Count,
            Components = entries,
        };
    }

    /// <summary>
    /// True when the proxy carries a parseable, non-empty component GUID. An entry
    /// without one is unusable and must not be advertised.
    /// </summary>
    private static bool HasResolvableGuid(RawGrasshopperProxy proxy)
        => System.Guid.TryParse(proxy.ComponentGuid, out var guid) && guid != System.Guid.Empty;

    /// <summary>
    /// Serialize a catalog with the shared JSON options.
    /// </summary>
    public static string Serialize(GrasshopperCatalog catalog)
        => JsonSerializer.Serialize(catalog, JsonDefaults.Options);

    /// <summary>
    /// Inputs and Outputs are read without null checks, so a raw proxy with a null parameter list
    /// throws here.
    /// </summary>
    private static GrasshopperComponentEntry ToEntry(RawGrasshopperProxy proxy)
    {
        return new GrasshopperComponentEntry
        {
            Name = proxy.Name,
            NickName = proxy.NickName,
            Category = proxy.Category,
            SubCategory = proxy.SubCategory,
            Description = proxy.Description,
            Kind = ClassifyKind(proxy),
            ComponentGuid = proxy.ComponentGuid,
            Inputs = proxy.Inputs.Select(p => ToParameter(p, isInput: true)).ToList(),
            Outputs = proxy.Outputs.Select(p => ToParameter(p, isInput: false)).ToList(),
        };
    }

    /// <summary>
    /// Classify a catalog entry as a real component, a special object or a floating parameter.
    ///
    /// Special wins over everything, so a special object is never mistaken for a component.
    /// Neither special nor a component => a floating parameter holder
    /// (e.g. Grasshopper.Kernel.Parameters.Param_Number). A genuine component is the
    /// remaining case.
    /// </summary>
    private static GrasshopperObjectKind ClassifyKind(RawGrasshopperProxy proxy)
    {
        // The order of these checks is the rule: an entry flagged both special and component is
        // classed Special.
        if (proxy.IsSpecial)
            return GrasshopperObjectKind.Special;
        if (!proxy.IsComponent)
            return GrasshopperObjectKind.FloatingParameter;
        return GrasshopperObjectKind.Component;
    }

    /// <summary>
    /// The isInput flag decides optionality: an output always ends up with Optional false whatever
    /// the raw value says.
    /// </summary>
    private static GrasshopperParameterEntry ToParameter(RawGrasshopperParameter raw, bool isInput)
    {
        return new GrasshopperParameterEntry
        {
            Name = raw.Name,
            NickName = raw.NickName,
            Type = raw.Type,
            Description = raw.Description,
            // Outputs are never "optional" in the input sense; only inputs carry optionality.
            Optional = isInput && raw.Optional,
        };
    }
}

/// <summary>
/// Wraps a catalog with environment-hash and version freshness metadata so a restart can
/// reuse the cached catalog only when the recorded environment hash is identical.
/// Pure serialization + validation — no Rhino / Grasshopper dependencies,
/// so this is fully unit-testable.
/// </summary>
public static class GrasshopperCatalogCacheCodec
{
    /// <summary>Schema AND compatibility gate: an unrecognized schema version is always invalid.</summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Wrap a built catalog with freshness metadata drawn from the persisted signature.
    /// </summary>
    public static CachedGrasshopperCatalog Wrap(
        GrasshopperCatalog catalog,
        GrasshopperEnvironmentSignature signature,
        int skippedProxyCount,
        System.DateTime dumpedUtc)
    {
        // The schema version is stamped from the constant, so a wrapped cache always passes the
        // version check in Deserialize until that constant changes.
        return new CachedGrasshopperCatalog
        {
            SchemaVersion = CurrentSchemaVersion,
            SignatureHash = signature.Hash,
            RhinoVersion = signature.RhinoVersion,
            GrasshopperVersion = signature.GrasshopperVersion,
            DumpedUtc = dumpedUtc,
            LibraryCount = signature.Libraries.Count,
            SkippedProxyCount = skippedProxyCount,
            Catalog = catalog,
        };
    }

    /// <summary>
    /// Serialize a wrapped cache with the shared JSON options.
    /// </summary>
    public static string Serialize(CachedGrasshopperCatalog cached)
        => JsonSerializer.Serialize(cached, JsonDefaults.Options);

    /// <summary>
    /// Deserialize a wrapped cache; returns null on malformed JSON, a null result,
    /// or an unrecognized schema version.
    /// </summary>
    public static CachedGrasshopperCatalog? Deserialize(string json)
    {
        // Only JsonException is caught; a null json string is not a JsonException and still
        // reaches the caller as an exception.
        try
        {
            var deserialized = JsonSerializer.Deserialize<CachedGrasshopperCatalog>(
                json,
                JsonDefaults.Options);
            // A document from another schema version is treated the same as malformed JSON: no
            // cache at all.
            if (deserialized is null || deserialized.SchemaVersion != CurrentSchemaVersion)
                return null;
            return deserialized;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A cached catalog is reusable ONLY when its schema, recorded environment hash,
    /// and non-empty inner catalog all agree with the live signature. ANY mismatch
    /// makes it invalid, so the capability regenerates rather than advertising stale
    /// components.
    /// </summary>
    public static bool IsValidFor(
        CachedGrasshopperCatalog? cached,
        GrasshopperEnvironmentSignature current)
    {
        // An empty inner catalog fails here too, so a stored zero-component snapshot is never
        // reused even when the hash matches.
        return cached is { SchemaVersion: CurrentSchemaVersion } &&
            cached.Catalog is { } inner &&
            cached.SignatureHash == current.Hash &&
            ShouldPersist(inner);
    }

    /// <summary>
    /// A dump is persistable only when it yielded at least one component. A zero-component
    /// snapshot (e.g. taken before Grasshopper finished loading every library) must never
    /// overwrite a usable cache.
    /// </summary>
    public static bool ShouldPersist(GrasshopperCatalog catalog)
        => (catalog?.Components?.Count ?? 0) > 0;
}

/// <summary>
/// Pure decision logic for waiting until the Grasshopper reflection catalog is usable,
/// persistable, and can be installed coherently. It owns no timers, Rhino calls, thread
/// dispatch, or cache I/O so the timing guarantees remain fully testable.
/// </summary>
public static class GrasshopperCatalogDumpReadiness
{
    /// <summary>How often a passive waiter re-checks catalog readiness.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Budget for count-stability polling.
    /// </summary>
    public static readonly TimeSpan LibraryStabilityBudget = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Require this many consecutive unchanged polls before a non-empty snapshot becomes
    /// persistable.
    /// </summary>
    public const int RequiredStableCountPolls = 3;

    /// <summary>
    /// Bound passive retries for a genuinely empty catalog before reporting unavailable.
    /// </summary>
    public static readonly TimeSpan EmptyProxyBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wait budget for a user/agent-initiated refresh.
    /// </summary>
    public static readonly TimeSpan OnDemandWaitBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A loaded component server is a necessary, not complete, readiness condition.
    /// </summary>
    public static bool IsComponentServerReady(bool isComponentServer, bool isLoading)
        => isComponentServer && !isLoading;

    /// <summary>
    /// Only an explicit on-demand request may initialize the component server.
    /// </summary>
    public static bool MayInitializeComponentServer(GrasshopperCatalogRequestOrigin origin)
        => origin == GrasshopperCatalogRequestOrigin.OnDemandRequest;

    /// <summary>
    /// Observe one non-empty settle poll. The previous pair must equal the current pair to
    /// extend the streak. A new pair restarts the streak at 1, never shares history.
    /// </summary>
    public static (int streak, bool isStable) ObserveSettledCounts(
        (int libraryCount, int proxyCount)? previous,
        int libraryCount,
        int proxyCount,
        int currentStreak)
    {
        // A null previous value always restarts the streak, so the first poll can never count as
        // stable.
        if (previous is { } prior &&
            prior.libraryCount == libraryCount &&
            prior.proxyCount == proxyCount)
        {
            // With RequiredStableCountPolls at 3, the sequence goes 1, 2, 3 over three matching
            // polls; stability is reached on the third.
            int nextStreak = currentStreak + 1;
            return (nextStreak, nextStreak >= RequiredStableCountPolls);
        }

        // Any change in either count resets the streak to 1, counting the current poll as the
        // first of a new run.
        return (1, false);
    }

    /// <summary>
    /// Persist only a loaded, non-empty snapshot whose counts have stayed unchanged for
    /// the required window.
    /// </summary>
    public static bool IsDumpPersistable(
        int componentCount,
        bool isLoading,
        bool countsStable)
        => !isLoading && countsStable && componentCount > 0;

    /// <summary>
    /// A snapshot still matches the live component server only when both counts AND
    /// the loading state are unchanged.
    /// </summary>
    public static bool MatchesGateSnapshot(
        int gateLibraryCount,
        int gateProxyCount,
        bool gateIsLoading,
        int liveLibraryCount,
        int liveProxyCount,
        bool liveIsLoading)
        => gateLibraryCount == liveLibraryCount &&
            gateProxyCount == liveProxyCount &&
            gateIsLoading == liveIsLoading;

    /// <summary>
    /// Retry a genuinely empty catalog only while still inside the bounded empty-result
    /// window.
    /// </summary>
    public static bool ShouldRetryEmptyProxies(int proxyCount, TimeSpan elapsed)
        => proxyCount == 0 && elapsed < EmptyProxyBudget;

    /// <summary>
    /// Continue a bounded count-stability poll until the stability budget expires.
    /// </summary>
    public static bool ShouldContinueStabilityPolling(TimeSpan elapsed)
        => elapsed < LibraryStabilityBudget;
}
