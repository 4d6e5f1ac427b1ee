/*
 * Converts MessageRole to and from lowercase JSON strings, defaulting to User in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class MessageRoleConverter : JsonConverter<MessageRole>
{
    public override MessageRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Lowercasing first makes "Assistant" match; null or unknown text reads as User.
        return value?.ToLowerInvariant() switch
        {
            "user" => MessageRole.User,
            "assistant" => MessageRole.Assistant,
            "system" => MessageRole.System,
            "guidance" => MessageRole.Guidance,
            _ => MessageRole.User
        };
    }

    public override void Write(Utf8JsonWriter writer, MessageRole value, JsonSerializerOptions options)
    {
        // An unlisted role writes "user", unlike ToJsString, which throws for such a value.
        string roleStr = value switch
        {
            MessageRole.User => "user",
            MessageRole.Assistant => "assistant",
            MessageRole.System => "system",
            MessageRole.Guidance => "guidance",
            _ => "user"
        };
        writer.WriteStringValue(roleStr);
    }
}
