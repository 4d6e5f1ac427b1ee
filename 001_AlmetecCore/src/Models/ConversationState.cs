using System.Text.Json;
using UUIDNext;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models;

/// <summary>
/// Serializable state of a conversation. Contains both the internal API message
/// history (which includes raw assistant messages to preserve reasoning blocks)
/// and the clean display history used for UI rendering.
/// </summary>
public class ConversationState
{
  public Guid Id { get; set; }
  public string Title { get; set; } = "New Conversation";
  public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
  public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
  public string? CurrentModel { get; set; }
  public AgentName? CurrentAgentName { get; set; }
  public ContextUsage? LastContextUsage { get; set; }

  /// <summary>
  /// General API message history.
  /// </summary>
  private readonly List<Message> _messages = [];
  public IReadOnlyList<Message> Messages => _messages;

  /// <summary>
  /// Clean user/assistant history for chat display (hides tool internals).
  /// </summary>
  private readonly List<DisplayMessage> _displayMessages = [];
  public IReadOnlyList<DisplayMessage> DisplayMessages => _displayMessages;

  /// <summary>
  /// Ids come from UUIDNext's PostgreSQL-friendly generator, so they are time-ordered rather than
  /// random v4 Guids.
  /// </summary>
  public static Guid NewId() => Uuid.NewDatabaseFriendly(Database.PostgreSql);

  public Summary ToSummary() => new(Id, Title, UpdatedAt);

  /// <summary>Replace the entire display message history with the given list.</summary>
  public void SetDisplayMessages(List<DisplayMessage> messages)
  {
    _displayMessages.Clear();
    _displayMessages.AddRange(messages);
  }

  /// <summary>Append a user message to the API history.</summary>
  public void AddUserMessage(string content)
  {
    _messages.Add(Message.UserText(content));
  }

  /// <summary>Append the raw assistant message element to the API history (preserves reasoning blocks).</summary>
  public void AddAssistantMessage(JsonElement rawMessage)
  {
    _messages.Add(Message.Assistant(rawMessage));
  }

  /// <summary>Append a plain assistant text message.</summary>
  public void AddAssistantMessage(string content)
  {
    _messages.Add(Message.AssistantText(content));
  }

  /// <summary>Append any raw message (used by compaction).</summary>
  public void AddRawMessage(JsonElement rawMessage)
  {
    _messages.Add(Message.FromJsonElement(rawMessage));
  }

  /// <summary>Append a user message containing tool_result blocks.</summary>
  public void AddToolResults(List<ToolResultBlock> results, string? guidance = null)
  {
    _messages.Add(Message.UserToolResults(results, guidance));
  }

  /// <summary>Replace the last user message with a transformed version (e.g., with cache_control added).</summary>
  public void ReplaceLastUserMessage(JsonElement transformedContent)
  {
    // Walks backwards so only the most recent user message is replaced; with no user message the
    // history is left unchanged.
    for (int i = _messages.Count - 1; i >= 0; i--)
    {
      if (_messages[i].Role == MessageRole.User)
      {
        // The replacement is always a raw-content user message, whatever shape the original had.
        _messages[i] = Message.UserRawContent(transformedContent);
        break;
      }
    }
  }

  /// <summary>Update state from a completed turn result.</summary>
  public void UpdateFromResult(TurnResult result)
  {
    // Each field is overwritten only when the result carries a value, so a turn without model,
    // agent or context keeps the previous one.
    if (!string.IsNullOrEmpty(result.Model))
      CurrentModel = result.Model;
    if (result.AgentName.HasValue)
      CurrentAgentName = result.AgentName;
    if (result.Context != null)
      LastContextUsage = result.Context;
  }

  /// <summary>Build a MessagesRequest from this state.</summary>
  public MessagesRequest BuildRequest(Platform platform, TurnContext? context = null, string? modelName = null, string? agentName = null, string? subagentScope = null)
  {
    return new MessagesRequest
    {
      Messages = _messages.Select(m => m.ToJsonElement()).ToList(),
      Context = context ?? new TurnContext { Platform = platform },
      ModelName = modelName,
      ConversationId = Id != Guid.Empty ? Id : null,
      AgentName = agentName,
      SubagentScope = subagentScope
    };
  }

