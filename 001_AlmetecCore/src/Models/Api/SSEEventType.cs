/*
 * Event kinds in a server-sent event stream; no JSON converter is attached.
 */
namespace Almetec.Core.Models.Api;

public enum SSEEventType
{
    MessageCreated,
    Thinking,
    ToolCall,
    StreamDelta,
    StreamReset,
    CompactionStarted,
    ContextCompacted,
    ToolUseEnd,
    TurnComplete,
    Error,
}
