/*
 * Converts AgentName to and from snake_case JSON strings. Write delegates to AgentNameHelper, so
 * each of the eleven listed names round-trips.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class AgentNameConverter : JsonConverter<AgentName>
{
    public override AgentName Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Matching is case-sensitive, and an unknown value or a JSON null falls back to
        // Orchestrator rather than failing.
        return value switch
        {
            "orchestrator" => AgentName.Orchestrator,
            "command_creator" => AgentName.CommandCreator,
            "general_agent" => AgentName.GeneralAgent,
            "visual_analyzer" => AgentName.VisualAnalyzer,
            "space_planner" => AgentName.SpacePlanner,
            "modeler" => AgentName.Modeler,
            "surface_editor" => AgentName.SurfaceEditor,
            "geometry_creator" => AgentName.GeometryCreator,
            "furniture_placer" => AgentName.FurniturePlacer,
            "hosted_family_placer" => AgentName.HostedFamilyPlacer,
            "system_family_creator" => AgentName.SystemFamilyCreator,
            _ => AgentName.Orchestrator
        };
    }

    public override void Write(Utf8JsonWriter writer, AgentName value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(AgentNameHelper.ToSnakeCase(value));
    }
}
