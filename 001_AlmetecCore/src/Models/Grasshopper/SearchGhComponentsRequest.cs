/*
 * Search request for components: a query string and an optional category filter.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class SearchGhComponentsRequest
{
    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("query")]
    public string Query { get; init; } = string.Empty;
}
