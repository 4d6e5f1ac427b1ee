/*
 * Cached form of a Grasshopper component catalog: the catalog plus the schema version, signature
 * hash, Rhino and Grasshopper versions, dump time and library and skipped-proxy counts it was
 * built under.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class CachedGrasshopperCatalog
{
    public int SchemaVersion { get; init; }
    public string SignatureHash { get; init; } = string.Empty;
    public string RhinoVersion { get; init; } = string.Empty;
    public string GrasshopperVersion { get; init; } = string.Empty;
    public DateTime DumpedUtc { get; init; }
    public int LibraryCount { get; init; }
    public int SkippedProxyCount { get; init; }
    public GrasshopperCatalog Catalog { get; init; } = new();
}