  /// <summary>Export API message history as individual JSON strings (one per message).</summary>
  public List<string> ExportApiMessages() =>
    _messages.Select(m => m.ToJsonElement().GetRawText()).ToList();

  /// <summary>
  /// Returns false and keeps the current history when the input is empty, so an empty import never
  /// wipes existing messages.
  /// </summary>
  public bool ReplaceApiMessages(IEnumerable<JsonElement> messages)
  {
    List<JsonElement> incoming = messages.ToList();
    if (incoming.Count == 0)
      return false;

    _messages.Clear();
    foreach (JsonElement message in incoming)
      _messages.Add(Message.FromJsonElement(message));
    return true;
  }

  /// <summary>Import API message history from JSON strings.</summary>
  public void ImportApiMessages(List<string> jsonStrings)
  {
    List<JsonElement> messages = new();
    foreach (var json in jsonStrings)
    {
      // Each root element is cloned before its document is disposed, since the element would not
      // be usable after disposal.
      using var doc = JsonDocument.Parse(json);
      messages.Add(doc.RootElement.Clone());
    }

    // An empty list leaves the API history untouched, because ReplaceApiMessages ignores empty
    // input.
    ReplaceApiMessages(messages);
  }

  /// <summary>Serialize to JSON for backing store.</summary>
  public virtual string Serialize()
  {
    // CurrentAgentName is not part of StorageData, so it is not saved and is null after
    // Deserialize.
    var data = new StorageData(
        Id, Title, CreatedAt, UpdatedAt, CurrentModel, LastContextUsage,
        _displayMessages.ToList(),
        ExportApiMessages());
    return JsonSerializer.Serialize(data, JsonDefaults.Options);
  }

  /// <summary>Deserialize from JSON.</summary>
  public static ConversationState Deserialize(string json)
  {
    var state = new ConversationState();
    var data = JsonSerializer.Deserialize<StorageData>(json, JsonDefaults.Options);
    // A JSON literal null yields a fresh state with its default Title and timestamps instead of
    // throwing.
    if (data == null) return state;

    state.Id = data.Id;
    state.Title = data.Title;
    state.CreatedAt = data.CreatedAt;
    state.UpdatedAt = data.UpdatedAt;
    state.CurrentModel = data.CurrentModel;
    state.LastContextUsage = data.LastContextUsage;

    // Display messages are appended, not replaced, which is correct only because the state was
    // just created empty.
    state._displayMessages.AddRange(data.DisplayMessages ?? new List<DisplayMessage>());
    state.ImportApiMessages(data.ApiMessagesJson ?? new List<string>());

    return state;
  }

  /// <summary>
  /// Extract just the Summary fields from serialized JSON without deserializing
  /// the full conversation (which can be large).
  /// Handles both PascalCase (legacy files) and camelCase (new format).
  /// </summary>
  public static Summary ExtractSummary(string json)
  {
    // Reads only the three summary fields; a file missing any of them under both spellings throws
    // KeyNotFoundException.
    using var doc = JsonDocument.Parse(json);
    var root = doc.RootElement;
    return new Summary(
        GetProperty(root, "Id", "id").GetGuid(),
        GetProperty(root, "Title", "title").GetString() ?? "",
        GetProperty(root, "UpdatedAt", "updatedAt").GetDateTime()
    );
  }

  /// <summary>Resolve a JSON property name, trying camelCase first then PascalCase.</summary>
  private static JsonElement GetProperty(JsonElement root, string pascalName, string camelName)
  {
    // camelCase wins when both spellings exist; PascalCase is the fallback.
    return root.TryGetProperty(camelName, out var val) ? val : root.GetProperty(pascalName);
  }

  public record Summary(Guid Id, string Title, DateTime UpdatedAt);

  private record StorageData(
      Guid Id,
      string Title,
      DateTime CreatedAt,
      DateTime UpdatedAt,
      string? CurrentModel,
      ContextUsage? LastContextUsage,
      List<DisplayMessage> DisplayMessages,
      List<string> ApiMessagesJson);
}
