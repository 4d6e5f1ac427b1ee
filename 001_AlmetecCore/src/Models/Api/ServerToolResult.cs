namespace Almetec.Core.Models.Api;

/// <summary>
/// Result from a server-side tool execution
/// </summary>
public class ServerToolResult
{
    /// <summary>
    /// Empty-string defaults keep these never null for serialization and comparison.
    /// </summary>
    public string ToolUseId { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsError { get; set; }
}


public class ToolResultBlock
{
    public string ToolUseId { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsError { get; set; }
}
