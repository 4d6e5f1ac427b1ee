/*
 * Maps each AgentName to its snake_case wire name, the same strings AgentNameConverter reads back.
 */
namespace Almetec.Core.Enums;

public static class AgentNameHelper
{
    /// <summary>
    /// An unlisted enum value writes "orchestrator", matching the converter's read fallback.
    /// </summary>
    public static string ToSnakeCase(this AgentName value) => value switch
    {
        AgentName.Orchestrator => "orchestrator",
        AgentName.CommandCreator => "command_creator",
        AgentName.GeneralAgent => "general_agent",
        AgentName.VisualAnalyzer => "visual_analyzer",
        AgentName.SpacePlanner => "space_planner",
        AgentName.Modeler => "modeler",
        AgentName.SurfaceEditor => "surface_editor",
        AgentName.GeometryCreator => "geometry_creator",
        AgentName.FurniturePlacer => "furniture_placer",
        AgentName.HostedFamilyPlacer => "hosted_family_placer",
        AgentName.SystemFamilyCreator => "system_family_creator",
        _ => "orchestrator"
    };
}
