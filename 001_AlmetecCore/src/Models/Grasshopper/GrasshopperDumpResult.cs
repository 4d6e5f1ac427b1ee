/*
 * Result of dumping the component catalog, with the number of proxies skipped.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperDumpResult
{
    public GrasshopperCatalog Catalog { get; init; } = new();
    public int SkippedProxyCount { get; init; }
}
