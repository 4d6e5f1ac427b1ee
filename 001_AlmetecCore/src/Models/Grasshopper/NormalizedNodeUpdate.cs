/*
 * Change to an existing node, keyed by its instance guid: an optional new value and optional min
 * and max.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class NormalizedNodeUpdate
{
    [JsonPropertyName("instanceGuid")]
    public string InstanceGuid { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }

    [JsonPropertyName("min")]
    public double? Min { get; init; }

    [JsonPropertyName("max")]
    public double? Max { get; init; }
}
