/*
 * Checks a tool use id and a JSON array of per-question choices, then wraps them into an
 * AskUserSelectionResponse. The whole input is rejected if any entry is malformed, so callers
 * receive either a fully checked response or a failure flag.
 */
using System.Text.Json;

using Almetec.Core.Constants;
using Almetec.Core.Models;

namespace Almetec.Core.Helpers;

public static class AskUserCallbackHelper
{
    public static bool TryParseSelection(string toolUseId, string selectionsJson, out AskUserSelectionResponse response)
    {
        // The out value is set to an empty response first, so callers never see null, even on
        // failure.
        response = new AskUserSelectionResponse();

        if (string.IsNullOrWhiteSpace(toolUseId) || string.IsNullOrWhiteSpace(selectionsJson))
        {
            return false;
        }

        List<AskUserQuestionSelection>? selections;
        try
        {
            // Only a JsonException is caught here. The blank check above means the text passed in
            // is never null or blank.
            selections = JsonSerializer.Deserialize<List<AskUserQuestionSelection>>(selectionsJson, JsonDefaults.Options);
        }
        catch (JsonException)
        {
            return false;
        }

        if (selections == null || selections.Count == 0)
        {
            return false;
        }

        foreach (AskUserQuestionSelection selection in selections)
        {
            // Only a negative index is rejected here. Indices past the last question pass, and
            // ResolveSelectedLabels later ignores them because no question matches.
            if (selection.QuestionIndex < 0 || selection.Selected == null || selection.Selected.Count == 0)
            {
                return false;
            }

            foreach (string choice in selection.Selected)
            {
                if (string.IsNullOrWhiteSpace(choice))
                {
                    return false;
                }
            }
        }

        response = new AskUserSelectionResponse
        {
            ToolUseId = toolUseId,
            Questions = selections
        };

        return true;
    }
}
