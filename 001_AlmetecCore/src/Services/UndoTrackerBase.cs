namespace Almetec.Core.Services;

/// <summary>
/// Remembers which conversation created, modified or deleted each document object, so a host
/// undo that touches those objects can be reported for its conversations. The host subclass
/// subscribes to its undo events and calls FindAffectedConversations and RaiseUndoDetected.
/// </summary>
public abstract class UndoTrackerBase : IUndoTracker
{
    private readonly Dictionary<string, HashSet<Guid>> _conversationsByObject = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public event Action<HashSet<Guid>>? UndoDetected;

    public void RecordStep(Guid turnId, Guid conversationId, List<string> createdIds, List<string>? modifiedIds = null, List<string>? deletedIds = null)
    {
        EnsureSubscribed();
        lock (_lock)
        {
            foreach (var id in createdIds.Concat(modifiedIds ?? []).Concat(deletedIds ?? []))
            {
                if (!_conversationsByObject.TryGetValue(id, out var conversations))
                    _conversationsByObject[id] = conversations = new HashSet<Guid>();
                conversations.Add(conversationId);
            }
        }
    }

    protected abstract void EnsureSubscribed();

    protected HashSet<Guid> FindAffectedConversations(IEnumerable<string> objectIds)
    {
        var affected = new HashSet<Guid>();
        lock (_lock)
        {
            foreach (var id in objectIds)
            {
                if (_conversationsByObject.TryGetValue(id, out var conversations))
                    affected.UnionWith(conversations);
            }
        }
        return affected;
    }

    protected void RaiseUndoDetected(HashSet<Guid> conversationIds) => UndoDetected?.Invoke(conversationIds);

    public virtual void Dispose()
    {
    }
}
