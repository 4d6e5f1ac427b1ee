/*
 * Builds short timeline labels for turns and picks the checkpoint to promote. SummarizePrompt
 * keeps the first non-blank line, collapses its whitespace and caps it at 80 characters.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

public static class TurnTimelinePolicy
{
    public const int MaxPromptSummaryLength = 80;
    private const string EmptyPromptSummary = "AI turn";

    public static string SummarizePrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return EmptyPromptSummary;

        // Trimming each line also strips a trailing "\r" from CRLF text.
        var firstMeaningfulLine = prompt
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0);
        if (string.IsNullOrEmpty(firstMeaningfulLine))
            return EmptyPromptSummary;

        // Collapse internal whitespace into single spaces.
        var collapsed = string.Join(' ', firstMeaningfulLine.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

        if (collapsed.Length <= MaxPromptSummaryLength)
            return collapsed;

        // Keeps 79 characters plus a one-character ellipsis, at most 80 in total; trailing spaces
        // before the ellipsis are dropped, so the result can be shorter.
        return collapsed[..(MaxPromptSummaryLength - 1)].TrimEnd() + "…";
    }

    /// <summary>Returns the last non-whitespace checkpoint UUID.</summary>
    public static string? SelectPromotionCheckpoint(IReadOnlyList<string> turnCheckpointUuids)
        => turnCheckpointUuids.LastOrDefault(uuid => !string.IsNullOrWhiteSpace(uuid));
}
