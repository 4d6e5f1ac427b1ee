/*
 * JSON shapes for a prompt that puts questions with labelled options to the user and for the
 * replies it gets back. A request carries a tool-use id and a list of questions, each with a
 * header and options. The reply side records the selected strings per question index, and a result
 * item may add free text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models;

public sealed class AskUserRequest
{
    [JsonPropertyName("toolUseId")]
    public string ToolUseId { get; set; } = string.Empty;

    [JsonPropertyName("questions")]
    public List<AskUserQuestion> Questions { get; set; } = [];
}

public sealed class AskUserQuestion
{
    /// <summary>
    /// The wire names mix camelCase ("toolUseId") and snake_case ("multi_select"), so the exact
    /// JsonPropertyName strings must be kept when renaming properties.
    /// </summary>
    [JsonPropertyName("multi_select")]
    public bool MultiSelect { get; set; }

    [JsonPropertyName("question")]
    public string Question { get; set; } = string.Empty;

    [JsonPropertyName("header")]
    public string Header { get; set; } = string.Empty;

    [JsonPropertyName("options")]
    public List<AskUserOption> Options { get; set; } = [];
}

public sealed class AskUserOption
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// This class has no JsonPropertyName attributes, so its JSON names depend on the serializer's
/// naming policy rather than on fixed strings.
/// </summary>
public sealed class AskUserSelectionResponse
{
    public string ToolUseId { get; set; } = string.Empty;
    public List<AskUserQuestionSelection> Questions { get; set; } = [];
}

public sealed class AskUserQuestionSelection
{
    [JsonPropertyName("question_index")]
    public int QuestionIndex { get; set; }

    // List supports multi_select (len > 1) and single-select (len == 1)
    [JsonPropertyName("selected")]
    public List<string> Selected { get; set; } = [];
}

public sealed class AskUserResultItem
{
    [JsonPropertyName("header")]
    public string Header { get; set; } = string.Empty;

    [JsonPropertyName("selected")]
    public List<string> Selected { get; set; } = [];

    /// <summary>
    /// Unlike the other strings here, this defaults to null rather than empty, so absence and an
    /// empty answer stay distinguishable.
    /// </summary>
    [JsonPropertyName("free_text")]
    public string? FreeText { get; set; }
}
