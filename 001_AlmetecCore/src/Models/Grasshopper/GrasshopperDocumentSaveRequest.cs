/*
 * Request to save the Grasshopper document, with an optional path and an overwrite flag.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperDocumentSaveRequest
{
    [JsonPropertyName("path")]
    public string? Path { get; init; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}
