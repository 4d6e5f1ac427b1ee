/*
 * Connects Rhino document events to the turn timeline. RhinoTurnTimelineHook subscribes to the
 * static RhinoDoc mutation events in its constructor and marks a ManualChangeTracker dirty. It
 * skips attribute changes on objects that RhinoTimelineStampTracker reports as being stamped. A
 * turn runs BeginTurnAsync, then any number of RecordStepCheckpointAsync calls, then
 * PromoteTurnAsync or AbandonTurnAsync, with the turn, conversation and repository ids and the
 * checkpoint list shared under _turnLock. Dispose removes the static event handlers.
 */
using Rhino.DocObjects;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Process-wide registry of object-attribute stamping scopes. Object
/// attribute stamping (user text) raises public Rhino events that look like
/// user edits. <see cref="BeginObjectAttributeStamp"/> is the public scope
/// entry point Almetec tools use around attribute stamping.
/// Process-wide, not document-scoped.
/// </summary>
internal static class RhinoTimelineStampTracker
{
    private static readonly object _lock = new();
    /// <summary>
    /// This is a list rather than a set, so nested or overlapping scopes for one object each add an
    /// entry, and the object stays registered until every scope is disposed.
    /// </summary>
    private static readonly List<Guid> _activeObjectAttributeStamps = [];

    /// <summary>
    /// Begin an object-attribute stamping scope for <paramref name="objectId"/>:
    /// register it process-wide for the scope's duration. Disposing the scope
    /// unregisters.
    /// </summary>
    public static IDisposable BeginObjectAttributeStamp(Guid objectId)
    {
        lock (_lock)
        {
            _activeObjectAttributeStamps.Add(objectId);
        }

        return new ObjectAttributeStampScope(objectId);
    }

    public static bool IsObjectAttributeStampInProgress(Guid objectId)
    {
        lock (_lock)
        {
            return _activeObjectAttributeStamps.Contains(objectId);
        }
    }

    private static void EndObjectAttributeStamp(Guid objectId)
    {
        lock (_lock)
        {
            // Remove drops a single occurrence, matching the one Add made by this scope.
            _activeObjectAttributeStamps.Remove(objectId);
        }
    }

    private sealed class ObjectAttributeStampScope(Guid objectId) : IDisposable
    {
        private readonly Guid _objectId = objectId;
        private bool _disposed;

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so one scope can never remove an entry that
            // belongs to another scope for the same object.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            EndObjectAttributeStamp(_objectId);
        }
    }
}

/// <summary>
/// Capture hooks for the timeline. Any persistent doc object add, delete,
/// replace or attribute change marks the manual change tracker dirty, so
/// those edits are captured as <c>manual</c> checkpoints.
///
/// Turn timeline checkpoints are the rewind points for an Almetec turn.
/// At turn end, the hook promotes the checkpoint selected by
/// <see cref="TurnTimelinePolicy"/> in a successful turn and deletes
/// checkpoints from a rolled-back/failed turn.
///
/// A change made before an Almetec turn hits <see cref="ManualChangeTracker"/>
/// and is captured as a <c>manual</c> checkpoint on the next Almetec request.
/// Changes made during a turn are suppressed by that tracker from the turn's
/// start until promotion or deletion.
/// </summary>
public sealed class RhinoTurnTimelineHook : ITurnTimelineHook, IDisposable
{
    private readonly RhinoTimelineAdapter _adapter;
    private readonly ManualChangeTracker _manualChangeTracker = new();
    private readonly object _turnLock = new();
    /// <summary>
    /// Commit uuids of the current turn's step checkpoints in capture order; cleared at begin,
    /// promotion and abandonment.
    /// </summary>
    private readonly List<string> _turnCheckpointUuids = [];
    private bool _disposed;

    private Guid _activeTurnId;
    private Guid _activeConversationId;
    private string? _turnRepositoryUuid;
    /// <summary>
    /// Suppression scope held from BeginTurnAsync until EndTurnTracking or Dispose releases it.
    /// </summary>
    private IDisposable? _turnDirtySuppression;

    public RhinoTurnTimelineHook(RhinoTimelineAdapter adapter)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

