/*
 * Serializes ConversationMode as "command" or "agentic" JSON strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class ConversationModeConverter : JsonConverter<ConversationMode>
{
    public override ConversationMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Compares lowercased, so "COMMAND" also matches; anything else, including null, becomes
        // Agentic.
        return value?.ToLowerInvariant() switch
        {
            "command" => ConversationMode.Command,
            _ => ConversationMode.Agentic
        };
    }

    public override void Write(Utf8JsonWriter writer, ConversationMode value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value == ConversationMode.Command ? "command" : "agentic");
    }
}
