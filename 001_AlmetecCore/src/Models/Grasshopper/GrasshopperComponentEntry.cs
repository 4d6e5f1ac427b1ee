/*
 * One catalogued Grasshopper object: its names, component guid, optional category, subcategory and
 * description, its object kind, and its input and output parameters.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperComponentEntry
{
    public string Name { get; init; } = string.Empty;
    public string NickName { get; init; } = string.Empty;
    public string ComponentGuid { get; init; } = string.Empty;
    public string? Category { get; init; }
    public string? SubCategory { get; init; }
    public string? Description { get; init; }
    public GrasshopperObjectKind Kind { get; init; }
    public List<GrasshopperParameterEntry> Inputs { get; init; } = new();
    public List<GrasshopperParameterEntry> Outputs { get; init; } = new();
}
