/*
 * Reads a server-sent-events stream line by line, building each event from its "event: " and
 * "data: " lines and handling it when a blank line ends it. Each event of a recognized type is
 * parsed as JSON and handed to the caller's callback. ToolUseEnd, TurnComplete and Error events
 * also have their payload copied into a TurnResult, which is returned at once. Every line read
 * gets its own 120-second timeout linked to the caller's token, so a stalled server yields a
 * chunk_timeout error. A stream that closes without one of those three events is reported as
 * stream_ended.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Api;
using Almetec.Core.Constants;
using Almetec.Core.Enums;

namespace Almetec.Core.Services.SSE;

public static class SSEEventParser
{
    /// <summary>
    /// Applies to each line separately, not to the whole stream, because the timer starts again for
    /// every read.
    /// </summary>
    private static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(120);

    public static async Task<TurnResult> ParseStreamAsync(Stream stream, Action<SSEEvent> onEvent, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream);
        string? currentEvent = null;
        string? currentData = null;
        var result = new TurnResult();

        while (!cancellationToken.IsCancellationRequested)
        {
            string? line;
            try
            {
                // A new linked source for each line lets the timeout fire on its own while still
                // honoring caller cancellation, and disposing it each time stops its timer.
                using var lineCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                lineCts.CancelAfter(ChunkTimeout);
                line = await reader.ReadLineAsync(lineCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the per-line timeout from caller cancellation: if the
                // caller's token fired, the exception propagates instead of becoming
                // chunk_timeout.
                result.IsError = true;
                result.ErrorCode = "chunk_timeout";
                result.ErrorMessage = "Server stopped responding (no data for 120 seconds)";
                return result;
            }

            // Null means the stream closed, so control falls through to the stream_ended check.
            if (line == null)
                break;

            // Only the exact prefix with one space is matched; a later line of the same kind
            // overwrites the earlier one, so several data lines are never joined. For example
            // "data: {}" slices from index 6 to give "{}".
            if (line.StartsWith("event: ", StringComparison.Ordinal))
            {
                currentEvent = line[7..];
            }
            else if (line.StartsWith("data: ", StringComparison.Ordinal))
            {
                currentData = line[6..];
            }
            else if (line.Length == 0 && currentEvent != null && currentData != null)
            {
                // A blank line is handled only when both fields are set; otherwise it is ignored
                // and any field already collected is kept.
                var eventType = SSEEvent.ParseEventType(currentEvent);
                // Unrecognized types skip the callback but still reach the reset below.
                if (eventType != null)
                {
                    try
                    {
                        var dataElement = JsonDocument.Parse(currentData).RootElement;
                        // Clone detaches the element from the parsed document so the callback can
                        // keep it after this iteration.
                        var evt = new SSEEvent { Type = eventType.Value, Data = dataElement.Clone() };

                        // The callback runs before the switch, so the caller also sees the event
                        // that ends the turn.
                        onEvent(evt);

                        // Any other type has gone only to the callback, and reading continues.
                        switch (eventType.Value)
                        {
                            case SSEEventType.ToolUseEnd:
                                PopulateToolUseEnd(result, dataElement);
                                return result;
                            case SSEEventType.TurnComplete:
                                PopulateTurnComplete(result, dataElement);
                                return result;
                            case SSEEventType.Error:
                                PopulateError(result, dataElement);
                                return result;
                        }
                    }
                    catch (JsonException)
                    {
                        // Ignore malformed JSON
                    }
                }

                // Malformed JSON also reaches this reset, because the catch above swallows it.
                currentEvent = null;
                currentData = null;
            }
        }

        // A TurnResult with no terminal flag (tool_use_end / turn_complete / error)
        // means the stream ended unexpectedly.
        if (!result.IsComplete && !result.IsError && !result.NeedsToolExecution)
        {
            // Also reached when the caller cancels between lines, since the loop then exits with
            // no flag set.
            result.IsError = true;
            result.ErrorCode = "stream_ended";
            result.ErrorMessage = "SSE stream ended unexpectedly";
        }

        return result;
    }

    /// <summary>
    /// Marks a turn that paused so tools can run. A missing id or name becomes an empty string and
    /// a missing input becomes a default JsonElement. Each list is read only when its value is a
    /// JSON array, and elements are cloned so they outlive the document.
    /// </summary>
    private static void PopulateToolUseEnd(TurnResult result, JsonElement data)
    {
        result.NeedsToolExecution = true;
        if (data.TryGetProperty("model", out var modelEl))
            result.Model = modelEl.GetString();

        if (data.TryGetProperty("agent_name", out var agentEl))
            result.AgentName = ParseAgentName(agentEl.GetString());

        result.Context = ParseContextUsage(data);

        if (data.TryGetProperty("assistant_message", out var assistantMessage))
            result.AssistantMessage = assistantMessage.Clone();

        if (data.TryGetProperty("tool_uses", out var tools) && tools.ValueKind == JsonValueKind.Array)
        {
            foreach (var tool in tools.EnumerateArray())
            {
                var id = tool.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
                var name = tool.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                var input = tool.TryGetProperty("input", out var inputEl) ? inputEl.Clone() : default(JsonElement);
                result.ToolUses.Add(new ToolUseInfo { Id = id, Name = name, Input = input });
            }
        }

        if (data.TryGetProperty("server_tool_results", out var serverResults) && serverResults.ValueKind == JsonValueKind.Array)
        {
            foreach (var sr in serverResults.EnumerateArray())
            {
                var toolUseId = sr.TryGetProperty("tool_use_id", out var tuid) ? (tuid.GetString() ?? "") : "";
                var content = sr.TryGetProperty("content", out var c) ? (c.GetString() ?? "") : "";
                // A missing is_error counts as false.
                var isError = sr.TryGetProperty("is_error", out var ie) && ie.GetBoolean();
                result.ServerToolResults.Add(new ServerToolResult { ToolUseId = toolUseId, Content = content, IsError = isError });
            }
        }

        if (data.TryGetProperty("intermediate_messages", out var intermediate) && intermediate.ValueKind == JsonValueKind.Array)
        {
            foreach (var msg in intermediate.EnumerateArray())
                result.IntermediateMessages.Add(msg.Clone());
        }
    }

    private static void PopulateTurnComplete(TurnResult result, JsonElement data)
    {
        result.IsComplete = true;
        // Unlike model and agent_name, these two are set to null when absent.
        result.Text = data.TryGetProperty("text", out var text) ? text.GetString() : null;
        result.StopReason = data.TryGetProperty("stop_reason", out var stopReason) ? stopReason.GetString() : null;

        if (data.TryGetProperty("model", out var modelEl))
            result.Model = modelEl.GetString();

        if (data.TryGetProperty("agent_name", out var agentEl))
            result.AgentName = ParseAgentName(agentEl.GetString());

        result.Context = ParseContextUsage(data);
    }

    private static ContextUsage? ParseContextUsage(JsonElement data)
    {
        // A missing context and a JSON null context both give null; anything else is deserialized
        // with the shared options.
        if (!data.TryGetProperty("context", out var contextEl) || contextEl.ValueKind == JsonValueKind.Null)
            return null;

        return JsonSerializer.Deserialize<ContextUsage>(contextEl.GetRawText(), JsonDefaults.Options);
    }

    /// <summary>
    /// Maps the names sent by the server to the enum; an empty or unknown name gives null rather
    /// than an exception.
    /// </summary>
    private static AgentName? ParseAgentName(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return value switch
        {
            "orchestrator" => AgentName.Orchestrator,
            "command_creator" => AgentName.CommandCreator,
            "general_agent" => AgentName.GeneralAgent,
            "visual_analyzer" => AgentName.VisualAnalyzer,
            "space_planner" => AgentName.SpacePlanner,
            "modeler" => AgentName.Modeler,
            "surface_editor" => AgentName.SurfaceEditor,
            "geometry_creator" => AgentName.GeometryCreator,
            "furniture_placer" => AgentName.FurniturePlacer,
            "hosted_family_placer" => AgentName.HostedFamilyPlacer,
            "system_family_creator" => AgentName.SystemFamilyCreator,
            _ => null
        };
    }

    private static void PopulateError(TurnResult result, JsonElement data)
    {
        result.IsError = true;
        // The defaults apply only when the property is missing; a property present as JSON null
        // leaves null.
        result.ErrorCode = data.TryGetProperty("error_code", out var code) ? code.GetString() : "unknown";
        result.ErrorMessage = data.TryGetProperty("message", out var msg) ? msg.GetString() : "Unknown error";
    }
}