        // These are static events, so the hook sees every document and stays reachable until
        // Dispose removes the handlers.
        global::Rhino.RhinoDoc.AddRhinoObject += OnObjectMutated;
        global::Rhino.RhinoDoc.DeleteRhinoObject += OnObjectMutated;
        global::Rhino.RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        global::Rhino.RhinoDoc.ModifyObjectAttributes += OnObjectAttributesModified;
    }

    public async Task BeginTurnAsync(TurnTimelineContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // This is read before the turn's suppression is taken, so it reflects edits made since the
        // last turn; the capture runs after the lock is released because it awaits.
        var shouldCaptureManualChange = _manualChangeTracker.ConsumeShouldAttribute();
        lock (_turnLock)
        {
            _activeTurnId = context.TurnId;
            _activeConversationId = context.ConversationId;
            _turnRepositoryUuid = null;
            _turnCheckpointUuids.Clear();
            // Any suppression left by a turn that never ended is released first, so at most one
            // turn scope is held.
            _turnDirtySuppression?.Dispose();
            _turnDirtySuppression = _manualChangeTracker.Suppress();
        }

        if (shouldCaptureManualChange)
        {
            await CaptureManualChangeAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task RecordStepCheckpointAsync(TurnTimelineStep step, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(step);

        var request = CreateCaptureRequest(
            TimelineCaptureReason.StepCheckpoint,
            step.TurnId,
            step.ConversationId,
            message: $"Step {step.StepIndex}",
            description: null,
            stepId: step.StepIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // The capture comes first and the repository id is resolved afterwards; both are then
        // recorded together under the lock.
        var result = await CaptureSuppressedAsync(request, ct).ConfigureAwait(false);
        var repositoryUuid = await GetTurnRepositoryUuidAsync(ct).ConfigureAwait(false);

        lock (_turnLock)
        {
            // The first repository id resolved for the turn wins, and later checkpoints do not
            // replace it.
            _turnRepositoryUuid ??= repositoryUuid;
            _turnCheckpointUuids.Add(result.CommitUuid);
        }
    }

    public Task PromoteTurnAsync(TurnTimelineCompletion completion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(completion);

        string? promotedCheckpointUuid;
        lock (_turnLock)
        {
            // The list is read and emptied under one lock, so no other call sees it half-consumed.
            promotedCheckpointUuid = TurnTimelinePolicy.SelectPromotionCheckpoint(
                _turnCheckpointUuids);
            _turnCheckpointUuids.Clear();
        }

        if (promotedCheckpointUuid is not null)
        {
            string? repositoryUuid;
            lock (_turnLock)
            {
                repositoryUuid = _turnRepositoryUuid;
            }

            // _turnRepositoryUuid is set only while recording a step checkpoint, so a turn with no
            // steps has no repository and promotes nothing.
            if (!string.IsNullOrWhiteSpace(repositoryUuid))
            {
                using var store = TimelineStore.OpenForRepository(repositoryUuid);
                // The turn id goes in the hyphenated 36-character D format, the same one used for
                // TurnId in each capture request.
                store.PromoteCheckpoint(
                    promotedCheckpointUuid,
                    completion.PromptSummary,
                    completion.AssistantResponse,
                    completion.TurnId.ToString("D"));
            }
        }

        EndTurnTracking(completion.TurnId);
        // Promotion is synchronous; the completed task only satisfies the async interface.
        return Task.CompletedTask;
    }

    public async Task AbandonTurnAsync(TurnTimelineContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        string[] checkpointUuids;
        string? repositoryUuid;
        lock (_turnLock)
        {
            // The copy lets the deletion run outside the lock on a fixed snapshot.
            checkpointUuids = [.. _turnCheckpointUuids];
            repositoryUuid = _turnRepositoryUuid;
            _turnCheckpointUuids.Clear();
        }

        try
        {
            await DeleteAbandonedCheckpointsAsync(repositoryUuid, checkpointUuids, ct).ConfigureAwait(false);
        }
        finally
        {
            // This runs even if cleanup throws, so suppression is always released after an
            // abandoned turn.
            EndTurnTracking(context.TurnId);
        }
    }

    private Task DeleteAbandonedCheckpointsAsync(
        string? repositoryUuid,
        IReadOnlyList<string> checkpointUuids,
        CancellationToken ct)
    {
        // Nothing is deleted when no step was recorded, because the repository id comes only from
        // step recording.
        if (checkpointUuids.Count == 0 || string.IsNullOrWhiteSpace(repositoryUuid))
        {
            return Task.CompletedTask;
        }

        try
        {
            using var store = TimelineStore.OpenForRepository(repositoryUuid);
            store.DeleteCommits(repositoryUuid, checkpointUuids);
        }
        catch (Exception ex)
        {
            // Cleanup failures are logged and swallowed, so abandoning a turn does not fail
            // because of the store.
            global::Rhino.RhinoApp.WriteLine("[Almetec Timeline] Abandoned checkpoint cleanup failed: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    private async Task<string> GetTurnRepositoryUuidAsync(CancellationToken ct)
    {
        lock (_turnLock)
        {
            if (_turnRepositoryUuid is not null)
            {
                return _turnRepositoryUuid;
            }
        }

        // The adapter is awaited outside the lock, since a lock cannot span an await; the ??=
        // below keeps any value another caller stored in the meantime.
        var identity = await _adapter.GetDocumentIdentityAsync(ct).ConfigureAwait(false);

        lock (_turnLock)
        {
            _turnRepositoryUuid ??= identity.RepositoryUuid;
            return _turnRepositoryUuid;
        }
    }

    private async Task CaptureManualChangeAsync(CancellationToken ct)
    {
        Guid turnId;
        Guid conversationId;
        lock (_turnLock)
        {
            turnId = _activeTurnId;
            conversationId = _activeConversationId;
        }

        var request = CreateCaptureRequest(
            TimelineCaptureReason.ManualChange,
            turnId,
            conversationId,
            message: "Manual user change",
            description: "Document changes made outside an Almetec turn, recorded automatically.",
            stepId: null);

        await CaptureSuppressedAsync(request, ct).ConfigureAwait(false);
    }

    private async Task<TimelineCaptureResult> CaptureSuppressedAsync(
        TimelineCaptureRequest request,
        CancellationToken ct)
    {
        // An extra suppression scope covers the capture itself, independent of the turn's scope,
        // and ends when the capture completes or throws.
        using var dirtySuppression = _manualChangeTracker.Suppress();
        return await _adapter.CaptureAsync(request, ct).ConfigureAwait(false);
    }

    private static TimelineCaptureRequest CreateCaptureRequest(
        TimelineCaptureReason reason,
        Guid turnId,
        Guid conversationId,
        string message,
        string? description,
        string? stepId)
    {
        // Branch and expected head are left null, and a Guid.Empty conversation id is sent as null
        // rather than as a formatted guid.
        return new TimelineCaptureRequest(
            Reason: reason,
            BranchUuid: null,
            ExpectedHeadUuid: null,
            Message: message,
            Description: description,
            TurnId: turnId.ToString("D"),
            StepId: stepId,
            ConversationId: conversationId == Guid.Empty ? null : conversationId.ToString("D"));
    }

    private void EndTurnTracking(Guid turnId)
    {
        lock (_turnLock)
        {
            // Suppression is released whichever turn ends. The turn and repository ids are reset
            // only when the ending turn is still the active one, so a late end for an older turn
            // leaves a newer turn's ids in place.
            _turnDirtySuppression?.Dispose();
            _turnDirtySuppression = null;

            if (_activeTurnId == turnId)
            {
                _activeTurnId = Guid.Empty;
                _turnRepositoryUuid = null;
            }
        }
    }

    // RhinoDoc's mutation events fire for every persistent add/delete/replace
    // and attribute change. Mark the tracker; edits under an active turn are
    // suppressed until promotion/deletion.
    private void OnObjectMutated(object? sender, RhinoObjectEventArgs e) => _manualChangeTracker.MarkDirty();
    private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e) => _manualChangeTracker.MarkDirty();
    private void OnObjectAttributesModified(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        // Attribute changes made inside a BeginObjectAttributeStamp scope for this object are not
        // counted as user edits.
        if (RhinoTimelineStampTracker.IsObjectAttributeStampInProgress(e.RhinoObject.Id))
        {
            return;
        }

        _manualChangeTracker.MarkDirty();
    }

    public void Dispose()
    {
        // Repeated disposal is ignored, so the handlers are removed exactly once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        global::Rhino.RhinoDoc.AddRhinoObject -= OnObjectMutated;
        global::Rhino.RhinoDoc.DeleteRhinoObject -= OnObjectMutated;
        global::Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        global::Rhino.RhinoDoc.ModifyObjectAttributes -= OnObjectAttributesModified;
        // This releases any turn suppression still held by a turn that never reached promotion or
        // abandonment.
        _turnDirtySuppression?.Dispose();
        _turnDirtySuppression = null;
    }
}
