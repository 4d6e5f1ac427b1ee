using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

/// <summary>
/// One read of the Grasshopper canvas: the normalized graph plus the
/// object guid of every placed instance, keyed by graph node id.
/// </summary>
public sealed class CanvasSnapshot
{
    /// <summary>
    /// Instances maps graph node id to canvas object guid; a node without an entry has no placed
    /// instance.
    /// </summary>
    [JsonPropertyName("graph")]
    public NormalizedGraph Graph { get; init; } = new();

    [JsonPropertyName("instances")]
    public Dictionary<string, string> Instances { get; init; } = new();
}
