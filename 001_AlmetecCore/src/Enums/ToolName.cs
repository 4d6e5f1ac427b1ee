/*
 * Nine tool identifiers, a subset of the TurnRunnerConstants.ToolNames strings; JSON goes through
 * ToolNameConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(ToolNameConverter))]
public enum ToolName
{
    ExecuteCode,
    Delegate,
    ListFiles,
    ReadFile,
    ListInstances,
    SaveCommand,
    AskUser,
    SearchApi,
    WebSearch
}
