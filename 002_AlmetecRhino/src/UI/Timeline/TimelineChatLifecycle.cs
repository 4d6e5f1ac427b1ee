/*
 * Links chat turns to Timeline commits. FindTurnCommit walks the entries in order and returns the
 * first one that passes every filter: it is a Commit-tier entry, its TurnId parses to the
 * requested turn, its conversation matches when one is given, and it is not the automatic
 * manual-change record. It returns null when no entry qualifies. HasTaggedAssistantMessage reports
 * whether any assistant message carries both the turn id and the conversation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Events;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.UI.Timeline;

/// <summary>
/// Resolves Timeline events to chat turn commits (never State-tier document headers).
/// </summary>
public static class TimelineChatCommitResolver
{
    public static TimelineLogEntry FindTurnCommit(
        IReadOnlyList<TimelineLogEntry> entries,
        Guid turnId,
        Guid? conversationId)
    {
        foreach (TimelineLogEntry entry in entries)
        {
            // Skips every tier other than Commit, such as State-tier document entries.
            if (entry.Tier != Core.Timeline.TimelineTier.Commit)
            {
                continue;
            }

            // An entry whose TurnId is missing or does not parse is skipped rather than raising an
            // error.
            if (!Guid.TryParse(entry.TurnId, out Guid entryTurnId) || entryTurnId != turnId)
            {
                continue;
            }

            if (!MatchesConversation(entry, conversationId))
            {
                continue;
            }

            if (IsManualChangeCommit(entry))
            {
                continue;
            }

            return entry;
        }

        return null;
    }

    private static bool MatchesConversation(TimelineLogEntry entry, Guid? conversationId)
    {
        // A null conversationId matches every entry, including entries whose ConversationId is
        // missing or cannot be parsed.
        if (!conversationId.HasValue)
        {
            return true;
        }

        return Guid.TryParse(entry.ConversationId, out Guid entryConversationId)
            && entryConversationId == conversationId.Value;
    }

    private static bool IsManualChangeCommit(TimelineLogEntry entry)
    {
        // Both strings must match exactly (ordinal comparison). A commit that repeats only the
        // message with a different description is still treated as a turn commit.
        return string.Equals(entry.Message, "Manual user change", StringComparison.Ordinal)
            && string.Equals(
                entry.Description,
                "Document changes made outside an Almetec turn, recorded automatically.",
                StringComparison.Ordinal);
    }
}

/// <summary>
/// Gates chat Timeline restore until an assistant reply is tagged to the committed turn.
/// </summary>
public static class TimelineChatRestoreGate
{
    public static bool HasTaggedAssistantMessage(
        IEnumerable<DisplayMessage> messages,
        Guid turnId,
        Guid conversationId)
    {
        // All three conditions must hold on the same message. An empty sequence returns false.
        return messages.Any(message =>
            message.Role == MessageRole.Assistant
            && message.TimelineTurnId == turnId
            && message.TimelineConversationId == conversationId);
    }
}
