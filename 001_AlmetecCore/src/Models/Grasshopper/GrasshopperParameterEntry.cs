/*
 * One input or output parameter in a catalog entry: names, type, optional description and whether
 * it is optional.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperParameterEntry
{
    public string Name { get; init; } = string.Empty;
    public string NickName { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool Optional { get; init; }
}
