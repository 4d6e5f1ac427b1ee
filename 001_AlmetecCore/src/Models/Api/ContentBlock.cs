/*
 * Content blocks for a message body. Each subclass carries a fixed, get-only type discriminator
 * that is written out alongside the block's other fields.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Api;

public abstract class ContentBlock;

public sealed class ToolResultContentBlock : ContentBlock
{
    /// <summary>
    /// Computed, so it is serialized but never set from input.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "tool_result";
    [JsonPropertyName("tool_use_id")] public string ToolUseId { get; init; } = "";
    [JsonPropertyName("content")] public string Content { get; init; } = "";
    [JsonPropertyName("is_error")] public bool IsError { get; init; }
}

public sealed class TextBlock : ContentBlock
{
    [JsonPropertyName("type")] public string Type => "text";
    [JsonPropertyName("text")] public string Text { get; init; } = "";
}
