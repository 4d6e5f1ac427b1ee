/*
 * Holds one parsed server-sent event as a type plus raw JSON data. ParseEventType maps wire event
 * names to SSEEventType values.
 */
using System.Text.Json;

namespace Almetec.Core.Models.Api;

public class SSEEvent
{
    public SSEEventType Type { get; set; }
    public JsonElement Data { get; set; }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown names return null, not a default type, so
    /// callers can skip the event.
    /// </summary>
    public static SSEEventType? ParseEventType(string eventName) => eventName switch
    {
        "message_created" => SSEEventType.MessageCreated,
        "thinking" => SSEEventType.Thinking,
        "tool_call" => SSEEventType.ToolCall,
        "stream_delta" => SSEEventType.StreamDelta,
        "stream_reset" => SSEEventType.StreamReset,
        "compaction_started" => SSEEventType.CompactionStarted,
        "context_compacted" => SSEEventType.ContextCompacted,
        "tool_use_end" => SSEEventType.ToolUseEnd,
        "turn_complete" => SSEEventType.TurnComplete,
        "error" => SSEEventType.Error,
        _ => null
    };
}
