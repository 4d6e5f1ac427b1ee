/*
 * A directed connection between two graph nodes, each side an EdgeEndpoint naming a node and a
 * port.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class GraphEdge
{
    [JsonPropertyName("from")]
    public EdgeEndpoint From { get; init; } = new();

    [JsonPropertyName("to")]
    public EdgeEndpoint To { get; init; } = new();
}
