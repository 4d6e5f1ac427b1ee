/*
 * Event data naming a tool call and holding its JSON input.
 */
using System.Text.Json;

namespace Almetec.Core.Models.Events;

public class ToolCallEventArgs : EventArgs
{
    public string ToolName { get; set; } = string.Empty;
    public JsonElement Input { get; set; }
}
