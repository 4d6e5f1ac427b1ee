/*
 * A set of changes to a normalized graph. Nodes are removed by id string, updated by instance guid
 * through NormalizedNodeUpdate, and added as full nodes; edges are added or removed as whole
 * from/to pairs. Every list defaults to empty.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class NormalizedGraphDiff
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("addNodes")]
    public List<NormalizedNode> AddNodes { get; init; } = new();

    [JsonPropertyName("updateNodes")]
    public List<NormalizedNodeUpdate> UpdateNodes { get; init; } = new();

    [JsonPropertyName("removeNodes")]
    public List<string> RemoveNodes { get; init; } = new();

    [JsonPropertyName("addEdges")]
    public List<GraphEdge> AddEdges { get; init; } = new();

    [JsonPropertyName("removeEdges")]
    public List<GraphEdge> RemoveEdges { get; init; } = new();
}
