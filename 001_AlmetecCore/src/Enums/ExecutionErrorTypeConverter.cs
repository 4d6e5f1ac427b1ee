/*
 * Converts ExecutionErrorType to and from lowercase snake_case JSON strings, with Runtime as the
 * fallback in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

public class ExecutionErrorTypeConverter : JsonConverter<ExecutionErrorType>
{
    public override ExecutionErrorType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        // Case-sensitive: "Timeout" is not matched and, like null or unknown text, reads as
        // Runtime.
        return value switch
        {
            "compilation" => ExecutionErrorType.Compilation,
            "runtime" => ExecutionErrorType.Runtime,
            "timeout" => ExecutionErrorType.Timeout,
            "no_code" => ExecutionErrorType.NoCode,
            "security" => ExecutionErrorType.Security,
            "cancelled" => ExecutionErrorType.Cancelled,
            _ => ExecutionErrorType.Runtime
        };
    }

    public override void Write(Utf8JsonWriter writer, ExecutionErrorType value, JsonSerializerOptions options)
    {
        // An unlisted enum value writes "runtime", so it reads back as Runtime rather than as its
        // own value.
        string str = value switch
        {
            ExecutionErrorType.Compilation => "compilation",
            ExecutionErrorType.Runtime => "runtime",
            ExecutionErrorType.Timeout => "timeout",
            ExecutionErrorType.NoCode => "no_code",
            ExecutionErrorType.Security => "security",
            ExecutionErrorType.Cancelled => "cancelled",
            _ => "runtime"
        };
        writer.WriteStringValue(str);
    }
}
