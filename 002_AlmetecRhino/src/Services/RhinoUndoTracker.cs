using Almetec.Core.Services;

namespace Almetec.Rhino.Services;

/// <summary>
/// Detects Rhino undo/redo events by subscribing to RhinoDoc.DeleteRhinoObject
/// and Command.UndoRedo. Delete events set a flag but defer Raise until UndoRedo fires,
/// ensuring the document state has settled before consumers evaluate their conditions.
/// Delete events are only tracked while undo is active so routine object cleanup does
/// not mark conversations as changed.
/// </summary>
public class RhinoUndoTracker : UndoTrackerBase
{
    private readonly HashSet<Guid> _pendingConversationIds = new();
    private readonly object _pendingLock = new();
    private bool _subscribed;

    protected override void EnsureSubscribed()
    {
        // The guard stops a second subscription, which would handle every event twice.
        if (_subscribed) return;

        _subscribed = true;
        global::Rhino.RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
        global::Rhino.Commands.Command.UndoRedo += OnUndoRedoComplete;
    }

    private void OnObjectDeleted(object? sender, global::Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        var document = e.TheObject?.Document;
        // Deletions outside an undo are ignored, so ordinary edits never mark a conversation as
        // undone.
        if (document is not { UndoActive: true })
            return;

        var affectedIds = FindAffectedConversations(new[] { e.ObjectId.ToString() });
        if (affectedIds.Count == 0)
            return;

        // Object IDs are kept in a set, so an undo that deletes many objects from one conversation
        // reports it once.
        lock (_pendingLock) { _pendingConversationIds.UnionWith(affectedIds); }
    }

    private void OnUndoRedoComplete(object? sender, global::Rhino.Commands.UndoRedoEventArgs e)
    {
        HashSet<Guid> detected;
        lock (_pendingLock)
        {
            if (_pendingConversationIds.Count == 0) return;
            // The set is copied and cleared under the lock, and the event is raised outside it, so
            // handlers cannot deadlock with delete events.
            detected = new HashSet<Guid>(_pendingConversationIds);
            _pendingConversationIds.Clear();
        }

        RaiseUndoDetected(detected);
    }

    public override void Dispose()
    {
        if (!_subscribed) return;

        global::Rhino.RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
        global::Rhino.Commands.Command.UndoRedo -= OnUndoRedoComplete;

        lock (_pendingLock) { _pendingConversationIds.Clear(); }
    }
}
