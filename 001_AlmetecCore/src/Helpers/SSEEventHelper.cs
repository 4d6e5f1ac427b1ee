/*
 * Builds a Thinking server-sent event whose data is a JSON object carrying the message, the stage
 * and an optional block id.
 */
using Almetec.Core.Constants;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Helpers;

public static class SSEEventHelper
{
    public static SSEEvent CreateThinkingEvent(string? message, string? stage, string? blockId = null)
    {
        // block_id is named explicitly. message and stage take whatever naming policy JsonDefaults
        // applies.
        var data = new { message, stage, block_id = blockId };
        return new SSEEvent
        {
            Type = SSEEventType.Thinking,
            Data = System.Text.Json.JsonSerializer.SerializeToElement(data, JsonDefaults.Options)
        };
    }
}
