/*
 * Converts solve message levels to and from lowercase JSON strings, with Remark as the fallback in
 * both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

public sealed class SolveMessageLevelConverter : JsonConverter<SolveMessageLevel>
{
    /// <summary>
    /// Matching ignores case, so "Warning" reads as Warning. A JSON null or an unknown string
    /// becomes Remark instead of an error.
    /// </summary>
    public override SolveMessageLevel Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // 把 JSON 字符串 "error" 读成 C# 类型 SolveMessageLevel。
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "error" => SolveMessageLevel.Error,
            "warning" => SolveMessageLevel.Warning,
            _ => SolveMessageLevel.Remark
        };
    }

    /// <summary>
    /// Remark and any undefined value are both written as "remark".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SolveMessageLevel value, JsonSerializerOptions options)
    {
        // 把 SolveMessageLevel 写成 JSON 字符串 "error"。
        writer.WriteStringValue(value switch
        {
            SolveMessageLevel.Error => "error",
            SolveMessageLevel.Warning => "warning",
            _ => "remark"
        });
    }
}
