/*
 * Four message roles, including Guidance; JSON goes through MessageRoleConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(MessageRoleConverter))]
public enum MessageRole
{
    User,
    Assistant,
    System,
    Guidance
}
