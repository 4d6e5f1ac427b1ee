/*
 * One solver message for a node: its level and its text.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class SolveMessage
{
    [JsonPropertyName("level")]
    public SolveMessageLevel Level { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;
}
