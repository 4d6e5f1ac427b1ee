/*
 * Lists the agent roles by name; JSON reading and writing go through AgentNameConverter rather
 * than the default enum handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(AgentNameConverter))]
public enum AgentName
{
    Orchestrator,
    CommandCreator,
    GeneralAgent,
    VisualAnalyzer,
    SpacePlanner,
    Modeler,
    SurfaceEditor,
    GeometryCreator,
    FurniturePlacer,
    HostedFamilyPlacer,
    SystemFamilyCreator
}
