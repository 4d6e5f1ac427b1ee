/*
 * One node in the normalized graph: an id, component name, optional component guid, kind, optional
 * raw JSON value, optional slider bounds and a canvas position. Position is a list rather than a
 * point, and PivotX and PivotY read its first two entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class NormalizedNode
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("component")]
    public string Component { get; init; } = string.Empty;

    [JsonPropertyName("componentGuid")]
    public string? ComponentGuid { get; init; }

    [JsonPropertyName("kind")]
    public GraphNodeKind Kind { get; init; }

    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }

    [JsonPropertyName("min")]
    public double? Min { get; init; }

    [JsonPropertyName("max")]
    public double? Max { get; init; }

    /// <summary>
    /// Defaults to the origin [0, 0] when no position is given.
    /// </summary>
    [JsonPropertyName("position")]
    public List<double> Position { get; init; } = new() { 0, 0 };

    /// <summary>
    /// A short list falls back to 0, so [5] gives PivotX 5 and PivotY 0, and [] gives 0 for both.
    /// </summary>
    public double PivotX => Position.Count > 0 ? Position[0] : 0;
    public double PivotY => Position.Count > 1 ? Position[1] : 0;
}
