/*
 * Holds two converters: Platform as "revit" or "rhino", and PlatformVersion as a bare version
 * string. Unknown input defaults to Rhino or Rhino8.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class PlatformConverter : JsonConverter<Platform>
{
    public override Platform Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Case-insensitive: only "revit" selects Revit; null and every other string read as Rhino.
        return value?.ToLowerInvariant() switch
        {
            "revit" => Platform.Revit,
            _ => Platform.Rhino
        };
    }

    public override void Write(Utf8JsonWriter writer, Platform value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value == Platform.Revit ? "revit" : "rhino");
    }
}

public class PlatformVersionConverter : JsonConverter<PlatformVersion>
{
    public override PlatformVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Exact string match; a JSON number such as 2025 is not a string token, and "2024" or null
        // reads as Rhino8.
        return value switch
        {
            "8" => PlatformVersion.Rhino8,
            "2025" => PlatformVersion.Revit2025,
            "2026" => PlatformVersion.Revit2026,
            "2027" => PlatformVersion.Revit2027,
            _ => PlatformVersion.Rhino8
        };
    }

    public override void Write(Utf8JsonWriter writer, PlatformVersion value, JsonSerializerOptions options)
    {
        // The platform is implied by the version string, so "8" always means Rhino and the years
        // mean Revit.
        string versionStr = value switch
        {
            PlatformVersion.Rhino8 => "8",
            PlatformVersion.Revit2025 => "2025",
            PlatformVersion.Revit2026 => "2026",
            PlatformVersion.Revit2027 => "2027",
            _ => "8"
        };
        writer.WriteStringValue(versionStr);
    }
}
