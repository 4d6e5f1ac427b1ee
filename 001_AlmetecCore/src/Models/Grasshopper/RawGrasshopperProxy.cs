/*
 * A component proxy as read directly from Grasshopper, with names, guid, categories, obsolete,
 * component and special flags, and raw input and output parameters.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class RawGrasshopperProxy
{
    public string Name { get; init; } = string.Empty;
    public string NickName { get; init; } = string.Empty;
    public string ComponentGuid { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Category { get; init; }
    public string? SubCategory { get; init; }
    public bool Obsolete { get; init; }
    public bool IsComponent { get; init; }
    public bool IsSpecial { get; init; }
    public List<RawGrasshopperParameter> Inputs { get; init; } = new();
    public List<RawGrasshopperParameter> Outputs { get; init; } = new();
}
