/*
 * One parameter as read directly from a component proxy, before it becomes a catalog entry.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class RawGrasshopperParameter
{
    public string Name { get; init; } = string.Empty;
    public string NickName { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool Optional { get; init; }
}
