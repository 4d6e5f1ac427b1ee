/*
 * A whole graph in the normalized schema: a version number defaulting to 1, nodes and edges.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class NormalizedGraph
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("nodes")]
    public List<NormalizedNode> Nodes { get; init; } = new();

    [JsonPropertyName("edges")]
    public List<GraphEdge> Edges { get; init; } = new();
}
