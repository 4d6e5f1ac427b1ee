/*
 * JSON converter that maps GraphNodeKind to and from the schema's lower-case names. Read matches
 * case-insensitively, so "Slider" or "PANEL" are accepted, while Write always emits lower case.
 * Any name it does not know reads as Component, so a round trip turns an unrecognised kind into
 * "component".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class GraphNodeKindConverter : JsonConverter<GraphNodeKind>
{
    public override GraphNodeKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The schema speaks lower case ("slider", "panel", ...); an unknown or
        // missing value reads as a plain component.
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "slider" => GraphNodeKind.Slider,
            "panel" => GraphNodeKind.Panel,
            "toggle" => GraphNodeKind.Toggle,
            "persistent" => GraphNodeKind.Persistent,
            _ => GraphNodeKind.Component
        };
    }

    public override void Write(Utf8JsonWriter writer, GraphNodeKind value, JsonSerializerOptions options)
    {
        // Component and any enum value without its own case both write as "component".
        writer.WriteStringValue(value switch
        {
            GraphNodeKind.Slider => "slider",
            GraphNodeKind.Panel => "panel",
            GraphNodeKind.Toggle => "toggle",
            GraphNodeKind.Persistent => "persistent",
            _ => "component"
        });
    }
}
