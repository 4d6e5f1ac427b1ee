/*
 * Message content in three forms, each writing itself as JSON: text as a bare string, blocks as an
 * array, and raw JSON copied as it is.
 */
using System.Text.Json;
using Almetec.Core.Constants;

namespace Almetec.Core.Models.Api;

public abstract class MessageContent
{
    public abstract void WriteTo(Utf8JsonWriter writer);
}

public sealed class TextContent : MessageContent
{
    public string Text { get; }
    public TextContent(string text) => Text = text;
    public override void WriteTo(Utf8JsonWriter writer) => writer.WriteStringValue(Text);
}

public sealed class BlockContent : MessageContent
{
    public IReadOnlyList<ContentBlock> Blocks { get; }
    public BlockContent(List<ContentBlock> blocks) => Blocks = blocks;

    public override void WriteTo(Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        // Passing the runtime type makes the serializer write the subclass's fields, such as
        // tool_use_id; serializing as ContentBlock would write an empty object.
        foreach (var block in Blocks)
            JsonSerializer.Serialize(writer, block, block.GetType(), JsonDefaults.Options);
        writer.WriteEndArray();
    }
}

public sealed class RawContent : MessageContent
{
    public JsonElement Raw { get; }
    public RawContent(JsonElement raw) => Raw = raw;
    public override void WriteTo(Utf8JsonWriter writer) => Raw.WriteTo(writer);
}
