/*
 * Represents one chat message as a role plus content that is plain text, typed blocks or
 * passthrough JSON. Factory methods build each kind: user text, assistant replies copied from raw
 * JSON, tool results with optional guidance, and messages rebuilt from stored JSON.
 * MessageConverter and ToJsonElement both write the same object with role and content, and reading
 * through the serializer is refused, so messages come back from JSON through FromJsonElement.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Constants;
using Almetec.Core.Enums;

namespace Almetec.Core.Models.Api;

[JsonConverter(typeof(MessageConverter))]
public class Message
{
    public MessageRole Role { get; init; }
    public MessageContent Content { get; init; } = null!;

    public static Message UserText(string text) => new()
    {
        Role = MessageRole.User,
        Content = new TextContent(text)
    };

    public static Message Assistant(JsonElement rawMessage)
    {
        // Clone detaches the content from the caller's document. When "content" is missing this
        // yields an empty array.
        var content = rawMessage.TryGetProperty("content", out var c)
            ? c.Clone()
            : JsonDocument.Parse("[]").RootElement.Clone();
        return new Message
        {
            Role = MessageRole.Assistant,
            Content = new RawContent(content)
        };
    }

    public static Message AssistantText(string text) => new()
    {
        Role = MessageRole.Assistant,
        Content = new TextContent(text)
    };

    /// <summary>
    /// Keeps the order of the results and adds any non-blank guidance as one text block after them,
    /// prefixed "[User Guidance]: ". Empty results with no guidance give an empty array.
    /// </summary>
    public static Message UserToolResults(List<ToolResultBlock> results, string? guidance = null)
    {
        var blocks = new List<ContentBlock>();
        foreach (var result in results)
            blocks.Add(new ToolResultContentBlock
            {
                ToolUseId = result.ToolUseId,
                Content = result.Content,
                IsError = result.IsError
            });

        if (!string.IsNullOrWhiteSpace(guidance))
            blocks.Add(new TextBlock { Text = $"[User Guidance]: {guidance}" });

        return new Message
        {
            Role = MessageRole.User,
            Content = new BlockContent(blocks)
        };
    }

    public static Message UserRawContent(JsonElement content) => new()
    {
        Role = MessageRole.User,
        Content = new RawContent(content.Clone())
    };

    /// <summary>
    /// Needs both "role" and "content"; GetProperty throws when either is missing. The role match
    /// is case-sensitive, so "Assistant", any unknown role or a JSON null becomes User.
    /// </summary>
    public static Message FromJsonElement(JsonElement element)
    {
        var roleStr = element.GetProperty("role").GetString() ?? "user";
        var role = roleStr switch
        {
            "assistant" => MessageRole.Assistant,
            "system" => MessageRole.System,
            _ => MessageRole.User
        };
        var content = element.GetProperty("content");
        return new Message
        {
            Role = role,
            Content = new RawContent(content.Clone())
        };
    }

    /// <summary>
    /// Serializes into a buffer and reparses it. Flush must come before ToArray, or buffered bytes
    /// would be lost, and Clone keeps the returned element usable apart from its document.
    /// </summary>
    public JsonElement ToJsonElement()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WritePropertyName("role");
        JsonSerializer.Serialize(writer, Role, JsonDefaults.Options);
        writer.WritePropertyName("content");
        Content.WriteTo(writer);
        writer.WriteEndObject();
        writer.Flush();
        var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }
}

public class MessageConverter : JsonConverter<Message>
{
    public override Message Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Reading a Message through the serializer always throws; FromJsonElement rebuilds
        // messages from JSON instead.
        throw new NotSupportedException("Message deserialization is not supported.");
    }

    public override void Write(Utf8JsonWriter writer, Message value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("role");
        JsonSerializer.Serialize(writer, value.Role, options);
        writer.WritePropertyName("content");
        value.Content.WriteTo(writer);
        writer.WriteEndObject();
    }
}
