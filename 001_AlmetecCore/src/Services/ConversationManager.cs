using System.Collections.Concurrent;
using Almetec.Core.Enums;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

/// <summary>
/// Holds the agent chat's conversations: the active one in memory, all of them in the store.
/// A new conversation is written to the store on its first save. Turn events save from the agent's
/// thread while the panel reads and switches from the UI thread, so the summaries are concurrent.
/// </summary>
public class ConversationManager
{
    private const int TitleLength = 40;
    private readonly IConversationStore _store;
    private readonly ConcurrentDictionary<Guid, ConversationState.Summary> _summaries = new();

    public ConversationState ActiveState { get; private set; } = NewState();

    public Guid ActiveId => ActiveState.Id;

    public event Action<List<DisplayMessage>>? ActiveConversationChanged;
    public event Action? ConversationListChanged;

    public ConversationManager(IConversationStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Loads the stored conversations and activates the one the store names, else the newest,
    /// else a new one.
    /// </summary>
    public void Initialize()
    {
        _summaries.Clear();
        foreach (var json in _store.LoadAll().Values)
        {
            var summary = ConversationState.ExtractSummary(json);
            _summaries[summary.Id] = summary;
        }

        Activate(Guid.TryParse(_store.GetActiveId(), out var id) && _summaries.ContainsKey(id)
            ? LoadState(id)
            : NewestOrNew());
    }

    public IEnumerable<ConversationState.Summary> GetList()
    {
        var list = _summaries.Values.ToList();
        if (!_summaries.ContainsKey(ActiveId))
            list.Add(ActiveState.ToSummary());
        return list.OrderByDescending(s => s.UpdatedAt).ToList();
    }

    public void SaveCurrent(List<DisplayMessage> displayMessages)
    {
        var state = ActiveState;
        if (displayMessages.Count == 0 && state.Messages.Count == 0)
            return;

        state.SetDisplayMessages(displayMessages);
        state.UpdatedAt = DateTime.UtcNow;
        var firstPrompt = displayMessages.FirstOrDefault(m => m.Kind == DisplayMessageKind.Message && m.Role == MessageRole.User);
        if (firstPrompt != null && !_summaries.ContainsKey(state.Id))
            state.Title = firstPrompt.Content.Length > TitleLength ? firstPrompt.Content[..TitleLength] + "…" : firstPrompt.Content;

        _store.Save(state.Id.ToString(), state.Serialize());
        _store.SetActiveId(state.Id.ToString());
        _summaries[state.Id] = state.ToSummary();
        ConversationListChanged?.Invoke();
    }

    public void SwitchTo(Guid id)
    {
        if (id == ActiveId || !_summaries.ContainsKey(id))
            return;
        Activate(LoadState(id));
    }

    public Guid CreateNew()
    {
        Activate(NewState());
        return ActiveId;
    }

    /// <summary>
    /// Deletes the active conversation and activates the newest one left, or a new one.
    /// Returns false when the active conversation was never saved.
    /// </summary>
    public bool DeleteCurrent()
    {
        var deleted = _summaries.TryRemove(ActiveId, out _);
        if (deleted)
            _store.Delete(ActiveId.ToString());

        Activate(NewestOrNew());
        return deleted;
    }

    private static ConversationState NewState() => new() { Id = ConversationState.NewId() };

    private ConversationState NewestOrNew() =>
        _summaries.Count == 0 ? NewState() : LoadState(_summaries.Values.MaxBy(s => s.UpdatedAt)!.Id);

    private ConversationState LoadState(Guid id)
    {
        var json = _store.Load(id.ToString());
        return json == null ? NewState() : ConversationState.Deserialize(json);
    }

    private void Activate(ConversationState state)
    {
        ActiveState = state;
        _store.SetActiveId(_summaries.ContainsKey(state.Id) ? state.Id.ToString() : null);
        ActiveConversationChanged?.Invoke(state.DisplayMessages.ToList());
        ConversationListChanged?.Invoke();
    }
}
