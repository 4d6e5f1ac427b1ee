/*
 * Outcome of building a graph on the canvas: success or an error, the placed instances keyed by
 * node id, per-node solve state, and optional viewport and canvas screenshots. The factories give
 * the two starting shapes, and the screenshot properties are settable so they can be filled in
 * after construction.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class GraphBuildResult
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("createdCount")]
    public int CreatedCount { get; init; }

    [JsonPropertyName("instances")]
    public Dictionary<string, string> Instances { get; init; } = new();

    [JsonPropertyName("solveState")]
    public List<NodeSolveState> SolveState { get; init; } = new();

    // Screenshots ride along on the build result.
    [JsonPropertyName("viewportImage")]
    public string? ViewportImage { get; set; }

    [JsonPropertyName("canvasImage")]
    public string? CanvasImage { get; set; }

    /// <summary>
    /// CreatedCount is taken from the instances dictionary at creation, so later additions to that
    /// same dictionary are not reflected in it; a null solveState becomes an empty list.
    /// </summary>
    public static GraphBuildResult Succeeded(
        Dictionary<string, string> instances,
        List<NodeSolveState>? solveState = null) =>
        new()
        {
            Success = true,
            CreatedCount = instances.Count,
            Instances = instances,
            SolveState = solveState ?? new List<NodeSolveState>()
        };

    /// <summary>
    /// A failed result keeps zero created, empty instances and empty solve state.
    /// </summary>
    public static GraphBuildResult Failed(string error) =>
        new()
        {
            Success = false,
            Error = error
        };
}
