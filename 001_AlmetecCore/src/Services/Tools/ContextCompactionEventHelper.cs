/*
 * Deserializes a context-compaction event payload and replaces the conversation's API messages
 * with the compacted list. It returns false for a JSON null payload and otherwise returns whatever
 * ReplaceApiMessages reports.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Tools;

internal static class ContextCompactionEventHelper
{
    public static bool TryApply(
        ConversationState state,
        JsonElement data,
        [NotNullWhen(true)] out ContextCompactedData? compacted)
    {
        compacted = JsonSerializer.Deserialize<ContextCompactedData>(data.GetRawText(), JsonDefaults.Options);
        if (compacted == null)
        {
            return false;
        }

        return state.ReplaceApiMessages(compacted.Messages);
    }
}
