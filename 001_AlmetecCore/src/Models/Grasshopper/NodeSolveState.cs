/*
 * Solve outcome for one graph node: its messages and the output ports that came out empty.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class NodeSolveState
{
    [JsonPropertyName("nodeId")]
    public string NodeId { get; init; } = string.Empty;

    [JsonPropertyName("messages")]
    public List<SolveMessage> Messages { get; init; } = new();

    [JsonPropertyName("emptyOutputs")]
    public List<SolvePort> EmptyOutputs { get; init; } = new();

    /// <summary>
    /// True only when the node has neither messages nor empty outputs; it is computed, not
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsClean => Messages.Count == 0 && EmptyOutputs.Count == 0;
}
