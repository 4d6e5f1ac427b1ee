/*
 * Categories of failed code execution; their JSON form comes from ExecutionErrorTypeConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(ExecutionErrorTypeConverter))]
public enum ExecutionErrorType
{
    Compilation,
    Runtime,
    Timeout,
    NoCode,
    Security,
    Cancelled
}
