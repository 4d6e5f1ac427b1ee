/*
 * Runs one agent turn per RunAsync call and turns the runner's streamed events into events for the
 * UI. RunAsync waits out a minimum gap since the last turn and resets the per-turn fields. It then
 * builds a TurnContext from the document context and the attachments, and hands the conversation
 * to TurnRunner with HandleSSEEvent, ConsumeGuidance and HandleTurnRunnerStepCompleted as
 * callbacks. Events from the tool executor and the background task registry are re-raised with
 * this service as sender; tool events raised inside a background task context are dropped. An
 * optional timeline hook is begun before the runner, promoted on a Complete outcome and abandoned
 * on any other.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Services.Tools;
using Almetec.Core.Helpers;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Models.Events;
using Almetec.Core.Services.Timeline;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// The non-readonly fields below describe the turn in progress, and each RunAsync call overwrites
/// them.
/// </summary>
public class AgenticService : IAgenticService
{
    private readonly TurnRunner _runner;
    private readonly IDocumentContextProvider _contextProvider;
    /// <summary>
    /// When this is null, mentioned items are attached without any object or element analysis.
    /// </summary>
    private readonly IObjectAnalyzer? _objectAnalyzer;
    /// <summary>
    /// When this is null, SaveSelectionContextAsync returns without saving anything.
    /// </summary>
    private readonly ISelectionSerializer? _selectionSerializer;
    private readonly IAlmetecClient _client;
    private readonly Platform _platform;
    private readonly PlatformVersion _platformVersion;
    /// <summary>
    /// This holds the injected IToolExecutor cast to the concrete type. It is null for other
    /// implementations, and then ask-user calls, mentioned items and tool event forwarding are all
    /// skipped.
    /// </summary>
    private readonly ToolExecutor? _toolExecutor;
    private readonly ITurnTimelineHook? _timelineHook;
    /// <summary>
    /// Comes from the constructor argument, or else from runner.TaskRegistry.
    /// </summary>
    private readonly BackgroundTaskRegistry _taskRegistry;

    /// <summary>
    /// Set at the start of RunAsync and cleared in its finally block, so it is null between turns.
    /// </summary>
    private ConversationState? _activeState;
    /// <summary>
    /// Linked to the caller's token, so either the caller or CancelAsync can stop the turn.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly TurnCompletionState _turnState = new();
    /// <summary>
    /// Holds the streamed text since the last finalize. Its length decides whether
    /// FinalizeStreamingIfNeeded raises StreamingFinalized.
    /// </summary>
    private readonly StringBuilder _explanationBuffer = new();
    /// <summary>
    /// Ids of the open subagent blocks. The top entry is the innermost block and receives tool
    /// progress and retry messages.
    /// </summary>
    private readonly Stack<string> _activeSubagentBlockIds = new();
    /// <summary>
    /// A new value is made for each turn. It also becomes the conversation id when the state has
    /// none.
    /// </summary>
    private Guid _turnId;
    /// <summary>
    /// Guidance that has not been consumed yet. Several queued texts are joined with newlines until
    /// ConsumeGuidance takes them.
    /// </summary>
    private string? _pendingGuidance;
    /// <summary>
    /// Guards the read-and-clear in ConsumeGuidance against concurrent QueueGuidance calls.
    /// </summary>
    private readonly object _guidanceLock = new();
    private TurnContext? _activeTurnContext;
    /// <summary>
    /// Counts tool calls in this turn so that FirstStepCompleted fires exactly once, on the first
    /// call.
    /// </summary>
    private int _stepCount;
    /// <summary>
    /// Either the user's prompt or the notification label. It is used only for the timeline
    /// summary.
    /// </summary>
    private string _turnPrompt = "";
    /// <summary>
    /// Starts at MinValue so the first turn never waits in AwaitDebounceAsync.
    /// </summary>
    private DateTime _lastTurnEndTime = DateTime.MinValue;

    /// <summary>
    /// Reads false before the first RunAsync, because _turnId is still Guid.Empty, and again once
    /// CompleteTurn has marked the turn completed.
    /// </summary>
    public bool HasActiveTurn => !_turnState.IsCompleted && _turnId != Guid.Empty;
    /// <summary>
    /// Reads false when no concrete ToolExecutor was injected.
    /// </summary>
    public bool HasPendingAskUser => _toolExecutor?.HasPendingAskUser ?? false;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<MessageEventArgs>? MessageReceived;
    public event EventHandler<string>? StreamingMessageReceived;
    public event EventHandler? StreamingFinalized;
    public event EventHandler<ThinkingUpdateEventArgs>? ThinkingUpdated;
    public event EventHandler<ToolCallEventArgs>? ToolCalled;
    public event EventHandler? UsageUpdated;
    public event EventHandler? FirstStepCompleted;
    public event EventHandler<Guid>? TurnStarted;
    public event EventHandler<TurnCompletedEventArgs>? TurnCompleted;
    public event EventHandler<CompactionStartedEventArgs>? CompactionStarted;
    public event EventHandler<ConversationCompactedEventArgs>? ContextCompacted;
    public event EventHandler<CodeGeneratedEventArgs>? CodeGenerated;
    public event EventHandler<AskUserRequestedEventArgs>? AskUserRequested;
    public event EventHandler<BackgroundTaskNotificationQueuedEventArgs>? BackgroundTaskNotificationsQueued;
    public event EventHandler<BackgroundTaskSnapshotsChangedEventArgs>? BackgroundTasksChanged;
    public event EventHandler<SubagentBlockEventArgs>? SubagentBlockStarted;
    public event EventHandler<SubagentBlockEventArgs>? SubagentBlockUpdated;
    public event EventHandler<SubagentBlockEventArgs>? SubagentBlockEnded;

    /// <summary>
    /// Subscribes to the registry and executor events. Dispose removes the same handlers.
    /// </summary>
    public AgenticService(
        TurnRunner runner,
        IToolExecutor toolExecutor,
        IDocumentContextProvider contextProvider,
        IAlmetecClient client,
        Platform platform,
        PlatformVersion platformVersion,
        IObjectAnalyzer? objectAnalyzer = null,
        ISelectionSerializer? selectionSerializer = null,
        ITurnTimelineHook? timelineHook = null,
        BackgroundTaskRegistry? taskRegistry = null)
    {
        // Only the runner is null-checked here; the other required services are stored as given.
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _contextProvider = contextProvider;
        _client = client;
        _objectAnalyzer = objectAnalyzer;
        _selectionSerializer = selectionSerializer;
        _platform = platform;
        _platformVersion = platformVersion;
        _timelineHook = timelineHook;
        _taskRegistry = taskRegistry ?? runner.TaskRegistry;
        _taskRegistry.NotificationsQueued += OnBackgroundTaskNotificationsQueued;
        _taskRegistry.SseEventRaised += OnBackgroundTaskSseEventRaised;
        _taskRegistry.TasksChanged += OnBackgroundTasksChanged;

        // The as-cast yields null instead of throwing when the executor is not a ToolExecutor.
        _toolExecutor = toolExecutor as ToolExecutor;
        if (_toolExecutor != null)
        {
            _toolExecutor.StatusChanged += OnToolStatusChanged;
            _toolExecutor.MessageReceived += OnToolMessageReceived;
            _toolExecutor.CodeGenerated += OnToolCodeGenerated;
            _toolExecutor.AskUserRequested += OnToolAskUserRequested;
        }
    }

    /// <summary>
    /// Runs in this order: debounce, reset, then the empty-turn check. After that come timeline
    /// begin, context build and the runner loop, and finally result handling and timeline finalize.
    /// Exceptions inside the try are turned into turn events and are not rethrown.
    /// </summary>
    public async Task RunAsync(RunRequest request, CancellationToken cancellationToken)
    {
        // Cancellation during this wait happens before the try block, so it reaches the caller and
        // no turn events are raised.
        await AwaitDebounceAsync(cancellationToken).ConfigureAwait(false);

        // Must be set before ResetState, which reads and may assign _activeState.Id.
        _activeState = request.State;
        ResetState();
        // Created after ResetState, so it is a fresh source for this turn.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            StatusChanged?.Invoke(this, "Connecting");
            // Listeners receive the new turn id from ResetState before any SSE events arrive.
            TurnStarted?.Invoke(this, _turnId);
            StatusChanged?.Invoke(this, "Thinking");

            if (request.Model != null)
                _activeState.CurrentModel = request.Model;

            bool userPromptPresent = !string.IsNullOrWhiteSpace(request.Prompt);
            bool taskNotificationsPresent = _taskRegistry.HasPendingNotifications(_activeState.Id);
            // A turn with no user text runs only because background task notifications are
            // pending. The label stands in as its prompt for the timeline.
            _turnPrompt = userPromptPresent ? request.Prompt! : "[task-notification]";

            if (userPromptPresent)
            {
                // The user message is added before the empty-turn check, so it stays in the state
                // even when the turn ends at once.
                _activeState.AddUserMessage(request.Prompt!);
            }

            // With no prompt and no pending notifications there is nothing to run. The turn
            // completes without a message and without touching the timeline, and the finally block
            // still runs.
            if (!userPromptPresent && !taskNotificationsPresent)
            {
                CompleteTurn("completed");
                return;
            }

            // Begun before the context is built, so a failure anywhere after this point reaches a
            // catch block that abandons the timeline turn.
            await BeginTimelineTurnAsync(_cts.Token).ConfigureAwait(false);

            var turnContext = await BuildTurnContextAsync(request, _cts.Token).ConfigureAwait(false);
            _activeTurnContext = turnContext;

            // Mentioned items go to the executor before the runner starts, so tools called in this
            // turn can see them.
            SetMentionedItems(request.Attachments);

            var loopConfig = new LoopConfig { Context = turnContext };
            // The runner pulls guidance through ConsumeGuidance and pushes events through
            // HandleSSEEvent. After each step it calls HandleTurnRunnerStepCompleted.
            var result = await _runner.RunAsync(_activeState, loopConfig, HandleSSEEvent, ConsumeGuidance,
                _turnId, _cts.Token, HandleTurnRunnerStepCompleted).ConfigureAwait(false);

            // Completion events are raised before the timeline is finalized. A timeline failure
            // therefore arrives as a later system message.
            HandleLoopResult(result);
            await FinalizeTimelineTurnAsync(result).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Text streamed before the cancellation is closed first, so the UI keeps it as its own
            // message.
            FinalizeStreamingIfNeeded();
            CompleteTurn("cancelled", "Request cancelled");
            await AbandonTimelineTurnAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            FinalizeStreamingIfNeeded();
            // Any other failure becomes a system message with the exception text, and RunAsync
            // returns normally.
            CompleteTurn("error", $"Error: {ex.Message}");
            await AbandonTimelineTurnAsync().ConfigureAwait(false);
        }
        finally
        {
            // The end time feeds the next turn's debounce. It is recorded for every outcome,
            // including the early return.
            _lastTurnEndTime = DateTime.UtcNow;
            _activeTurnContext = null;
            _activeState = null;
            // A null status tells listeners that no work is in progress.
            StatusChanged?.Invoke(this, null);
            UsageUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Before the first turn _cts is null, and this does nothing.
    /// </summary>
    public Task CancelAsync()
    {
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    public Task<bool> CancelBackgroundTaskAsync(Guid taskId)
        => Task.FromResult(_taskRegistry.TryCancel(taskId));

    public Task<bool> CancelActiveBackgroundTasksAsync(Guid conversationId)
        => Task.FromResult(_taskRegistry.TryCancelAll(conversationId));

    public bool HasPendingBackgroundTaskNotifications(Guid conversationId)
        => _taskRegistry.HasPendingNotifications(conversationId);

    public IReadOnlyList<BackgroundTaskSnapshot> GetBackgroundTaskSnapshots(Guid conversationId)
        => _taskRegistry.GetSnapshots(conversationId);

    /// <summary>
    /// The registry event is re-raised with this service as sender.
    /// </summary>
    private void OnBackgroundTaskNotificationsQueued(object? sender, BackgroundTaskNotificationQueuedEventArgs e)
        => BackgroundTaskNotificationsQueued?.Invoke(this, e);

    private void OnBackgroundTasksChanged(object? sender, BackgroundTaskSnapshotsChangedEventArgs e)
        => BackgroundTasksChanged?.Invoke(this, e);

    /// <summary>
    /// Thinking events from background tasks go to the block handler. Tool calls become progress
    /// updates on the block whose id is the task id. All other event types are ignored.
    /// </summary>
    private void OnBackgroundTaskSseEventRaised(object? sender, BackgroundTaskSseEventArgs e)
    {
        if (e.Event.Type == SSEEventType.Thinking)
        {
            HandleBackgroundTaskThinkingEvent(e.ConversationId, e.TaskId, e.Event.Data);
            return;
        }

        if (e.Event.Type != SSEEventType.ToolCall)
            return;

        // A null progress message means the tool call has nothing to show, and no update is
        // raised.
        var progressMessage = TurnRunnerHelper.GetToolProgressMessage(e.Event.Data);
        if (progressMessage is null)
            return;

        SubagentBlockUpdated?.Invoke(this, new SubagentBlockEventArgs
        {
            BlockId = e.TaskId.ToString("D"),
            Message = progressMessage,
            ConversationId = e.ConversationId
        });
    }

    /// <summary>
    /// Blank guidance is ignored. Queuing "a" and then "b" leaves "a\nb" for the next
    /// ConsumeGuidance.
    /// </summary>
    public void QueueGuidance(string guidance)
    {
        if (string.IsNullOrWhiteSpace(guidance)) return;
        lock (_guidanceLock)
            _pendingGuidance = string.IsNullOrEmpty(_pendingGuidance) ? guidance : _pendingGuidance + "\n" + guidance;
    }

    /// <summary>
    /// Only queues the text. The runner receives it the next time it calls ConsumeGuidance.
    /// </summary>
    public Task SendUserGuidanceAsync(string message, CancellationToken cancellationToken)
    {
        QueueGuidance(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when no concrete ToolExecutor is present.
    /// </summary>
    public bool SubmitAskUserResponse(AskUserSelectionResponse response)
        => _toolExecutor?.SetAskUserResponse(response) ?? false;

    public bool SubmitAskUserFreeText(string freeText)
        => _toolExecutor?.SetAskUserFreeTextResponse(freeText) ?? false;

    /// <summary>
    /// Returns null when no concrete ToolExecutor is present.
    /// </summary>
    public string? GetLatestPendingAskUserToolUseId()
        => _toolExecutor?.GetLatestPendingAskUserToolUseId();

    /// <summary>
    /// Once the turn is marked completed, late events are dropped. Event types without a case are
    /// ignored.
    /// </summary>
    private void HandleSSEEvent(SSEEvent evt)
    {
        if (_turnState.IsCompleted) return;

        switch (evt.Type)
        {
            case SSEEventType.MessageCreated:
                HandleMessageCreatedEvent(evt.Data);
                break;
            case SSEEventType.Thinking:
                HandleThinkingEvent(evt.Data);
                break;
            case SSEEventType.ToolCall:
                HandleToolCallEvent(evt.Data);
                break;
            case SSEEventType.StreamDelta:
                HandleStreamDeltaEvent(evt.Data);
                break;
            case SSEEventType.StreamReset:
                HandleStreamResetEvent();
                break;
            case SSEEventType.CompactionStarted:
                HandleCompactionStartedEvent(evt.Data);
                break;
            case SSEEventType.ContextCompacted:
                HandleContextCompactedEvent(evt.Data);
                break;
        }
    }

    private void HandleCompactionStartedEvent(JsonElement data)
    {
        // The event is dropped when the payload deserializes to null.
        var payload = JsonSerializer.Deserialize<CompactionStartedData>(data.GetRawText(), JsonDefaults.Options);
        if (payload is null) return;

        CompactionStarted?.Invoke(this, new CompactionStartedEventArgs
        {
            Reason = payload.Reason,
            ContextBefore = payload.ContextBefore
        });
    }

    private void HandleContextCompactedEvent(JsonElement data)
    {
        // Applies the compaction to the active conversation. The event is raised only when
        // TryApply reports success.
        if (!ContextCompactionEventHelper.TryApply(_activeState, data, out var payload))
            return;

        ContextCompacted?.Invoke(this, new ConversationCompactedEventArgs
        {
            Reason = payload.Reason,
            ContextBefore = payload.ContextBefore
        });
    }

    /// <summary>
    /// A reset closes any partly streamed text and forgets every open subagent block before the
    /// stream starts again.
    /// </summary>
    private void HandleStreamResetEvent()
    {
        FinalizeStreamingIfNeeded();
        _activeSubagentBlockIds.Clear();
        StatusChanged?.Invoke(this, "Thinking");
    }

    private void HandleMessageCreatedEvent(JsonElement data)
    {
        // Only a message_id that parses as a Guid triggers the selection save.
        if (data.TryGetProperty("message_id", out var midEl) &&
            Guid.TryParse(midEl.GetString(), out var messageId))
        {
            // Not awaited, so the event loop never waits on the save. SaveSelectionContextAsync
            // catches its own exceptions.
            _ = SaveSelectionContextAsync(messageId);
        }

        // When the event carries sync_first_message with content, that content replaces the last
        // user message in the active state.
        if (data.TryGetProperty("sync_first_message", out var syncMsg) &&
            syncMsg.ValueKind != JsonValueKind.Null &&
            syncMsg.TryGetProperty("content", out var content))
        {
            _activeState!.ReplaceLastUserMessage(content);
        }
    }

    /// <summary>
    /// Returns without saving when there is no serializer or no current selection. Every exception,
    /// including one from the client call, is caught and discarded.
    /// </summary>
    private async Task SaveSelectionContextAsync(Guid messageId)
    {
        try
        {
            if (_selectionSerializer == null) return;
            var selectionPayload = _selectionSerializer.SerializeCurrentSelection();
            if (selectionPayload == null) return;
            await _client.SaveSelectionContextAsync(messageId, selectionPayload).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Always raises ThinkingUpdated first, then acts on the stage. Subagent stages open, update or
    /// close blocks, and every other stage becomes a status text.
    /// </summary>
    private void HandleThinkingEvent(JsonElement data)
    {
        var message = data.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";
        var stage = data.TryGetProperty("stage", out var stageEl) ? stageEl.GetString() : null;
        var blockId = data.TryGetProperty("block_id", out var blockEl) ? blockEl.GetString() : null;

        ThinkingUpdated?.Invoke(this, new ThinkingUpdateEventArgs
        {
            Message = message,
            Stage = stage
        });

        switch (stage)
        {
            case "subagent_block_start":
                // Pushed so that tool calls and retry messages that follow go to this block until
                // its end stage arrives.
                _activeSubagentBlockIds.Push(blockId!);
                SubagentBlockStarted?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!,
                    Title = message
                });
                break;
            case "subagent_block_update":
                SubagentBlockUpdated?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!,
                    Message = message
                });
                break;
            case "subagent_block_end":
                // The count check lets an end stage with no matching start pass without throwing.
                if (_activeSubagentBlockIds.Count > 0)
                    _activeSubagentBlockIds.Pop();
                SubagentBlockEnded?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!
                });
                break;
            default:
                // Stages that are not subagent stages, including a null stage, are mapped to a
                // status line.
                StatusChanged?.Invoke(this, TurnRunnerHelper.GetThinkingStatus(stage));
                break;
        }
    }

    private void HandleBackgroundTaskThinkingEvent(Guid conversationId, Guid taskId, JsonElement data)
    {
        var message = data.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";
        var stage = data.TryGetProperty("stage", out var stageEl) ? stageEl.GetString() : null;
        var blockId = data.TryGetProperty("block_id", out var blockEl) ? blockEl.GetString() : null;

        // Only block ids equal to the task id in "D" form, the hyphenated 36-character form, are
        // forwarded. Events for other blocks from the same task are dropped.
        if (blockId != taskId.ToString("D")) return;

        // Background blocks are not pushed on the stack. Each event carries its conversation id so
        // listeners can route it.
        switch (stage)
        {
            case "subagent_block_start":
                SubagentBlockStarted?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!,
                    Title = message,
                    ConversationId = conversationId
                });
                break;
            case "subagent_block_update":
                SubagentBlockUpdated?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!,
                    Message = message,
                    ConversationId = conversationId
                });
                break;
            case "subagent_block_end":
                SubagentBlockEnded?.Invoke(this, new SubagentBlockEventArgs
                {
                    BlockId = blockId!,
                    ConversationId = conversationId
                });
                break;
        }
    }

    private void HandleToolCallEvent(JsonElement data)
    {
        // Closes the text streamed before the tool call, so the text and the tool call appear
        // separately.
        FinalizeStreamingIfNeeded();

        var toolName = data.TryGetProperty("tool_name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        // Clone detaches the element from its source JsonDocument, so listeners can keep it after
        // the event data is released. A missing input becomes default.
        var input = data.TryGetProperty("input", out var inputEl) ? inputEl.Clone() : default;
        var progressMessage = TurnRunnerHelper.GetToolProgressMessage(data);
        // Progress is reported only while a subagent block is open, and only to the innermost one.
        if (_activeSubagentBlockIds.Count > 0 && progressMessage is not null)
        {
            SubagentBlockUpdated?.Invoke(this, new SubagentBlockEventArgs
            {
                BlockId = _activeSubagentBlockIds.Peek(),
                Message = progressMessage
            });
        }

        ToolCalled?.Invoke(this, new ToolCallEventArgs
        {
            ToolName = toolName,
            Input = input
        });

        // The status line shows the tool's display name while it runs.
        StatusChanged?.Invoke(this, TurnRunnerHelper.GetToolDisplayName(toolName));
        _stepCount++;
        if (_stepCount == 1) FirstStepCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Listeners always receive the whole text so far, not the delta. The deltas "Hel" and "lo"
    /// raise "Hel" and then "Hello". Empty deltas raise nothing.
    /// </summary>
    private void HandleStreamDeltaEvent(JsonElement data)
    {
        var delta = data.TryGetProperty("delta", out var deltaEl) ? deltaEl.GetString() ?? "" : "";
        if (delta.Length > 0)
        {
            _explanationBuffer.Append(delta);
            StreamingMessageReceived?.Invoke(this, _explanationBuffer.ToString());
        }
    }

    private void OnToolStatusChanged(string status)
    {
        // Status raised from a background task context is not shown as foreground status.
        if (BackgroundTaskExecutionContext.Current is not null) return;
        StatusChanged?.Invoke(this, status);
    }

    private void OnToolMessageReceived(MessageRole role, string msg)
    {
        if (BackgroundTaskExecutionContext.Current is not null) return;
        // While a subagent block is open, the retry notice goes into that block instead of the
        // chat.
        if (_activeSubagentBlockIds.Count > 0 && msg == "Retrying...")
        {
            SubagentBlockUpdated?.Invoke(this, new SubagentBlockEventArgs
            {
                BlockId = _activeSubagentBlockIds.Peek(),
                Message = msg
            });
            return;
        }
        MessageReceived?.Invoke(this, new MessageEventArgs { Role = role, Message = msg });
    }

    private void OnToolAskUserRequested(AskUserRequest request)
    {
        if (BackgroundTaskExecutionContext.Current is not null) return;
        AskUserRequested?.Invoke(this, new AskUserRequestedEventArgs { Request = request });
    }

    /// <summary>
    /// Updates the active command context so later steps of this turn see the newest parameter
    /// code. An empty paramCode and an empty usings list are both stored as null.
    /// </summary>
    private void OnToolCodeGenerated(string interactiveCode, string paramCode, List<string> usings, bool trackInHistory)
    {
        // Code generated inside a background task context is neither stored nor forwarded.
        if (BackgroundTaskExecutionContext.Current is not null) return;
        if (_activeTurnContext?.Command != null)
        {
            _activeTurnContext.Command.CurrentCode = string.IsNullOrEmpty(paramCode) ? null : paramCode;
            _activeTurnContext.Command.CurrentUsings = usings.Count > 0 ? usings : null;
        }

        CodeGenerated?.Invoke(this, new CodeGeneratedEventArgs
        {
            Code = new CodePair { InteractiveCode = interactiveCode, ParamCode = paramCode },
            Usings = usings,
            TrackInHistory = trackInHistory
        });
    }

    /// <summary>
    /// Maps each loop outcome to a completion reason and message. Every branch first closes any
    /// streamed text. An outcome with no case raises no completion events.
    /// </summary>
    private void HandleLoopResult(LoopResult result)
    {
        switch (result.Outcome)
        {
            case LoopOutcome.Complete:
                // Whether text was streamed is passed to GetCompletionMessage. A null result means
                // CompleteTurn raises TurnCompleted without a message.
                var explanationStreamed = FinalizeStreamingIfNeeded();
                var stopReason = result.StopReason ?? "completed";
                var completionMessage = TurnRunnerHelper.GetCompletionMessage(stopReason, result.Text, explanationStreamed);
                CompleteTurn(stopReason, completionMessage, MessageRole.Assistant);
                break;
            case LoopOutcome.Error:
                FinalizeStreamingIfNeeded();
                var friendlyMessage = TurnRunnerHelper.GetFriendlyErrorMessage(
                    result.ErrorCode ?? "", result.ErrorMessage ?? "");
                // The raw error code goes with the message, so listeners can act on it apart from
                // the friendly text.
                CompleteTurn("error", friendlyMessage, errorCode: result.ErrorCode);
                break;
            case LoopOutcome.MaxTurns:
                FinalizeStreamingIfNeeded();
                // Falls back to fixed text when the helper returns null for the max_steps reason.
                var maxStepsMessage = TurnRunnerHelper.GetCompletionMessage("max_steps", null, false) ?? "Maximum turns reached.";
                CompleteTurn("max_steps", maxStepsMessage);
                break;
            case LoopOutcome.Cancelled:
                FinalizeStreamingIfNeeded();
                // The runner's stop reason, when present, is kept as the completion reason.
                var cancelReason = result.StopReason ?? "cancelled";
                CompleteTurn(cancelReason, "Request cancelled");
                break;
        }
    }

    /// <summary>
    /// Timeline failures here are shown as a system message, and the turn goes on.
    /// </summary>
    private async Task BeginTimelineTurnAsync(CancellationToken ct)
    {
        if (_timelineHook is null) return;

        try
        {
            // Called while _activeState is still set, since RunAsync calls this after the state is
            // assigned.
            await _timelineHook.BeginTurnAsync(new TurnTimelineContext(_turnId, _activeState!.Id), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            EmitTimelineFailure(ex);
        }
    }

    /// <summary>
    /// Only a Complete outcome is promoted. Error, MaxTurns and Cancelled abandon the timeline turn
    /// instead.
    /// </summary>
    private async Task FinalizeTimelineTurnAsync(LoopResult result)
    {
        if (_timelineHook is null) return;

        if (result.Outcome != LoopOutcome.Complete)
        {
            await AbandonTimelineTurnAsync().ConfigureAwait(false);
            return;
        }

        try
        {
            // CancellationToken.None lets promotion run even after the turn's token was cancelled.
            await _timelineHook.PromoteTurnAsync(
                new TurnTimelineCompletion(
                    _turnId,
                    _activeState!.Id,
                    TurnTimelinePolicy.SummarizePrompt(_turnPrompt),
                    string.IsNullOrWhiteSpace(result.Text) ? null : result.Text),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            EmitTimelineFailure(ex);
        }
    }

    /// <summary>
    /// Reports a timeline failure to the user as a system message.
    /// </summary>
    private void EmitTimelineFailure(Exception ex)
    {
        MessageReceived?.Invoke(this, new MessageEventArgs
        {
            Role = MessageRole.System,
            Message = "Timeline could not record this turn: " + ex.Message
        });
    }

    /// <summary>
    /// Failures are swallowed without any message. When no state is active, the turn id is used as
    /// the conversation id.
    /// </summary>
    private async Task AbandonTimelineTurnAsync()
    {
        if (_timelineHook is null) return;

        try
        {
            await _timelineHook.AbandonTurnAsync(
                new TurnTimelineContext(_turnId, _activeState?.Id ?? _turnId),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Makes turns start at least MinTurnGapMs apart. If the gap is G ms and 120 ms have passed
    /// since the last turn ended, this waits G minus 120 ms.
    /// </summary>
    private async Task AwaitDebounceAsync(CancellationToken ct)
    {
        var elapsed = (DateTime.UtcNow - _lastTurnEndTime).TotalMilliseconds;
        if (elapsed >= TurnRunnerConstants.Timing.MinTurnGapMs) return;

        await Task.Delay((int)(TurnRunnerConstants.Timing.MinTurnGapMs - elapsed), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a new turn id and clears the buffer, the block stack, the completion flag and the
    /// step count.
    /// </summary>
    private void ResetState()
    {
        _turnId = Guid.NewGuid();

        // A conversation with no id takes this turn's id.
        if (_activeState!.Id == Guid.Empty)
            _activeState.Id = _turnId;

        _explanationBuffer.Clear();
        _activeSubagentBlockIds.Clear();
        _turnState.Reset();
        _stepCount = 0;
        // The result is discarded, so guidance queued before this turn begins is dropped.
        ConsumeGuidance();
    }

    /// <summary>
    /// Marks the turn completed, so HandleSSEEvent drops late events. Then it raises the optional
    /// message before TurnCompleted, so listeners see the message first.
    /// </summary>
    private void CompleteTurn(string reason, string? message = null, MessageRole role = MessageRole.System, string? errorCode = null)
    {
        _turnState.TryMarkCompleted();
        if (message != null)
            MessageReceived?.Invoke(this, new MessageEventArgs { Role = role, Message = message, ErrorCode = errorCode });
        TurnCompleted?.Invoke(this, new TurnCompletedEventArgs
        {
            TurnId = _turnId,
            Reason = reason
        });
    }

    /// <summary>
    /// Closes streamed text at each step boundary and asks listeners to refresh usage.
    /// </summary>
    private void HandleTurnRunnerStepCompleted()
    {
        FinalizeStreamingIfNeeded();
        UsageUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true only when buffered text was finalized. The buffer is cleared so the same text
    /// is never finalized twice.
    /// </summary>
    private bool FinalizeStreamingIfNeeded()
    {
        if (_explanationBuffer.Length > 0)
        {
            StreamingFinalized?.Invoke(this, EventArgs.Empty);
            _explanationBuffer.Clear();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads and clears under the lock, so each queued guidance is handed out once.
    /// </summary>
    private string? ConsumeGuidance()
    {
        lock (_guidanceLock)
        {
            var guidance = _pendingGuidance;
            _pendingGuidance = null;
            return guidance;
        }
    }

    private void SetMentionedItems(AttachmentSnapshot? snapshot)
    {
        // Does nothing without a concrete executor, a snapshot, or mentioned items.
        if (_toolExecutor is null || snapshot is null || !snapshot.HasMentionedItems) return;
        _toolExecutor.SetMentionedItems(snapshot.MentionedItems!);
    }

    /// <summary>
    /// Document context is fetched on each turn. Command details are added only for command-mode
    /// requests that carry a command name.
    /// </summary>
    private async Task<TurnContext> BuildTurnContextAsync(RunRequest request, CancellationToken ct)
    {
        var attachments = request.Attachments;
        var contextJson = await _contextProvider.BuildContextAsync(ct).ConfigureAwait(false);

        var turnContext = new TurnContext
        {
            Platform = _platform,
            PlatformVersion = _platformVersion,
            ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            Mode = request.Mode,
            DocumentContext = contextJson,
            AllowedReadPaths = attachments?.HasAllowedFolders == true ? attachments.AllowedFolders : null,
            Attachments = BuildAttachments(attachments),
            SupportsCompaction = true
        };

        // In other modes, or without a command name, no command context is set.
        if (request.Mode == ConversationMode.Command && request.CommandName != null)
        {
            turnContext.Command = new CommandContext
            {
                CommandId = request.CommandId,
                CommandName = request.CommandName,
                CurrentCode = string.IsNullOrEmpty(request.CurrentCode) ? null : request.CurrentCode,
                CurrentUsings = request.CurrentUsings?.Count > 0 ? request.CurrentUsings : null
            };
        }

        return turnContext;
    }

    /// <summary>
    /// Returns null when the snapshot has neither images nor mentioned items. Mentioned items are
    /// filtered by the platform's item type, and other platforms attach images only.
    /// </summary>
    private UserAttachments? BuildAttachments(AttachmentSnapshot? snapshot)
    {
        if (snapshot is null || (!snapshot.HasImages && !snapshot.HasMentionedItems))
            return null;

        var attachments = new UserAttachments();
        if (snapshot.HasImages)
            attachments.Images = snapshot.Images!;

        if (snapshot.HasMentionedItems)
        {
            if (_platform == Platform.Rhino)
            {
                // Rhino objects are serialized to a JsonElement. Revit elements below are stored
                // as a list. Analysis is skipped when no analyzer was injected.
                var rhinoObjects = snapshot.MentionedItems!.OfType<MentionedObject>().ToList();
                if (rhinoObjects.Count > 0)
                {
                    attachments.MentionedObjects = JsonSerializer.SerializeToElement(rhinoObjects, JsonDefaults.Options);
                    attachments.ObjectAnalysis = _objectAnalyzer?.AnalyzeMentioned(rhinoObjects.Cast<MentionedItem>().ToList());
                }
            }
            else if (_platform == Platform.Revit)
            {
                var revitElements = snapshot.MentionedItems!.OfType<MentionedElement>().ToList();
                // Items of other types are dropped. When none remain, no elements or analysis are
                // attached.
                if (revitElements.Count > 0)
                {
                    attachments.MentionedElements = revitElements;
                    attachments.ElementAnalysis = _objectAnalyzer?.AnalyzeMentioned(revitElements.Cast<MentionedItem>().ToList());
                }
            }
        }

        return attachments;
    }

    /// <summary>
    /// Detaches every handler added in the constructor, so the registry and the executor no longer
    /// call into this instance. Then it disposes the last turn's token source.
    /// </summary>
    public void Dispose()
    {
        _taskRegistry.NotificationsQueued -= OnBackgroundTaskNotificationsQueued;
        _taskRegistry.SseEventRaised -= OnBackgroundTaskSseEventRaised;
        _taskRegistry.TasksChanged -= OnBackgroundTasksChanged;

        if (_toolExecutor != null)
        {
            _toolExecutor.StatusChanged -= OnToolStatusChanged;
            _toolExecutor.MessageReceived -= OnToolMessageReceived;
            _toolExecutor.CodeGenerated -= OnToolCodeGenerated;
            _toolExecutor.AskUserRequested -= OnToolAskUserRequested;
        }
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
