using System.Text.Json;

namespace Almetec.Core.Models.Api;

/// <summary>
/// One tool call the server asked for in a tool_use_end event.
/// </summary>
public class ToolUseInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public JsonElement Input { get; init; }
}
