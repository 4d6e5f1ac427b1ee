/*
 * Converts ToolName to and from snake_case JSON strings, with ExecuteCode as the fallback for
 * unknown values in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class ToolNameConverter : JsonConverter<ToolName>
{
    public override ToolName Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Case-sensitive: "Read_File", null, or any unlisted name all read as ExecuteCode.
        return value switch
        {
            "execute_code" => ToolName.ExecuteCode,
            "delegate" => ToolName.Delegate,
            "list_files" => ToolName.ListFiles,
            "read_file" => ToolName.ReadFile,
            "list_instances" => ToolName.ListInstances,
            "save_command" => ToolName.SaveCommand,
            "ask_user" => ToolName.AskUser,
            "search_api" => ToolName.SearchApi,
            "web_search" => ToolName.WebSearch,
            _ => ToolName.ExecuteCode
        };
    }

    public override void Write(Utf8JsonWriter writer, ToolName value, JsonSerializerOptions options)
    {
        // Each of the nine listed tools round-trips; an unlisted value writes "execute_code".
        string toolStr = value switch
        {
            ToolName.ExecuteCode => "execute_code",
            ToolName.Delegate => "delegate",
            ToolName.ListFiles => "list_files",
            ToolName.ReadFile => "read_file",
            ToolName.ListInstances => "list_instances",
            ToolName.SaveCommand => "save_command",
            ToolName.AskUser => "ask_user",
            ToolName.SearchApi => "search_api",
            ToolName.WebSearch => "web_search",
            _ => "execute_code"
        };
        writer.WriteStringValue(toolStr);
    }
}
