/*
 * Holds the "detail" text of an error response, empty when absent.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Api;

public class ErrorResponse
{
    [JsonPropertyName("detail")] public string Detail { get; init; } = "";
}
