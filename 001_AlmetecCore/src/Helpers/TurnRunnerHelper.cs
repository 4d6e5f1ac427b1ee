/*
 * Turns agent names, tool names, stop reasons, error codes and stages from the turn stream into
 * text shown to the user. Every lookup is an exact, case-sensitive match with a fallback arm.
 */
using System.Text.Json;

using Almetec.Core.Enums;

namespace Almetec.Core.Helpers;

public static class TurnRunnerHelper
{
    /// <summary>
    /// Unlisted names, including null, are returned unchanged.
    /// </summary>
    public static string GetAgentDisplayName(string? agentName)
    {
        return agentName switch
        {
            "modeler" => "Modeler",
            "general_agent" => "General Agent",
            "visual_analyzer" => "Visual Analyzer",
            "command_creator" => "Command Creator",
            "space_planner" => "Space Planner",
            "surface_editor" => "Surface Editor",
            "geometry_creator" => "Geometry Creator",
            "furniture_placer" => "Furniture Placer",
            "hosted_family_placer" => "Hosted Family Placer",
            "system_family_creator" => "System Family Creator",
            _ => agentName!
        };
    }

    public static string GetToolDisplayName(string toolName)
    {
        return toolName switch
        {
            "search_api" => "Searching API",
            "web_search" => "Web search",
            "ask_user" => "Waiting for your input",
            _ => "Using tool"
        };
    }

    /// <summary>
    /// Returns null when nothing should be shown. For example, "completed" after streamed text
    /// gives null, while "cancelled" with nothing streamed gives "Request cancelled".
    /// </summary>
    public static string? GetCompletionMessage(string? reason, string? explanation, bool hasStreamedContent)
    {
        bool suppressMessage = hasStreamedContent && (reason == "completed" || reason == "cancelled");
        if (suppressMessage)
            return null;

        // The limit reasons show their advice even after streaming. The explanation is used only
        // for other reasons, and only when nothing was streamed.
        return reason switch
        {
            "max_steps" => "This task is quite complex. Consider breaking it into smaller requests.",
            "max_retries" => "I couldn't complete this request. Try breaking it into simpler steps.",
            "loop_detected" => "I seem to be repeating myself. Try rephrasing your request.",
            "cancelled" => "Request cancelled",
            _ when !hasStreamedContent && !string.IsNullOrWhiteSpace(explanation) => explanation,
            _ => null
        };
    }

    /// <summary>
    /// A timeout wins over any error text. Otherwise "Compilation" anywhere in the text, ignoring
    /// case, marks a compile error, and everything else, including null, counts as Runtime.
    /// </summary>
    public static ExecutionErrorType GetErrorType(bool timedOut, string? error)
    {
        if (timedOut)
        {
            return ExecutionErrorType.Timeout;
        }

        if (error != null && error.Contains("Compilation", StringComparison.OrdinalIgnoreCase))
        {
            return ExecutionErrorType.Compilation;
        }

        return ExecutionErrorType.Runtime;
    }

    /// <summary>
    /// The first group passes the server message through as it is. INTERNAL_ERROR prefixes it, and
    /// unknown codes use the message or a generic text when it is blank.
    /// </summary>
    public static string GetFriendlyErrorMessage(string? errorCode, string? message)
    {
        return errorCode switch
        {
            "USAGE_LIMIT_EXCEEDED" or "EMAIL_VERIFICATION_REQUIRED" or "INVALID_REQUEST" => message!,
            "LLM_TIMEOUT" or "chunk_timeout" => "Request timed out. Please try again.",
            "LLM_CANCELLED" => "Request cancelled",
            "LLM_PROVIDER_ERROR" => "The AI service is temporarily unavailable. Please try again in a moment.",
            "MAX_ITERATIONS" => "This task is quite complex. Consider breaking it into smaller requests.",
            "INTERNAL_ERROR" => $"Server error: {message}",
            "stream_ended" => "Connection lost. Please try again.",
            "auth_failed" => "Login expired. Please log in again.",
            _ => string.IsNullOrWhiteSpace(message) ? "An error occurred" : message
        };
    }

    public static string GetThinkingStatus(string? stage)
    {
        return stage switch
        {
            "analyzing" => "Analyzing",
            _ => "Thinking"
        };
    }

    /// <summary>
    /// Any non-blank tool_name gives the same fixed text. TryGetProperty requires the element to be
    /// a JSON object.
    /// </summary>
    public static string? GetToolProgressMessage(JsonElement toolCallData)
    {
        string? toolName = toolCallData.TryGetProperty("tool_name", out JsonElement nameEl) ? nameEl.GetString() : null;

        if (string.IsNullOrWhiteSpace(toolName))
            return null;

        return "Tool call...";
    }
}
