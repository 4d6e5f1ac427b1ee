/*
 * Checks the ask_user tool input and builds the JSON answer sent back for it. TryParseRequest
 * deserializes, normalizes and checks the limits, and its result is the request that both Build
 * methods later walk. The answer holds one item per question, in request order, either with chosen
 * labels or with the same free text repeated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Almetec.Core.Constants;
using Almetec.Core.Models;

namespace Almetec.Core.Helpers;

public static class AskUserResponseBuilder
{
    /// <summary>
    /// On failure the out request is a placeholder carrying only the tool use id, and error holds a
    /// message for the model.
    /// </summary>
    public static bool TryParseRequest(string toolUseId, JsonElement input, out AskUserRequest request, out string error)
    {
        request = new AskUserRequest { ToolUseId = toolUseId };
        error = string.Empty;

        AskUserRequest? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<AskUserRequest>(input, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            error = $"Invalid ask_user input JSON: {ex.Message}";
            return false;
        }

        if (parsed == null)
        {
            error = "Invalid ask_user input.";
            return false;
        }

        // Normalize runs before the count checks, so a missing questions array becomes empty and
        // fails the 1-to-4 rule instead of throwing.
        parsed.ToolUseId = toolUseId;
        Normalize(parsed);

        if (parsed.Questions.Count is < 1 or > 4)
        {
            error = "ask_user requires 1 to 4 questions.";
            return false;
        }

        // Positions in the error text are one-based. For example, if the second question has 5
        // options, the error reads "question 2 requires 2 to 4 options."
        for (int i = 0; i < parsed.Questions.Count; i++)
        {
            int optionCount = parsed.Questions[i].Options.Count;
            if (optionCount is < 2 or > 4)
            {
                error = $"ask_user question {i + 1} requires 2 to 4 options.";
                return false;
            }
        }

        request = parsed;
        return true;
    }

    /// <summary>
    /// Labels are matched against the request's own options, so a selection naming an option that
    /// does not exist yields an empty Selected list for that question.
    /// </summary>
    public static string BuildSelectedResponseJson(
        AskUserRequest request,
        AskUserSelectionResponse response)
    {
        List<AskUserResultItem> results = new(request.Questions.Count);

        for (int i = 0; i < request.Questions.Count; i++)
        {
            AskUserQuestion question = request.Questions[i];
            List<string> selected = ResolveSelectedLabels(question, response.Questions, i);

            results.Add(new AskUserResultItem
            {
                Header = question.Header,
                Selected = selected,
                FreeText = null
            });
        }

        return JsonSerializer.Serialize(results, ResultJsonOptions);
    }

    /// <summary>
    /// Every question gets the same free text and an empty Selected list, so the reply shape
    /// matches the selected form.
    /// </summary>
    public static string BuildFreeTextResponseJson(AskUserRequest request, string freeText)
    {
        List<AskUserResultItem> results = new(request.Questions.Count);

        foreach (AskUserQuestion question in request.Questions)
        {
            results.Add(new AskUserResultItem
            {
                Header = question.Header,
                Selected = [],
                FreeText = freeText
            });
        }

        return JsonSerializer.Serialize(results, ResultJsonOptions);
    }

    /// <summary>
    /// Copies the shared defaults but writes every property, so FreeText appears as null, not
    /// omitted, in selection replies.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJsonOptions = new(JsonDefaults.Options)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Replaces null strings and lists with empty ones, so later loops and label comparisons never
    /// meet null.
    /// </summary>
    private static void Normalize(AskUserRequest request)
    {
        request.ToolUseId ??= string.Empty;
        request.Questions ??= [];

        foreach (AskUserQuestion question in request.Questions)
        {
            question.Question ??= string.Empty;
            question.Header ??= string.Empty;
            question.Options ??= [];

            foreach (AskUserOption option in question.Options)
            {
                option.Label ??= string.Empty;
                option.Description ??= string.Empty;
            }
        }
    }

    /// <summary>
    /// Single-select questions stop at the first valid new label. For example, with options A and B
    /// and selections [X, B, A], X is skipped as unknown, B is added, and [B] is returned.
    /// Multi-select questions keep every known label once, in order.
    /// </summary>
    private static List<string> ResolveSelectedLabels(
        AskUserQuestion question,
        List<AskUserQuestionSelection> selections,
        int questionIndex)
    {
        List<string> resolved = [];

        // Several entries may share one question index, and their labels are merged in list order.
        foreach (AskUserQuestionSelection selection in selections)
        {
            if (selection.QuestionIndex != questionIndex)
            {
                continue;
            }

            foreach (string label in selection.Selected)
            {
                if (!IsKnownLabel(question, label))
                {
                    continue;
                }

                if (resolved.Contains(label))
                {
                    continue;
                }

                resolved.Add(label);
                if (!question.MultiSelect)
                {
                    return resolved;
                }
            }
        }

        return resolved;
    }

    /// <summary>
    /// Labels are compared with ordinal, case-sensitive string equality.
    /// </summary>
    private static bool IsKnownLabel(AskUserQuestion question, string label)
    {
        foreach (AskUserOption option in question.Options)
        {
            if (option.Label == label)
            {
                return true;
            }
        }

        return false;
    }
}
