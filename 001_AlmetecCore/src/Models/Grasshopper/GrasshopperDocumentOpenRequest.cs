/*
 * Request to open a Grasshopper document at the given path, with a force flag.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperDocumentOpenRequest
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("force")]
    public bool Force { get; init; }
}
