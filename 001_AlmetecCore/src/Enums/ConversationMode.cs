/*
 * The two conversation modes, with JSON handled by ConversationModeConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(ConversationModeConverter))]
public enum ConversationMode
{
    Agentic,
    Command
}
