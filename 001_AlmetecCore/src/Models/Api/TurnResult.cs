using System.Text.Json;

using Almetec.Core.Enums;

namespace Almetec.Core.Models.Api;

/// <summary>
/// Outcome of one streamed turn; NeedsToolExecution, IsComplete and IsError are separate flags, so
/// more than one may be set at once.
/// </summary>
public class TurnResult
{
    public bool NeedsToolExecution { get; set; }
    public bool IsComplete { get; set; }
    public bool IsError { get; set; }
    public JsonElement AssistantMessage { get; set; }
    public string? Text { get; set; }
    public string? StopReason { get; set; }
    public string? Model { get; set; }
    public AgentName? AgentName { get; set; }
    public ContextUsage? Context { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so callers can iterate them without null checks.
    /// </summary>
    public List<ToolUseInfo> ToolUses { get; set; } = [];
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Server-side tool results added to the conversation without user execution
    /// </summary>
    public List<ServerToolResult> ServerToolResults { get; set; } = [];

    /// <summary>
    /// Intermediate messages that must be appended to the conversation
    /// in order before continuing.
    /// </summary>
    public List<JsonElement> IntermediateMessages { get; set; } = [];
}
