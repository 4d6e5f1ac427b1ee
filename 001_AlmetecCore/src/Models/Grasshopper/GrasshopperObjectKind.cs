/*
 * JSON converter for GrasshopperObjectKind. Read lower-cases its input, so "floatingParameter",
 * "FloatingParameter" and "floatingparameter" all match, and the camel-case "floatingParameter"
 * that Write emits reads back to the same value. Any unknown value, or a JSON null, reads as
 * Component, and any value other than FloatingParameter or Special writes as "component".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public class GrasshopperObjectKindConverter : JsonConverter<GrasshopperObjectKind>
{
    public override GrasshopperObjectKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // An unknown or missing value defaults to Component.
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "floatingparameter" => GrasshopperObjectKind.FloatingParameter,
            "special" => GrasshopperObjectKind.Special,
            _ => GrasshopperObjectKind.Component
        };
    }

    public override void Write(Utf8JsonWriter writer, GrasshopperObjectKind value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            GrasshopperObjectKind.FloatingParameter => "floatingParameter",
            GrasshopperObjectKind.Special => "special",
            _ => "component"
        });
    }
}
