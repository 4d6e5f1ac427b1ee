/*
 * Converts AttachmentSource values to and from lowercase JSON strings. Reading ignores case. Any
 * unrecognised or null string is read as File, and File plus any other unlisted value is written
 * as "file".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class AttachmentSourceConverter : JsonConverter<AttachmentSource>
{
    public override AttachmentSource Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null, and the null falls through to the default arm,
        // so the read still yields File.
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "viewport" => AttachmentSource.Viewport,
            "canvas" => AttachmentSource.Canvas,
            _ => AttachmentSource.File
        };
    }

    public override void Write(Utf8JsonWriter writer, AttachmentSource value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            AttachmentSource.Viewport => "viewport",
            AttachmentSource.Canvas => "canvas",
            _ => "file"
        });
    }
}
