/*
 * A list of Grasshopper component entries along with a stored Count.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperCatalog
{
    public int Count { get; init; }

    public List<GrasshopperComponentEntry> Components { get; init; } = new();
}
