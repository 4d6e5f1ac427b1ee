using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Enums;

namespace Almetec.Core.Models;

/// <summary>
/// Conversation state extended with command-specific fields. One instance = one command
/// with its own chat history, code pair, and version history, reusing the existing
/// ConversationState plumbing.
///
/// The base <see cref="ConversationState.Title"/> doubles as the display name in lists.
/// </summary>
public class CommandConversationState : ConversationState
{
    /// <summary>Which host this command lives in (Rhino or Revit).</summary>
    public Platform Platform { get; set; }

    /// <summary>
    /// User has promoted this command to their personal favorites.
    /// </summary>
    public bool Favorite { get; set; }

    /// <summary>Name of the command.</summary>
    public string CommandName { get; set; } = string.Empty;

    /// <summary>Script code + preview code.</summary>
    public CodePair CodePair { get; set; } = CodePair.Empty;

    /// <summary>Extra `using` statements the user has toggled on in addition to defaults/suggestions.</summary>
    public List<string> CurrentUsings { get; set; } = new();

    /// <summary>The user prompt this command was created from.</summary>
    public string SourcePrompt { get; set; } = string.Empty;

    /// <summary>
    /// Version history of code generations, so the active code can be rolled back to a prior state.
    /// </summary>
    public CodeVersionHistory CodeHistory { get; set; } = new();

    public static CommandConversationState CreateNew(string commandName)
    {
        // Platform is left at its enum default and Favorite at false, so the caller sets them
        // after creation.
        return new CommandConversationState
        {
            Id = NewId(),
            Title = $"Command: {commandName}",
            CommandName = commandName,
            CodeHistory = new CodeVersionHistory(),
        };
    }

    /// <summary>
    /// Reduce this full state down to a <see cref="CommandSummary"/> for fast list rendering.
    /// </summary>
    public CommandSummary ToSummary() => new(
        Id,
        CommandName,
        Platform,
        Favorite,
        CreatedAt,
        UpdatedAt
    );

    /// <summary>
    /// Extract just the summary fields from a previously-serialized <c>CommandConversationState</c>
    /// without restoring the full message-replay state. Returns null if the JSON cannot be read.
    ///
    /// Tolerates both Pascal and camelCase property names.
    /// </summary>
    public static CommandSummary? ExtractSummary(string json)
    {
        // Every read failure, whether from malformed JSON, missing required fields or wrong value
        // kinds, is caught here so one bad record yields null rather than breaking list loading.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Id, CreatedAt and UpdatedAt are required: a missing property or a wrong value kind
            // throws and the whole summary becomes null.
            var id = GetProperty(root, "Id", "id").GetGuid();
            // The name is optional: when it is absent or JSON null, the summary gets an empty
            // string.
            var name = TryGetProperty(root, "CommandName", "commandName", out var nameEl)
                ? nameEl.GetString() ?? ""
                : "";

            // Rhino is the default when Platform is absent or is neither a string nor an Int32.
            var platform = Platform.Rhino;
            if (TryGetProperty(root, "Platform", "platform", out var platEl))
            {
                if (platEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var s = platEl.GetString()?.ToLowerInvariant();
                    // Any string other than "revit" in any casing, including null, falls back to
                    // Rhino.
                    platform = s == "revit" ? Platform.Revit : Platform.Rhino;
                }
                else if (platEl.TryGetInt32(out var n))
                {
                    // A numeric value is cast without range checking, so an integer outside the
                    // enum's defined values still produces a summary.
                    platform = (Platform)n;
                }
            }

            // A missing Favorite counts as false, but a present non-boolean value throws and the
            // summary becomes null.
            var favorite = TryGetProperty(root, "Favorite", "favorite", out var favEl)
                && favEl.GetBoolean();

            var created = GetProperty(root, "CreatedAt", "createdAt").GetDateTime();
            var updated = GetProperty(root, "UpdatedAt", "updatedAt").GetDateTime();

            return new CommandSummary(id, name, platform, favorite, created, updated);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static System.Text.Json.JsonElement GetProperty(System.Text.Json.JsonElement root, string pascal, string camel)
    {
        // The camelCase name is tried first, so if a payload carries both spellings the camelCase
        // value wins.
        return root.TryGetProperty(camel, out var el) ? el : root.GetProperty(pascal);
    }

    private static bool TryGetProperty(System.Text.Json.JsonElement root, string pascal, string camel, out System.Text.Json.JsonElement value)
    {
        return root.TryGetProperty(camel, out value) || root.TryGetProperty(pascal, out value);
    }

    public override string Serialize()
    {
        // Use a private DTO so we can pair the inherited DisplayMessages with our command fields
        // in a single payload.
        var data = new CommandStorageData(
            Id, Title, CreatedAt, UpdatedAt, CurrentModel, LastContextUsage,
            DisplayMessages.ToList(),
            ExportApiMessages(),
            CommandName, Platform, Favorite, CodePair, CurrentUsings, SourcePrompt,
            CodeHistory?.ExportVersions(),
            CodeHistory?.CurrentIndex ?? -1);
        // The same shared options must be used in Deserialize, or property names may not
        // round-trip.
        return JsonSerializer.Serialize(data, JsonDefaults.Options);
    }

    public static new CommandConversationState Deserialize(string json)
    {
        var data = JsonSerializer.Deserialize<CommandStorageData>(json, JsonDefaults.Options);
        // A JSON "null" payload yields a fresh command with an empty name rather than a null
        // result.
        if (data == null)
            return CreateNew(string.Empty);

        var state = new CommandConversationState
        {
            Id = data.Id,
            Title = data.Title,
            CreatedAt = data.CreatedAt,
            UpdatedAt = data.UpdatedAt,
            CurrentModel = data.CurrentModel,
            LastContextUsage = data.LastContextUsage,
            CommandName = data.CommandName ?? string.Empty,
            Platform = data.Platform,
            Favorite = data.Favorite,
            CodePair = data.CodePair ?? CodePair.Empty,
            CurrentUsings = data.CurrentUsings ?? new(),
            SourcePrompt = data.SourcePrompt ?? string.Empty,
            CodeHistory = data.CodeHistoryVersions is { Count: > 0 }
                ? CodeVersionHistory.FromData(data.CodeHistoryVersions, data.CodeHistoryCurrentIndex)
                : new CodeVersionHistory(),
        };
        // Messages are restored through the setter and import methods after the initializer,
        // because they are not settable as init properties.
        state.SetDisplayMessages(data.DisplayMessages ?? new());
        state.ImportApiMessages(data.ApiMessagesJson ?? new());

        return state;
    }

    /// <summary>
    /// Null payload fields are replaced with defaults in Deserialize; -1 for
    /// CodeHistoryCurrentIndex marks an absent history.
    /// </summary>
    private record CommandStorageData(
        Guid Id,
        string Title,
        DateTime CreatedAt,
        DateTime UpdatedAt,
        string CurrentModel,
        Models.Api.ContextUsage? LastContextUsage,
        List<DisplayMessage> DisplayMessages,
        List<string> ApiMessagesJson,
        string CommandName,
        Platform Platform,
        bool Favorite,
        CodePair CodePair,
        List<string> CurrentUsings,
        string SourcePrompt,
        List<CodeVersionEntry>? CodeHistoryVersions,
        int CodeHistoryCurrentIndex);
}
