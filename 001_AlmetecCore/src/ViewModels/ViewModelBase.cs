/*
 * Base view model for a chat front end that drives an agentic service. The constructor subscribes
 * to the service's events. Most handlers are gated by _isRequestOwner, so only the run started by
 * RunRequestAsync can change status, streaming or the transcript, and they re-raise what passes as
 * this class's own events for views. A display transcript (_displayMessages) collects messages,
 * the final streamed text, compaction markers and background-task markers; when a turn completes,
 * timeline ids are attached to that turn's last assistant message. Background-task notifications
 * are coalesced by a queued flag and a delay into one wake request, which runs on the captured
 * synchronization context once no turn is active. Subclasses supply the active conversation state
 * and the send logic.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Models.Events;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Timeline;

namespace Almetec.Core.ViewModels;

/// <summary>
/// Implements property-change notification for bindings, disposal that detaches from the service,
/// and the chat-source events the view listens to.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable, IChatSource
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<DisplayMessage>? MessageAdded;
    public event Action<string, string>? ActionMessageAdded; // (text, actionUrl)
    public event Action? ChatCleared;
    public event Action<string>? StreamingStarted;
    public event Action<string>? StreamingUpdated;
    public event Action? StreamingFinalized;
    public event Action? StreamingCancelled;
    public event Action<IEnumerable<DisplayMessage>>? MessagesReloaded;
    public event Action<Guid>? FeedbackUIRequested;
    public event Action<Guid>? TimelineRestoreUIRequested;
    public event Action<Guid, Guid>? TimelineRestoreCandidateAdded;
    public event Action<AskUserRequest>? AskUserRequested;
    public event Action<string, string>? AskUserFreeTextResolved; // toolUseId → text
    public event Action<string>? StarterPromptsRequested; // Pipe-delimited prompts
    public event Action<string, string>? SubagentBlockStarted;
    public event Action<string, string>? SubagentBlockUpdated;
    public event Action<string>? SubagentBlockEnded;
    public event Action<IReadOnlyList<BackgroundTaskDisplayItem>>? BackgroundTasksChanged;
    public event Action<ContextUsage>? ContextUsageChanged;
    public event Action<bool>? CompactionProgressChanged; // True when compaction is in progress
    public event Action<bool>? ProcessingChanged; // True when processing starts, False when it ends
    public event Action<string>? StatusTextChanged;
    public event EventHandler? LoginRequired;

    protected readonly IAgenticService AgenticService;
    protected readonly IAlmetecClient Client;
    private readonly IAuthService _authService;
    /// <summary>
    /// Captured once in the constructor. When null, the RunOnCapturedContext helpers run callbacks
    /// inline on whatever thread raised them.
    /// </summary>
    private readonly SynchronizationContext? _synchronizationContext;
    private bool _isProcessing;
    private CancellationTokenSource? _requestCts;
    /// <summary>
    /// True only while a request started by this instance is running. Nearly every engine handler
    /// returns early when it is false, so events from a cancelled or superseded run are dropped.
    /// </summary>
    protected volatile bool _isRequestOwner;
    /// <summary>
    /// Prevents more than one background-notification wake from being scheduled at a time. It is
    /// set in QueueBackgroundNotificationWakeIfPending and cleared when the wake finishes or fails.
    /// </summary>
    private bool _backgroundNotificationWakeQueued;
    /// <summary>
    /// Set when a stream is finalized with text, and consumed by the next assistant message so that
    /// message is not shown a second time.
    /// </summary>
    private bool _wasStreaming;
    /// <summary>
    /// Limits FeedbackUIRequested to the first completed turn after a chat clear.
    /// </summary>
    private bool _hasShownFeedbackUI;
    private bool _compactionInProgress;
    /// <summary>
    /// Transcript count at turn start. TryAttachTimelineMetadata scans back only as far as this
    /// index, so it never tags a message from an earlier turn.
    /// </summary>
    private int _turnDisplayMessageStartIndex;
    /// <summary>
    /// Holds the latest streamed text. Each streaming event replaces its content rather than
    /// appending to it.
    /// </summary>
    private readonly StringBuilder _streamingBuffer = new();

    private readonly List<DisplayMessage> _displayMessages = new();
    public IReadOnlyList<DisplayMessage> DisplayMessages => _displayMessages;
    private const string CompactionMarkerContent = "Conversation context was compacted. Messages above were summarized; messages below are the active context.";
    public AttachmentsViewModel? Attachments { get; }

    protected ViewModelBase(IAgenticService agenticService, IAlmetecClient client, IAuthService authService, AttachmentsViewModel? attachments = null)
    {
        AgenticService = agenticService;
        Client = client;
        _authService = authService;
        Attachments = attachments;
        // Read on the constructing thread, normally the UI thread, so later service callbacks can
        // be marshalled back to it.
        _synchronizationContext = SynchronizationContext.Current;

        Send = new AsyncRelayCommand(OnSendAsync, CanSend, true);
        // Cancel stays enabled after the turn ends while any background task of the active
        // conversation can still be cancelled.
        Cancel = new RelayCommand(OnCancel, () => IsProcessing || HasCancellableBackgroundTasks);

        // Runs last, after the commands exist, because handlers may touch IsProcessing, which
        // raises CanExecuteChanged on both commands. Dispose removes these handlers.
        SubscribeToAgenticEvents();
    }

    /// <summary>Returns the conversation-state model whose messages the current prompt should be
    /// sent from and whose conversation id gates cancellation/retry. Implemented by concrete view
    /// models to select between independent primary and background conversations.</summary>
    protected abstract Models.ConversationState GetActiveState();

    protected abstract Task OnSendAsync();

    private string _statusText = "Ready";
    private string _inputText = string.Empty;

    public string InputText
    {
        get => _inputText;
        set => SetProperty(ref _inputText, value);
    }

    public ICommand Send { get; }
    public ICommand Cancel { get; }

    public string StatusText
    {
        get => _statusText;
        protected set
        {
            // StatusTextChanged fires only when the value actually changes, because SetProperty
            // returns false for equal strings.
            if (SetProperty(ref _statusText, value))
            {
                StatusTextChanged?.Invoke(value);
            }
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        protected set
        {
            // Both commands' CanExecute depend on IsProcessing, so they are refreshed only when it
            // flips.
            if (SetProperty(ref _isProcessing, value))
            {
                ((IRaisableCommand)Send).RaiseCanExecuteChanged();
                ((IRaisableCommand)Cancel).RaiseCanExecuteChanged();
                ProcessingChanged?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Recomputed on every read by asking the service for the active conversation's snapshots. No
    /// cached list is kept.
    /// </summary>
    public bool HasCancellableBackgroundTasks => GetBackgroundTasks().Any(task => task.CanCancel);

    protected virtual bool CanSend()
    {
        // While processing, Send stays enabled only if the service reports an active turn, so
        // input can be sent during a running turn (for example as guidance).
        return !IsProcessing || AgenticService.HasActiveTurn;
    }

    protected void RunOnCapturedContext(Action action)
    {
        // Posts only when a context was captured and the caller is on a different one. The post is
        // asynchronous, so the action runs after this method returns.
        if (_synchronizationContext is not null && !ReferenceEquals(_synchronizationContext, SynchronizationContext.Current))
        {
            _synchronizationContext.Post(_ => action(), null);
            return;
        }

        action();
    }

    protected Task RunOnCapturedContextAsync(Func<Task> action)
    {
        // No captured context, or already on it: the action runs inline and its own task is
        // returned.
        if (_synchronizationContext is null || ReferenceEquals(_synchronizationContext, SynchronizationContext.Current))
        {
            return action();
        }

        // RunContinuationsAsynchronously keeps awaiters of this task from resuming inline inside
        // the posted callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _synchronizationContext.Post(async _ =>
        {
            try
            {
                // The action is awaited on the captured context, so its completion or failure is
                // transferred to the returned task.
                await action().ConfigureAwait(true);
                completion.SetResult();
            }
            catch (Exception ex)
            {
                // Exceptions reach the caller through the returned task instead of being lost in
                // the posted callback.
                completion.SetException(ex);
            }
        }, null);

        return completion.Task;
    }

    /// <summary>Non-throwing active-state lookup for async callback guards. The base
    /// implementation ignores its argument and returns the active state; an override scopes to
    /// the requested conversation so a primary ↔ background switch rejects callbacks for an
    /// old conversation.</summary>
    protected virtual Models.ConversationState? TryGetActiveState() => GetActiveState();

    protected async Task<bool> EnsureAuthenticatedOrPromptAsync()
    {
        // Returns true when the auth service confirms a session. Otherwise it raises LoginRequired
        // and returns false, and the caller must not continue the request.
        if (await _authService.EnsureAuthenticatedAsync())
        {
            return true;
        }

        LoginRequired?.Invoke(this, EventArgs.Empty);
        return false;
    }

    protected async Task TrySendGuidanceAsync(string input)
    {
        // The guidance appears in the transcript before it is handed to the service. It is sent
        // without a cancellation token, so the request's cancellation does not stop it.
        OnMessageAdded(MessageRole.Guidance, input);
        await AgenticService.SendUserGuidanceAsync(input, CancellationToken.None);
    }

    protected void OnMessageAdded(MessageRole role, string content)
    {
        OnDisplayMessageAdded(new DisplayMessage { Role = role, Content = content });
    }

    protected void OnDisplayMessageAdded(DisplayMessage message)
    {
        // The message is added to the transcript before the event fires, so handlers that read
        // DisplayMessages already see it.
        _displayMessages.Add(message);
        MessageAdded?.Invoke(message);
    }

    protected void AddCompactionMarker()
    {
        OnDisplayMessageAdded(new DisplayMessage
        {
            Kind = DisplayMessageKind.CompactionMarker,
            Role = MessageRole.System,
            Content = CompactionMarkerContent
        });
    }

    protected void SetCompactionInProgress(bool value)
    {
        // Equal values are ignored, so repeated start or finish signals raise
        // CompactionProgressChanged only once per transition.
        if (_compactionInProgress == value)
        {
            return;
        }

        _compactionInProgress = value;
        CompactionProgressChanged?.Invoke(value);
    }

    /// <summary>Raises <see cref="ContextUsageChanged"/> with the active conversation's current
    /// <see cref="ConversationState.LastContextUsage"/>.</summary>
    protected void RaiseContextUsage()
    {
        // Resolve through the virtual so a background-conversation override uses its state
        // rather than the primary conversation.
        var state = TryGetActiveState();
        // With no active state (possible in overrides) nothing is raised.
        if (state is null)
        {
            return;
        }

        ContextUsageChanged?.Invoke(state.LastContextUsage);
    }

    protected void OnChatCleared()
    {
        // Consumers clear their own local display buffers; the base also drops the submitted
        // transcript.
        _displayMessages.Clear();
        // Clearing the chat allows the feedback prompt to appear again after the next completed
        // turn.
        _hasShownFeedbackUI = false;
        ChatCleared?.Invoke();
    }

    protected void OnStarterPromptsRequested(string promptsJson)
    {
        StarterPromptsRequested?.Invoke(promptsJson);
    }

    /// <summary>Reverts the display transcript to its empty state without firing chat-cleared
    /// notifications — used to roll back optimistically-appended messages when a request fails
    /// to start.</summary>
    public void ClearDisplayMessages() => _displayMessages.Clear();

    public void LoadDisplayMessages(List<DisplayMessage> messages)
    {
        // Replaces the transcript wholesale. Markers are then synced without MessageAdded, because
        // MessagesReloaded delivers the full list in a single event.
        _displayMessages.Clear();
        _displayMessages.AddRange(messages);
        IReadOnlyList<BackgroundTaskDisplayItem> tasks = GetBackgroundTasks();
        // Adds markers for tasks the loaded transcript lacks, and marks markers of vanished tasks
        // as Failed unless they are already terminal.
        SyncBackgroundTaskMarkers(tasks, notifyAddedMarker: false);
        // Views get a copied list, so later changes to the transcript do not change what they
        // received.
        MessagesReloaded?.Invoke(_displayMessages.ToList());
        RaiseContextUsage();
        BackgroundTasksChanged?.Invoke(tasks);
        ((IRaisableCommand)Cancel).RaiseCanExecuteChanged();
    }

    private void SubscribeToAgenticEvents()
    {
        // Each handler here has a matching removal in UnsubscribeFromAgenticEvents. Adding one
        // without the other keeps this instance attached to the service after Dispose.
        AgenticService.StatusChanged += OnAgenticStatusChanged;
        AgenticService.MessageReceived += OnAgenticMessageReceived;
        AgenticService.StreamingMessageReceived += OnAgenticStreamingReceived;
        AgenticService.StreamingFinalized += OnAgenticStreamingFinalized;
        AgenticService.ThinkingUpdated += OnAgenticThinkingUpdated;
        AgenticService.ToolCalled += OnAgenticToolCalled;
        AgenticService.UsageUpdated += OnAgenticUsageUpdated;
        AgenticService.FirstStepCompleted += OnAgenticFirstStepCompleted;
        AgenticService.TurnStarted += OnAgenticTurnStarted;
        AgenticService.TurnCompleted += OnAgenticTurnCompleted;
        AgenticService.CompactionStarted += OnAgenticCompactionStarted;
        AgenticService.ContextCompacted += OnAgenticContextCompacted;
        AgenticService.CodeGenerated += OnAgenticCodeGenerated;
        AgenticService.AskUserRequested += OnAgenticAskUserRequested;
        AgenticService.BackgroundTaskNotificationsQueued += OnBackgroundTaskNotificationsQueued;
        AgenticService.BackgroundTasksChanged += OnBackgroundTasksChanged;
        AgenticService.SubagentBlockStarted += OnSubagentBlockStarted;
        AgenticService.SubagentBlockUpdated += OnSubagentBlockUpdated;
        AgenticService.SubagentBlockEnded += OnSubagentBlockEnded;
    }

    private void UnsubscribeFromAgenticEvents()
    {
        AgenticService.StatusChanged -= OnAgenticStatusChanged;
        AgenticService.MessageReceived -= OnAgenticMessageReceived;
        AgenticService.StreamingMessageReceived -= OnAgenticStreamingReceived;
        AgenticService.StreamingFinalized -= OnAgenticStreamingFinalized;
        AgenticService.ThinkingUpdated -= OnAgenticThinkingUpdated;
        AgenticService.ToolCalled -= OnAgenticToolCalled;
        AgenticService.UsageUpdated -= OnAgenticUsageUpdated;
        AgenticService.FirstStepCompleted -= OnAgenticFirstStepCompleted;
        AgenticService.TurnStarted -= OnAgenticTurnStarted;
        AgenticService.TurnCompleted -= OnAgenticTurnCompleted;
        AgenticService.CompactionStarted -= OnAgenticCompactionStarted;
        AgenticService.ContextCompacted -= OnAgenticContextCompacted;
        AgenticService.CodeGenerated -= OnAgenticCodeGenerated;
        AgenticService.AskUserRequested -= OnAgenticAskUserRequested;
        AgenticService.BackgroundTaskNotificationsQueued -= OnBackgroundTaskNotificationsQueued;
        AgenticService.BackgroundTasksChanged -= OnBackgroundTasksChanged;
        AgenticService.SubagentBlockStarted -= OnSubagentBlockStarted;
        AgenticService.SubagentBlockUpdated -= OnSubagentBlockUpdated;
        AgenticService.SubagentBlockEnded -= OnSubagentBlockEnded;
    }

    protected virtual void OnAgenticStatusChanged(object? sender, string e)
    {
        if (!_isRequestOwner) return;

        // Engine is the single source of status. A null maps to "Ready" as a defensive fallback.
        StatusText = e ?? "Ready";
    }

    protected virtual void OnAgenticMessageReceived(object? sender, MessageEventArgs e)
    {
        if (!_isRequestOwner) return;

        // If we were streaming, the final message event is often redundant (same text).
        // We primarily want to skip duplicates, but we must ensure the final state 
        // is captured if it wasn't.
        if (e.Role == MessageRole.Assistant && _wasStreaming)
        {
            // Only the first assistant message after a finalized stream is skipped. Clearing the
            // flag lets later assistant messages through.
            _wasStreaming = false;
            // We skip adding as a new bubble because streaming already updated the UI and will finalise it.
            return;
        }

        // Check for usage limit exceeded — render as rich message with action link
        if (e.ErrorCode == "USAGE_LIMIT_EXCEEDED")
        {
            // The usage-limit error is stored in the transcript, but ActionMessageAdded is raised
            // instead of MessageAdded, so the view renders it with an action link.
            _displayMessages.Add(new DisplayMessage { Role = e.Role, Content = e.Message });
            ActionMessageAdded?.Invoke(e.Message, "https://almetec.example/pricing");
            return;
        }

        OnMessageAdded(e.Role, e.Message);
    }

    protected virtual void OnAgenticStreamingReceived(object? sender, string e)
    {
        if (!_isRequestOwner) return;

        // An empty buffer means a new stream, so the view is told to open a bubble. Later chunks
        // replace the buffer and update that bubble with the chunk's full text.
        if (_streamingBuffer.Length == 0)
        {
            _streamingBuffer.Append(e);
            StreamingStarted?.Invoke(e);
        }
        else
        {
            _streamingBuffer.Clear();
            _streamingBuffer.Append(e);
            StreamingUpdated?.Invoke(e);
        }
    }

    protected virtual void OnAgenticStreamingFinalized(object? sender, EventArgs e)
    {
        if (!_isRequestOwner) return;

        // Remembers whether anything streamed, so the matching final assistant message is skipped
        // in OnAgenticMessageReceived.
        _wasStreaming = _streamingBuffer.Length > 0;

        if (_wasStreaming)
        {
            var text = _streamingBuffer.ToString();
            // Stored directly instead of through OnDisplayMessageAdded, because the view already
            // shows the streamed bubble and only needs StreamingFinalized.
            _displayMessages.Add(new DisplayMessage { Role = MessageRole.Assistant, Content = text });
        }

        // Emptying the buffer makes the next streaming event start a new bubble.
        _streamingBuffer.Clear();
        StreamingFinalized?.Invoke();
    }

    protected virtual void OnAgenticThinkingUpdated(object? sender, ThinkingUpdateEventArgs e)
    {
        if (!_isRequestOwner) return;

        StatusText = e.Message;
    }

    protected virtual void OnAgenticToolCalled(object? sender, ToolCallEventArgs e)
    {
    }

    protected virtual void OnAgenticUsageUpdated(object? sender, EventArgs e)
    {
        if (!_isRequestOwner)
        {
            return;
        }

        RaiseContextUsage();
    }

    protected virtual void OnAgenticFirstStepCompleted(object? sender, EventArgs e)
    {
    }

    protected virtual void OnAgenticCompactionStarted(object? sender, CompactionStartedEventArgs e)
    {
        // Surface the in-flight state so the user sees what the Engine is doing during the
        // (possibly slow) summarisation request.
        if (!_isRequestOwner)
        {
            return;
        }

        SetCompactionInProgress(true);
    }

    protected virtual void OnAgenticContextCompacted(object? sender, ConversationCompactedEventArgs e)
    {
        if (!_isRequestOwner)
        {
            return;
        }

        // The marker is added before progress is cleared, so the transcript already shows the
        // boundary when the in-progress indicator disappears.
        AddCompactionMarker();
        SetCompactionInProgress(false);
    }

    protected virtual void OnAgenticTurnStarted(object? sender, Guid e)
    {
        if (!_isRequestOwner)
        {
            return;
        }

        // Marks where this turn's messages begin in the transcript, before any of them arrive.
        _turnDisplayMessageStartIndex = _displayMessages.Count;
        IsProcessing = true;
    }

    protected virtual void OnAgenticTurnCompleted(object? sender, Models.Events.TurnCompletedEventArgs e)
    {
        // Session guard: a completion for a request that was already cancelled or superseded
        // (user switched sessions, new request started) must not affect the active conversation's
        // processing, status, or displayed state. AgenticService emits TurnCompleted for every
        // completed Engine turn, including cancellation and error paths.
        if (!_isRequestOwner)
        {
            return;
        }

        // Clears any compaction indicator left on, since a turn can end (for example by
        // cancellation) without a ContextCompacted event.
        SetCompactionInProgress(false);
        IsProcessing = false;

        if (TimelineFeaturePolicy.AutomaticTurnRecordingEnabled)
        {
            // Uses the throwing GetActiveState, so the subclass must have an active conversation
            // whenever an owned turn completes.
            var conversationId = GetActiveState().Id;
            if (TryAttachTimelineMetadata(e.TurnId, conversationId, e.Reason))
            {
                // Raised only when an assistant message from this turn was actually tagged.
                TimelineRestoreCandidateAdded?.Invoke(e.TurnId, conversationId);
            }
        }

        // Request feedback UI once until the chat is cleared
        if (!_hasShownFeedbackUI)
        {
            _hasShownFeedbackUI = true;
            FeedbackUIRequested?.Invoke(e.TurnId);
        }
        // Reuses the same reason filter, so restore UI is not offered for cancelled, failed or
        // step-limited turns.
        if (TimelineFeaturePolicy.AutomaticTurnRecordingEnabled && IsTimelineRestoreCandidateReason(e.Reason))
        {
            TimelineRestoreUIRequested?.Invoke(e.TurnId);
        }

        // Notifications that arrived while the turn was running are picked up here, once
        // IsProcessing is false.
        QueueBackgroundNotificationWakeIfPending();
    }

    internal static bool IsTimelineRestoreCandidateReason(string reason)
        => reason is not "cancelled" and not "error" and not "max_steps";

    private bool TryAttachTimelineMetadata(Guid turnId, Guid conversationId, string reason)
    {
        if (!IsTimelineRestoreCandidateReason(reason))
        {
            return false;
        }

        // Walks backward from the end to the turn's start index. With a start of 5 and 9 messages
        // it checks 8, 7, 6, 5 and tags the first assistant message found, which is the latest
        // one. If none is found it returns false.
        for (var i = _displayMessages.Count - 1; i >= _turnDisplayMessageStartIndex; i--)
        {
            var message = _displayMessages[i];
            if (message.Role != MessageRole.Assistant)
            {
                continue;
            }

            message.TimelineTurnId = turnId;
            message.TimelineConversationId = conversationId;
            return true;
        }

        return false;
    }

    protected virtual void OnAgenticCodeGenerated(object? sender, CodeGeneratedEventArgs e)
    {
        // ViewModels don't use this anymore as the model is intermediate-only.
        // The addin platform will capture the Editor text directly at the end of the turn.
    }

    protected virtual void OnAgenticAskUserRequested(object? sender, AskUserRequestedEventArgs e)
    {
        if (!_isRequestOwner)
        {
            return;
        }

        AskUserRequested?.Invoke(e.Request);
    }

    private void OnBackgroundTaskNotificationsQueued(object? sender, BackgroundTaskNotificationQueuedEventArgs e)
    {
        // Service events may arrive on a worker thread, so handling is posted to the captured
        // context before touching the transcript or the flags.
        RunOnCapturedContext(() => HandleBackgroundTaskNotificationsQueued(e));
    }

    private void HandleBackgroundTaskNotificationsQueued(BackgroundTaskNotificationQueuedEventArgs e)
    {
        Models.ConversationState? state = TryGetActiveState();
        if (state is null)
        {
            return;
        }

        // Adapter hook fires regardless of which conversation, so platforms can refresh
        // unread/completed indicators for non-active conversations.
        if (e.ConversationId != state.Id)
        {
            OnBackgroundTaskNotificationForInactiveConversation(e);
            return;
        }

        QueueBackgroundNotificationWakeIfPending();
    }

    /// <summary>Hook for adapter platforms that need to react to a background task notification
    /// queued for a conversation other than the in-flight one — typically to mark a history
    /// entry as having unread background-task activity.</summary>
    protected virtual void OnBackgroundTaskNotificationForInactiveConversation(BackgroundTaskNotificationQueuedEventArgs e)
    {
    }

    protected void QueueBackgroundNotificationWakeIfPending()
    {
        Models.ConversationState? state = TryGetActiveState();
        if (state is null)
        {
            return;
        }

        // A wake is already scheduled, and that wake checks for pending notifications again, so a
        // second one is not needed.
        if (_backgroundNotificationWakeQueued)
        {
            return;
        }

        if (!AgenticService.HasPendingBackgroundTaskNotifications(state.Id))
        {
            return;
        }

        // The flag is set before the wake starts, so notifications arriving during its delay do
        // not schedule another one.
        _backgroundNotificationWakeQueued = true;
        // The task is not awaited. Its failures are handled inside
        // WakeForBackgroundNotificationsAsync.
        _ = WakeForBackgroundNotificationsAsync();
    }

    private async Task WakeForBackgroundNotificationsAsync()
    {
        try
        {
            // The delay lets notifications that arrive close together be handled by a single wake
            // request.
            await Task.Delay(TurnRunnerConstants.Timing.BackgroundNotificationBatchDelayMs).ConfigureAwait(false);
            await RunOnCapturedContextAsync(WakeForBackgroundNotificationsOnCapturedContextAsync).ConfigureAwait(false);
        }
        catch
        {
            // If the delay or the marshalled call throws, the flag is reset on the captured
            // context so later notifications can schedule a wake again.
            RunOnCapturedContext(() => _backgroundNotificationWakeQueued = false);
        }
    }

    private async Task WakeForBackgroundNotificationsOnCapturedContextAsync()
    {
        try
        {
            Models.ConversationState? state = TryGetActiveState();
            if (state is null)
            {
                return;
            }

            // A wake is never started over a running turn. The notifications stay pending and
            // OnAgenticTurnCompleted queues a wake afterwards.
            if (IsProcessing || AgenticService.HasActiveTurn)
            {
                return;
            }

            // Checked again after the delay, since the pending notifications may have been
            // consumed meanwhile.
            if (!AgenticService.HasPendingBackgroundTaskNotifications(state.Id))
            {
                return;
            }

            // Without a session, LoginRequired is raised and the wake ends, clearing the flag in
            // the finally block.
            if (!await EnsureAuthenticatedOrPromptAsync().ConfigureAwait(true))
            {
                return;
            }

            await RunBackgroundNotificationWakeRequestAsync().ConfigureAwait(true);
        }
        finally
        {
            // Cleared on every exit path, so the next notification can schedule a new wake.
            _backgroundNotificationWakeQueued = false;
        }
    }

    protected virtual Task RunBackgroundNotificationWakeRequestAsync()
    {
        return Task.CompletedTask;
    }

    private void OnBackgroundTasksChanged(object? sender, BackgroundTaskSnapshotsChangedEventArgs e)
    {
        RunOnCapturedContext(() => HandleBackgroundTasksChanged(e));
    }

    private void HandleBackgroundTasksChanged(BackgroundTaskSnapshotsChangedEventArgs e)
    {
        Models.ConversationState? state = TryGetActiveState();
        // Snapshot changes for any conversation other than the active one are ignored here.
        if (state is null || e.ConversationId != state.Id)
        {
            return;
        }

        IReadOnlyList<BackgroundTaskDisplayItem> tasks = BackgroundTaskDisplayItem.FromSnapshots(e.Snapshots);
        PublishBackgroundTasks(tasks);
    }

    private IReadOnlyList<BackgroundTaskDisplayItem> GetBackgroundTasks()
    {
        Models.ConversationState? state = TryGetActiveState();
        if (state is null)
        {
            // With no active conversation, an empty list is returned, which disables
            // background-task cancellation.
            return Array.Empty<BackgroundTaskDisplayItem>();
        }

        IReadOnlyList<Almetec.Core.Services.Execution.BackgroundTaskSnapshot> snapshots =
            AgenticService.GetBackgroundTaskSnapshots(state.Id);
        return BackgroundTaskDisplayItem.FromSnapshots(snapshots);
    }

    private void PublishBackgroundTasks(IReadOnlyList<BackgroundTaskDisplayItem> tasks)
    {
        // Markers are synced with notification, so a newly seen task appears in the view as a new
        // message.
        SyncBackgroundTaskMarkers(tasks, notifyAddedMarker: true);
        BackgroundTasksChanged?.Invoke(tasks);
        ((IRaisableCommand)Cancel).RaiseCanExecuteChanged();
    }

    private void SyncBackgroundTaskMarkers(
        IReadOnlyList<BackgroundTaskDisplayItem> tasks,
        bool notifyAddedMarker)
    {
        // The current task ids are put in a set, so each marker can be checked in constant time
        // for a task that is no longer reported.
        var taskIds = tasks.Select(task => task.TaskId).ToHashSet();
        foreach (var staleMarker in _displayMessages
                     .Where(message => message.Kind == DisplayMessageKind.BackgroundTaskMarker &&
                                       message.BackgroundTaskId.HasValue &&
                                       !taskIds.Contains(message.BackgroundTaskId.Value)))
        {
            // A marker whose task vanished while still running is shown as Failed. Completed or
            // cancelled markers keep their status.
            if (!IsTerminalBackgroundTaskStatus(staleMarker.BackgroundTaskStatus))
            {
                staleMarker.BackgroundTaskStatus = BackgroundTaskStatus.Failed;
            }
        }

        foreach (var task in tasks)
        {
            // An existing marker is updated in place without raising MessageAdded. The view learns
            // of the change through the BackgroundTasksChanged event that follows.
            var existingMarker = _displayMessages.Find(message =>
                message.Kind == DisplayMessageKind.BackgroundTaskMarker &&
                message.BackgroundTaskId == task.TaskId);
            if (existingMarker is not null)
            {
                existingMarker.Content = task.Label;
                existingMarker.BackgroundTaskStatus = task.Status;
                continue;
            }

            var marker = new DisplayMessage
            {
                Kind = DisplayMessageKind.BackgroundTaskMarker,
                Role = MessageRole.System,
                Content = task.Label,
                BackgroundTaskId = task.TaskId,
                BackgroundTaskStatus = task.Status,
            };

            // On reload no per-marker event is raised, because MessagesReloaded already carries
            // the whole list.
            if (notifyAddedMarker)
            {
                OnDisplayMessageAdded(marker);
            }
            else
            {
                _displayMessages.Add(marker);
            }
        }
    }

    /// <summary>
    /// A null status counts as not terminal, so such a stale marker is set to Failed.
    /// </summary>
    private static bool IsTerminalBackgroundTaskStatus(BackgroundTaskStatus? status) =>
        status is BackgroundTaskStatus.Completed or
                  BackgroundTaskStatus.Failed or
                  BackgroundTaskStatus.Cancelled;

    private void OnSubagentBlockStarted(object? sender, SubagentBlockEventArgs e)
    {
        if (!ShouldForwardSubagentBlock(e))
        {
            return;
        }

        SubagentBlockStarted?.Invoke(e.BlockId, e.Title);
    }

    private void OnSubagentBlockUpdated(object? sender, SubagentBlockEventArgs e)
    {
        if (!ShouldForwardSubagentBlock(e))
        {
            return;
        }

        SubagentBlockUpdated?.Invoke(e.BlockId, e.Message);
    }

    private void OnSubagentBlockEnded(object? sender, SubagentBlockEventArgs e)
    {
        if (!ShouldForwardSubagentBlock(e))
        {
            return;
        }

        SubagentBlockEnded?.Invoke(e.BlockId);
    }

    private bool ShouldForwardSubagentBlock(SubagentBlockEventArgs e)
    {
        // Events tagged with a conversation are forwarded only for the active conversation.
        // Untagged events fall back to the request-owner flag.
        if (e.ConversationId is Guid conversationId)
        {
            Models.ConversationState? state = TryGetActiveState();
            return state is not null && conversationId == state.Id;
        }

        return _isRequestOwner;
    }

    protected async Task RunRequestAsync(
        string prompt,
        ConversationMode mode,
        string? model = null,
        Guid? commandId = null,
        string? commandName = null,
        string? currentCode = null,
        List<string>? currentUsings = null)
    {
        // Any previous request is cancelled and its token source disposed before the new one is
        // installed, so only one run owns _requestCts.
        _requestCts?.Cancel();
        _requestCts?.Dispose();
        var cts = new CancellationTokenSource();
        _requestCts = cts;

        // The attachments snapshot is taken here, so ClearTransient in the finally block does not
        // affect this run.
        var request = new RunRequest
        {
            Prompt = prompt,
            State = GetActiveState(),
            Mode = mode,
            Model = model,
            Attachments = Attachments?.TakeSnapshot(),
            CommandId = commandId,
            CommandName = commandName,
            CurrentCode = currentCode,
            CurrentUsings = currentUsings
        };

        // Set before RunAsync starts, so events raised during the run pass the owner guards. The
        // finally block clears it when the run ends, unless a newer request has replaced this one.
        _isRequestOwner = true;
        try
        {
            await AgenticService.RunAsync(request, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // This is a valid cancellation result, but only if we were the active request
            if (_isRequestOwner && ReferenceEquals(_requestCts, cts))
            {
                StreamingCancelled?.Invoke();
            }
        }
        finally
        {
            // Ownership is released only by the request that still owns the current token source.
            // A superseded run leaves the newer run's flag untouched.
            if (ReferenceEquals(_requestCts, cts))
            {
                _isRequestOwner = false;
            }
            // Attachments are per-run; the engine captured a snapshot for the run's duration,
            // so drop the live list now to keep the next turn from re-uploading the same items.
            Attachments?.ClearTransient();
        }
    }

    protected void CancelActiveStreamAndSavePartial()
    {
        if (!_isRequestOwner) return;

        // A partial stream is kept as an assistant message, and StreamingFinalized lets the view
        // close the open bubble.
        if (_streamingBuffer.Length > 0)
        {
            var partial = _streamingBuffer.ToString();
            _displayMessages.Add(new DisplayMessage { Role = MessageRole.Assistant, Content = partial });
            _streamingBuffer.Clear();
            _wasStreaming = false;
            StreamingFinalized?.Invoke();
        }

        // Ownership is dropped before cancelling, so late events from the cancelled run are
        // ignored and RunRequestAsync skips StreamingCancelled.
        _isRequestOwner = false;
        _requestCts?.Cancel();
        AgenticService.CancelAsync();
        IsProcessing = false;
    }

    private void OnCancel()
    {
        // While a turn runs, Cancel stops it. Otherwise it stops the active conversation's
        // background tasks.
        if (IsProcessing)
        {
            _requestCts?.Cancel();
            AgenticService.CancelAsync();
            return;
        }

        // Stop button cancels active background tasks for the active conversation
        // without altering the main turn state.
        Models.ConversationState? state = TryGetActiveState();
        if (state is not null)
        {
            AgenticService.CancelActiveBackgroundTasksAsync(state.Id);
        }
    }

    public void HandleFeedback(bool positive)
    {
        // Fire-and-forget: submit the feedback without blocking the UI thread
        // and without affecting the ongoing agentic loop state
        var conversationId = GetActiveState().Id;
        _ = Task.Run(async () =>
        {
            await Client.SubmitFeedbackAsync(conversationId, positive, CancellationToken.None);
        });
    }

    /// <summary>Cancels a single background task by ID. Does not globally cancel the active
    /// conversation.</summary>
    public Task<bool> CancelBackgroundTaskAsync(Guid taskId)
    {
        return AgenticService.CancelBackgroundTaskAsync(taskId);
    }

    /// <summary>Routes a user's button selection from an inline picker to the engine.</summary>
    public bool HandleAskUserSelection(AskUserSelectionResponse response)
    {
        // The engine is not consulted at all unless this instance owns the current request.
        return _isRequestOwner && AgenticService.SubmitAskUserResponse(response);
    }

    /// <summary>Submits the latest pending user input as a free-text answer, used when the user
    /// types in the chat instead of clicking a picker button.</summary>
    protected bool TrySubmitAskUserFreeText(string input)
    {
        if (!_isRequestOwner || !AgenticService.HasPendingAskUser)
        {
            return false;
        }

        // The id is read before submitting, so the resolved event names the ask-user request that
        // was pending when the answer was given.
        var toolUseId = AgenticService.GetLatestPendingAskUserToolUseId();
        if (!AgenticService.SubmitAskUserFreeText(input))
        {
            return false;
        }

        // Without an id the answer still counts as submitted, but no resolved event is raised.
        if (toolUseId is not null)
        {
            AskUserFreeTextResolved?.Invoke(toolUseId, input);
        }

        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality. Equal values return false and raise no
        // PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    public virtual void Dispose()
    {
        // Detaching first stops service events from reaching this instance while the current
        // request is cancelled.
        UnsubscribeFromAgenticEvents();
        _requestCts?.Cancel();
        _requestCts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
