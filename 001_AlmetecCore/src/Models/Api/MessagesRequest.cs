/*
 * Shapes the JSON body of a messages request. The history is kept as raw JsonElements, so each
 * message is written out exactly as it is held, without a typed model of its blocks. Beside it, a
 * TurnContext carries the platform and version, mode, document context, readable folders,
 * attachments, compaction support and an optional saved-command context. Every nested type is a
 * plain property bag, and every name on the wire comes from its attribute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Enums;

namespace Almetec.Core.Models.Api;

/// <summary>
/// Body of POST /v1/messages and /v1/messages/compact: the whole history plus the turn context.
/// </summary>
public class MessagesRequest
{
    /// <summary>
    /// The initializer makes an absent messages field an empty list rather than null.
    /// </summary>
    [JsonPropertyName("messages")] public List<JsonElement> Messages { get; init; } = [];
    [JsonPropertyName("context")] public TurnContext? Context { get; init; }
    [JsonPropertyName("model_name")] public string? ModelName { get; init; }
    [JsonPropertyName("conversation_id")] public Guid? ConversationId { get; init; }
    [JsonPropertyName("agent_name")] public string? AgentName { get; init; }
    [JsonPropertyName("subagent_scope")] public string? SubagentScope { get; init; }
}

public class TurnContext
{
    [JsonPropertyName("platform")] public Platform Platform { get; init; }
    [JsonPropertyName("platform_version")] public PlatformVersion? PlatformVersion { get; init; }
    [JsonPropertyName("client_version")] public string? ClientVersion { get; init; }
    [JsonPropertyName("mode")] public ConversationMode? Mode { get; init; }
    /// <summary>
    /// A nullable JsonElement lets the document context be any JSON value, or be left out entirely.
    /// </summary>
    [JsonPropertyName("document_context")] public JsonElement? DocumentContext { get; init; }
    [JsonPropertyName("allowed_read_paths")] public List<string>? AllowedReadPaths { get; init; }
    [JsonPropertyName("attachments")] public UserAttachments? Attachments { get; init; }
    /// <summary>
    /// This is a plain bool, so when it is not set it is sent as false.
    /// </summary>
    [JsonPropertyName("supports_compaction")] public bool SupportsCompaction { get; init; }
    [JsonPropertyName("target_platform")] public Platform? TargetPlatform { get; init; }
    [JsonPropertyName("target_port")] public int? TargetPort { get; init; }
    /// <summary>
    /// Unlike the init-only properties above it, this one has a setter, so the command context can
    /// be attached after the TurnContext is built.
    /// </summary>
    [JsonPropertyName("command")] public CommandContext? Command { get; set; }
}

public class CommandContext
{
    [JsonPropertyName("command_id")] public Guid? CommandId { get; set; }
    [JsonPropertyName("command_name")] public string? CommandName { get; set; }
    [JsonPropertyName("current_code")] public string? CurrentCode { get; set; }
    [JsonPropertyName("current_usings")] public List<string>? CurrentUsings { get; set; }
}

public class UserAttachments
{
    [JsonPropertyName("images")] public List<ImageAttachment>? Images { get; set; }
    /// <summary>
    /// Like DocumentContext, this holds any JSON shape as it stands.
    /// </summary>
    [JsonPropertyName("mentioned_objects")] public JsonElement? MentionedObjects { get; set; }
    [JsonPropertyName("object_analysis")] public string? ObjectAnalysis { get; set; }
    [JsonPropertyName("mentioned_elements")] public List<MentionedElement>? MentionedElements { get; set; }
    [JsonPropertyName("element_analysis")] public string? ElementAnalysis { get; set; }
}
