/*
 * Outcome of one document operation such as opening or saving, serialized with the operation name,
 * a message, an optional file path and, only where a caller passes it, whether the editor is
 * visible. Ok and Fail are the two factories, and they differ in that Fail never sets the editor
 * flag. The JSON key for that flag uses snake case, unlike the other keys.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

/// <summary>
/// Result of one native document operation.
/// </summary>
public sealed class GrasshopperDocumentOpResult
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("op")]
    public string Op { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("path")]
    public string? Path { get; init; }

    [JsonPropertyName("editor_visible")]
    public bool? EditorVisible { get; init; }

    /// <summary>
    /// Path and editorVisible are optional; when omitted they stay null.
    /// </summary>
    public static GrasshopperDocumentOpResult Ok(string op, string message, string? path = null, bool? editorVisible = null) =>
        new()
        {
            Op = op,
            Success = true,
            Message = message,
            Path = path,
            EditorVisible = editorVisible
        };

    /// <summary>
    /// EditorVisible is left null on every failure.
    /// </summary>
    public static GrasshopperDocumentOpResult Fail(string op, string message, string? path = null) =>
        new()
        {
            Op = op,
            Success = false,
            Message = message,
            Path = path
        };
}
