/*
 * One end of a graph edge: a node id and a port that JSON may give as either a port name or a
 * numeric port index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class EdgeEndpoint
{
    [JsonPropertyName("node")]
    public string Node { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public JsonElement Port { get; init; }

    /// <summary>
    /// Exactly one of PortName and PortIndex is non-null for a string or whole-number port; a
    /// fractional number, null or any other kind gives null for both.
    /// </summary>
    public string? PortName => Port.ValueKind == JsonValueKind.String
        ? Port.GetString()
        : null;

    public int? PortIndex => Port.ValueKind == JsonValueKind.Number && Port.TryGetInt32(out var index)
        ? index
        : null;
}
