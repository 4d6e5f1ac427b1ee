/*
 * Runs an agent conversation as a loop: each turn builds a request from the conversation state,
 * sends it through the client, folds the result back into the state, and then finishes, continues
 * with injected user guidance, or runs the requested tools and goes round again. Tool calls are
 * split by name: regular tools go to the tool executor, "delegate" calls start a child loop, and
 * "send_to_subagent" calls deliver guidance to an existing background task or resume it. A child
 * loop reuses RunAsync at delegateDepth + 1. It runs inline when already nested, and at the top
 * level it runs as a background task tracked in the shared BackgroundTaskRegistry. Child streaming
 * events are filtered, buffered and re-emitted as thinking events, either to the parent's sink or
 * through the registry. Before each top-level orchestrator request, the registry's pending
 * notifications and any timed-out execution reports are added to the conversation as user
 * messages.
 */
using System.Text.Json;
using System.Text;
using System.Threading;
using Almetec.Core.Constants;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Enums;
using Almetec.Core.Helpers;
using Almetec.Core.Services.Tools;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Internal loop engine: Send → Execute → onTurnCompleted → repeat.
/// Handles delegate tool execution (sync or background).
/// </summary>
public class TurnRunner
{
    /// <summary>
    /// Sends each built request and streams its events to the callback; its TurnResult drives every
    /// branch of RunAsync.
    /// </summary>
    private readonly IAlmetecClient _client;
    private readonly IToolExecutor _toolExecutor;
    /// <summary>
    /// Shared by every loop this instance runs, including nested and background delegates, so tasks
    /// started by one turn can be resumed, notified or limited from another.
    /// </summary>
    private readonly BackgroundTaskRegistry _taskRegistry;

    /// <summary>
    /// The client and tool executor are required. When no registry is passed, a private one is
    /// created, and only TaskRegistry exposes it.
    /// </summary>
    public TurnRunner(IAlmetecClient client, IToolExecutor toolExecutor, BackgroundTaskRegistry? taskRegistry = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _toolExecutor = toolExecutor ?? throw new ArgumentNullException(nameof(toolExecutor));
        _taskRegistry = taskRegistry ?? new BackgroundTaskRegistry();
    }

    public BackgroundTaskRegistry TaskRegistry => _taskRegistry;

    /// <summary>
    /// Run the loop until completion, cancellation, error, or max turns.
    /// </summary>
    public async Task<LoopResult> RunAsync(
        ConversationState state,
        LoopConfig config,
        Action<SSEEvent>? onSSEEvent,
        Func<string?>? consumeGuidance,
        Guid turnId,
        CancellationToken ct,
        Action? onTurnCompleted = null,
        int delegateDepth = 0,
        BackgroundTaskExecutionTracker? backgroundExecution = null)
    {
        // Both tool rounds and guidance continuations use up a turn, while a completion without
        // guidance returns at once. Example: with MaxTurns = 3, two tool rounds and one guidance
        // continuation end the loop with a MaxTurns result.
        var turn = 0;

        while (turn < config.MaxTurns)
        {
            // Cancellation is only checked here, between turns. A request already in flight sees
            // the token through SendTurnAsync instead.
            if (ct.IsCancellationRequested)
                break;

            var result = await SendTurnAsync(state, config, onSSEEvent, ct, delegateDepth).ConfigureAwait(false);

            // The state is updated before the error check, so whatever UpdateFromResult records is
            // applied even when the turn failed.
            state.UpdateFromResult(result);

            if (result.IsError)
                return LoopResult.Error(result.ErrorCode, result.ErrorMessage);

            if (result.IsComplete)
            {
                // A default JsonElement has ValueKind Undefined, so both Undefined and Null count
                // as "no structured assistant message".
                var assistantMessageAdded = result.AssistantMessage.ValueKind != JsonValueKind.Undefined 
                    && result.AssistantMessage.ValueKind != JsonValueKind.Null;
                
                if (assistantMessageAdded)
                {
                    state.AddAssistantMessage(result.AssistantMessage);
                }

                // Guidance is pulled only after a completed reply. When it is empty or whitespace,
                // the loop ends normally.
                var guidance = consumeGuidance?.Invoke();

                if (!string.IsNullOrWhiteSpace(guidance))
                {
                    // Without a structured message, the plain reply text is recorded, so the
                    // history keeps the reply ahead of the guidance message. If there is no text
                    // either, the guidance follows the previous message directly.
                    if (!assistantMessageAdded && !string.IsNullOrEmpty(result.Text))
                    {
                        state.AddAssistantMessage(result.Text);
                    }
                    // The same "[User Guidance]: " prefix is used when a background delegate
                    // resumes or keeps running after a late guidance drain.
                    state.AddUserMessage($"[User Guidance]: {guidance}");
                    onTurnCompleted?.Invoke();
                    turn++;
                    continue;
                }

                // This is the only normal exit: a completed reply with no guidance waiting.
                return LoopResult.Complete(result.Text, result.StopReason);
            }

            if (result.NeedsToolExecution)
            {
                // Add raw messages from compaction iterations before the actual response
                foreach (var rawMsg in result.IntermediateMessages)
                {
                    state.AddRawMessage(rawMsg);
                }

                // The assistant message holding the tool-use blocks goes in before the tool
                // results that answer it, after any intermediate messages.
                state.AddAssistantMessage(result.AssistantMessage);
                var toolResults = await ExecuteToolsAsync(
                    result.ToolUses, 
                    state, 
                    config, 
                    onSSEEvent, 
                    turnId, 
                    ct, 
                    onTurnCompleted, 
                    delegateDepth,
                    backgroundExecution).ConfigureAwait(false);

                // Results from server-side tools are appended after the locally executed ones, so
                // both go into the state in a single AddToolResults call.
                MergeServerToolResults(toolResults, result.ServerToolResults);
                // Guidance that arrived during tool execution is handed over together with the
                // results, without waiting for the next completed reply.
                state.AddToolResults(toolResults, consumeGuidance?.Invoke());
                
                onTurnCompleted?.Invoke();
                turn++;
                continue;
            }

            // A result that is not an error, not complete and needs no tools cannot be continued,
            // so it ends the loop as an error.
            return LoopResult.Error(null, "Unexpected turn state");
        }

        // The loop ends here either through the cancellation break or by reaching MaxTurns. If the
        // token was cancelled after the last turn, the outcome is reported as Cancelled rather
        // than MaxTurns.
        return ct.IsCancellationRequested ? LoopResult.Cancelled() : LoopResult.MaxTurns();
    }

    private async Task<TurnResult> SendTurnAsync(
        ConversationState state,
        LoopConfig config,
        Action<SSEEvent>? onSSEEvent,
        CancellationToken ct,
        int delegateDepth)
    {
        // Timed-out execution reports are added at every depth. Background task notifications are
        // added only at depth 0 with no AgentName, which is the top-level orchestrator
        // conversation.
        AddPendingTimedOutExecutionReports(state);
        if (delegateDepth == 0 && config.AgentName == null)
        {
            AddPendingBackgroundTaskNotifications(state);
        }

        // Use config.AgentName if set, otherwise fall back to state's sticky agent
        var agentName = config.AgentName ?? state.CurrentAgentName?.ToSnakeCase();
        // The platform falls back to Platform.Rhino when the config has no context.
        var request = state.BuildRequest(config.Context?.Platform ?? Platform.Rhino, config.Context, state.CurrentModel, agentName, config.SubagentScope);
        // A missing event callback is replaced by a no-op, so the client always has a callback to
        // call.
        return await _client.SendMessagesAsync(request, onSSEEvent ?? (_ => { }), ct).ConfigureAwait(false);
    }

    private static void AddPendingTimedOutExecutionReports(ConversationState state)
    {
        // Reports are pulled by the conversation id. With none pending, no message is added.
        var reports = TimedOutExecutionReporter.Consume(state.Id);
        if (reports.Count == 0)
            return;

        state.AddUserMessage(TimedOutExecutionReportFormatter.FormatUserMessage(reports));
    }

    private void AddPendingBackgroundTaskNotifications(ConversationState state)
    {
        // Notifications are pulled by conversation id and batched into a single user message. An
        // empty batch adds nothing.
        IReadOnlyList<BackgroundTaskNotification> notifications = _taskRegistry.ConsumeNotifications(state.Id);
        if (notifications.Count == 0)
            return;

        state.AddUserMessage(BackgroundTaskRegistry.FormatNotificationBatch(notifications));
    }

    /// <summary>
    /// Results are ordered by category, not by request order: regular tools first, then
    /// send_to_subagent, then delegate. Example: [delegate A, read B, send C] gives results B, C,
    /// A, each matched by ToolUseId.
    /// </summary>
    private async Task<List<ToolResultBlock>> ExecuteToolsAsync(
        List<ToolUseInfo> toolUses,
        ConversationState parentState,
        LoopConfig config,
        Action<SSEEvent>? onSSEEvent,
        Guid turnId,
        CancellationToken ct,
        Action? onTurnCompleted = null,
        int delegateDepth = 0,
        BackgroundTaskExecutionTracker? backgroundExecution = null)
    {
        // Separate delegate and send_to_subagent tools from other tools.
        var delegateTools = new List<ToolUseInfo>();
        var sendToSubagentTools = new List<ToolUseInfo>();
        var otherTools = new List<ToolUseInfo>();
        foreach (var tool in toolUses)
        {
            // Tool names are compared exactly, so any other spelling or case goes to the regular
            // executor.
            if (tool.Name == "delegate")
                delegateTools.Add(tool);
            else if (tool.Name == "send_to_subagent")
                sendToSubagentTools.Add(tool);
            else
                otherTools.Add(tool);
        }

        // All results for message ordering
        var results = new List<ToolResultBlock>();

        // Execute regular tools
        if (otherTools.Count > 0)
        {
            // Inside a background task, regular tools run while a BackgroundTaskExecutionContext
            // scope for the tracker is entered. The using declaration leaves the scope when the
            // block ends, after the tools finish.
            if (backgroundExecution != null)
            {
                using var backgroundScope = BackgroundTaskExecutionContext.Enter(backgroundExecution);
                var otherResults = await _toolExecutor.ExecuteToolsAsync(
                    otherTools,
                    turnId,
                    parentState.Id != Guid.Empty ? parentState.Id : turnId,
                    ct).ConfigureAwait(false);
                results.AddRange(otherResults);
            }
            else
            {
                var otherResults = await _toolExecutor.ExecuteToolsAsync(
                    otherTools,
                    turnId,
                    parentState.Id != Guid.Empty ? parentState.Id : turnId,
                    ct).ConfigureAwait(false);
                results.AddRange(otherResults);
            }
        }

        // Execute send_to_subagent tools in parallel
        if (sendToSubagentTools.Count > 0)
        {
            // Each send_to_subagent call runs concurrently. Task.WhenAll returns the results in
            // the same order as the calls.
            var sendResults = await Task.WhenAll(
                sendToSubagentTools.Select(t => ExecuteSendToSubagentAsync(
                    t,
                    parentState,
                    config,
                    ct,
                    delegateDepth,
                    backgroundExecution))).ConfigureAwait(false);
            results.AddRange(sendResults);
        }

        // Execute delegate tools in parallel
        if (delegateTools.Count > 0)
        {
            // Delegates also run concurrently. At depth 0 each one returns as soon as its
            // background task is registered, while nested ones run inline, so WhenAll waits for
            // every child loop.
            var delegateResults = await Task.WhenAll(
                delegateTools.Select(t => ExecuteDelegateAsync(
                    t, 
                    parentState, 
                    config, 
                    onSSEEvent, 
                    ct, 
                    onTurnCompleted, 
                    delegateDepth,
                    backgroundExecution))).ConfigureAwait(false);

            results.AddRange(delegateResults);
        }

        return results;
    }

    /// <summary>
    /// Both fields are required: task_id must parse as a Guid, and message must contain
    /// non-whitespace text. Each failure returns null with an error text, which the caller turns
    /// into an error tool result.
    /// </summary>
    private static SendToSubagentInput? ParseSendToSubagentInput(JsonElement input, out string? error)
    {
        var taskIdText = input.TryGetProperty("task_id", out var taskIdElement) ? taskIdElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(taskIdText) || !Guid.TryParse(taskIdText, out var taskId))
        {
            error = "Error: 'task_id' must be a valid background task id.";
            return null;
        }

        var message = input.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(message))
        {
            error = "Error: 'message' is required for send_to_subagent tool.";
            return null;
        }

        error = null;
        return new SendToSubagentInput(taskId, message);
    }

    /// <summary>
    /// Only subagent_type and task are required. These two reject empty strings but accept
    /// whitespace-only ones. All other fields are optional.
    /// </summary>
    private static DelegateInput? ParseDelegateInput(JsonElement input, out string? error)
    {
        var subagentType = input.TryGetProperty("subagent_type", out var subagentTypeElement) ? subagentTypeElement.GetString() : null;
        if (string.IsNullOrEmpty(subagentType))
        {
            error = "Error: 'subagent_type' is required for delegate tool.";
            return null;
        }

        var task = input.TryGetProperty("task", out var taskElement) ? taskElement.GetString() : null;
        if (string.IsNullOrEmpty(task))
        {
            error = "Error: 'task' is required for delegate tool.";
            return null;
        }

        var label = input.TryGetProperty("label", out var labelElement) ? labelElement.GetString() : null;
        var context = input.TryGetProperty("context", out var contextElement) ? contextElement.GetString() : null;
        var model = input.TryGetProperty("model", out var modelElement) ? modelElement.GetString() : null;
        var scope = input.TryGetProperty("scope", out var scopeElement) ? scopeElement.GetString() : null;
        // Only a JSON number is read. A missing value, or a quoted one such as "10", falls back to
        // 25 iterations.
        var maxIterations = input.TryGetProperty("max_iterations", out var maxIterationsElement)
            && maxIterationsElement.ValueKind == JsonValueKind.Number
                ? maxIterationsElement.GetInt32()
                : 25;
        // Null here makes ExecuteDelegateAsync fall back to
        // TurnRunnerConstants.Timing.MaxDelegateDepth.
        int? maxDelegateDepth = input.TryGetProperty("max_delegate_depth", out var maxDepthElement)
            && maxDepthElement.ValueKind == JsonValueKind.Number
                ? maxDepthElement.GetInt32()
                : null;

        List<string>? objectIds = null;
        // A non-array value is ignored and null or empty entries are dropped. If nothing is left,
        // the list becomes null and BuildDelegatePrompt adds no target-object section.
        if (input.TryGetProperty("object_ids", out var objectIdsElement) && objectIdsElement.ValueKind == JsonValueKind.Array)
        {
            objectIds = new List<string>();
            foreach (var item in objectIdsElement.EnumerateArray())
            {
                var id = item.GetString();
                if (!string.IsNullOrEmpty(id))
                    objectIds.Add(id);
            }

            if (objectIds.Count == 0)
                objectIds = null;
        }

        // The platform text stays raw here and is mapped case-insensitively in
        // ExecuteDelegateAsync. target_port is read only when it is a JSON number.
        var targetPlatform = input.TryGetProperty("target_platform", out var targetPlatformElement) ? targetPlatformElement.GetString() : null;
        int? targetPort = null;
        if (input.TryGetProperty("target_port", out var targetPortElement) && targetPortElement.ValueKind == JsonValueKind.Number)
            targetPort = targetPortElement.GetInt32();

        error = null;
        return new DelegateInput(
            subagentType,
            task,
            label,
            context,
            model,
            scope,
            maxIterations,
            maxDelegateDepth,
            objectIds,
            targetPlatform,
            targetPort);
    }

    /// <summary>
    /// Filters child events before they reach the sink. Compaction events update the child state
    /// and are not forwarded, and text deltas are held in the buffer. Thinking events pass straight
    /// through. Before a tool call is forwarded, the buffered text is flushed as one block update.
    /// All other event types are dropped.
    /// </summary>
    private Action<SSEEvent> CreateSubSSE(ConversationState subState, SubagentSseRoute route, SubagentTextBuffer textBuffer)
    {
        return evt =>
        {
            if (evt.Type == SSEEventType.ContextCompacted)
            {
                ContextCompactionEventHelper.TryApply(subState, evt.Data, out _);
                return;
            }

            if (evt.Type == SSEEventType.StreamDelta)
            {
                // A missing or null delta appends nothing, so the buffer only ever holds text.
                var delta = evt.Data.TryGetProperty("delta", out var deltaElement)
                    ? deltaElement.GetString() ?? ""
                    : "";
                textBuffer.Append(delta);
                return;
            }

            // The block id and sink are read once per event and used together.
            var snapshot = route.Snapshot();
            if (evt.Type == SSEEventType.Thinking)
            {
                snapshot.Sink?.Invoke(evt);
                return;
            }

            if (evt.Type != SSEEventType.ToolCall)
                return;

            FlushSubagentText(snapshot.Sink, snapshot.BlockId, textBuffer);
            snapshot.Sink?.Invoke(evt);
        };
    }

    /// <summary>
    /// Input is parsed before the depth check, so a malformed call from a nested agent reports the
    /// parse error rather than the orchestrator-only message.
    /// </summary>
    private async Task<ToolResultBlock> ExecuteSendToSubagentAsync(
        ToolUseInfo tool,
        ConversationState parentState,
        LoopConfig parentConfig,
        CancellationToken ct,
        int delegateDepth = 0,
        BackgroundTaskExecutionTracker? inheritedBackgroundExecution = null)
    {
        var input = ParseSendToSubagentInput(tool.Input, out var inputError);
        if (input == null)
            return new ToolResultBlock { ToolUseId = tool.Id, Content = inputError!, IsError = true };

        if (delegateDepth > 0)
        {
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = "send_to_subagent is only available to the orchestrator.",
                IsError = true,
            };
        }

        // The registry keys tasks by conversation id, so a parent without one gets an id here.
        if (parentState.Id == Guid.Empty)
            parentState.Id = ConversationState.NewId();

        // The task's token source follows the parent token through this registration. Only when a
        // resume is required do the source and registration pass to ResumeBackgroundTaskAsync,
        // which then owns them. In every other case they are disposed here.
        var taskCts = new CancellationTokenSource();
        var parentRegistration = ct.Register(taskCts.Cancel);
        BackgroundTaskGuidanceResult result = _taskRegistry.TryBeginResume(
            parentState.Id,
            input.TaskId,
            input.Message,
            taskCts);
        if (result.Disposition != BackgroundTaskGuidanceDisposition.ResumeRequired)
        {
            parentRegistration.Dispose();
            taskCts.Dispose();
        }

        // Only Enqueued and ResumeRequired succeed. Enqueued leaves delivery to the running
        // sub-agent's next turn, while ResumeRequired starts the task again in the background.
        return result.Disposition switch
        {
            BackgroundTaskGuidanceDisposition.Enqueued => new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = $"Delivered to background task. task_id={input.TaskId:D}. The sub-agent will apply it on the next turn.",
                IsError = false,
            },
            BackgroundTaskGuidanceDisposition.ResumeRequired => await ResumeBackgroundTaskAsync(
                tool.Id,
                result.Snapshot!,
                result.RollbackSnapshot,
                input.Message,
                parentConfig,
                ct,
                taskCts,
                parentRegistration,
                delegateDepth,
                inheritedBackgroundExecution).ConfigureAwait(false),
            BackgroundTaskGuidanceDisposition.Completing => new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = $"Background task is completing and did not accept guidance. task_id={input.TaskId:D}. Wait for the completion notification, then call send_to_subagent again to resume it.",
                IsError = true,
            },
            BackgroundTaskGuidanceDisposition.NotResumable => new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = BuildNotResumableToolResult(input.TaskId, result.Snapshot),
                IsError = true,
            },
            _ => new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = $"Unknown background task_id: {input.TaskId:D}.",
                IsError = true,
            },
        };
    }

    /// <summary>
    /// Commits a resume that TryBeginResume reserved. The method is not async and returns completed
    /// tasks, so any exception is raised synchronously to the awaiting switch in
    /// ExecuteSendToSubagentAsync.
    /// </summary>
    private Task<ToolResultBlock> ResumeBackgroundTaskAsync(
        string toolUseId,
        BackgroundTaskSnapshot snapshot,
        BackgroundTaskSnapshot? rollbackSnapshot,
        string message,
        LoopConfig parentConfig,
        CancellationToken ct,
        CancellationTokenSource taskCts,
        CancellationTokenRegistration parentRegistration,
        int delegateDepth,
        BackgroundTaskExecutionTracker? inheritedBackgroundExecution)
    {
        // Once StartBackgroundDelegate has run, the live task owns taskCts, so the catch must not
        // roll back or dispose it.
        var backgroundStarted = false;
        try
        {
            // A cancellation seen before the commit goes through the catch, which rolls the
            // reservation back and then rethrows.
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            // If promotion fails, the reservation is undone and the error reports the registry's
            // current snapshot when there is one, otherwise the reserved snapshot.
            if (!_taskRegistry.TryPromoteResume(snapshot.ConversationId, snapshot.TaskId, taskCts))
            {
                CleanupFailedResumeStart(snapshot, rollbackSnapshot, taskCts, parentRegistration);
                return Task.FromResult(new ToolResultBlock
                {
                    ToolUseId = toolUseId,
                    Content = BuildNotResumableToolResult(
                        snapshot.TaskId,
                        _taskRegistry.GetSnapshot(snapshot.TaskId) ?? snapshot),
                    IsError = true,
                });
            }

            // committed
            parentRegistration.Dispose();

            // With the parent registration disposed above, cancelling the parent turn no longer
            // stops the resumed task; only taskCts does. The config stored with the task wins over
            // one rebuilt from the parent.
            var childConfig = BuildResumeConfig(snapshot, parentConfig);
            // The guidance goes into the child state before the loop restarts, so the first
            // resumed request already carries it.
            snapshot.SubState.AddUserMessage($"[User Guidance]: {message}");

            var backgroundExecution = inheritedBackgroundExecution
                ?? new BackgroundTaskExecutionTracker();
            // The resumed loop reads later guidance from the same queue the task was registered
            // with, so messages enqueued while it runs reach it.
            StartBackgroundDelegate(
                snapshot.TaskId,
                snapshot.ConversationId,
                snapshot.SubState,
                childConfig,
                snapshot.Label,
                taskCts.Token,
                backgroundExecution,
                snapshot.GuidanceQueue.Consume,
                delegateDepth);
            backgroundStarted = true;

            return Task.FromResult(new ToolResultBlock
            {
                ToolUseId = toolUseId,
                Content = BuildBackgroundTaskToolResult(snapshot.TaskId),
                IsError = false,
            });
        }
        catch
        {
            if (!backgroundStarted)
            {
                CleanupFailedResumeStart(snapshot, rollbackSnapshot, taskCts, parentRegistration);
            }

            throw;
        }
    }

    /// <summary>
    /// The parent registration is disposed first, so a parent cancellation can no longer call
    /// Cancel on the source after it is disposed. Then the registry is restored from
    /// rollbackSnapshot, and only after that is the source disposed.
    /// </summary>
    private void CleanupFailedResumeStart(
        BackgroundTaskSnapshot snapshot,
        BackgroundTaskSnapshot? rollbackSnapshot,
        CancellationTokenSource taskCts,
        CancellationTokenRegistration parentRegistration)
    {
        parentRegistration.Dispose();
        _taskRegistry.RollbackResumeStart(
            snapshot.ConversationId,
            snapshot.TaskId,
            taskCts,
            rollbackSnapshot);
        taskCts.Dispose();
    }

    /// <summary>
    /// A config saved with the task is used as is. Otherwise the turn limit, context and scope come
    /// from the parent. The agent name comes from the parent, or else from the child's sticky agent
    /// in snake case.
    /// </summary>
    private static LoopConfig BuildResumeConfig(
        BackgroundTaskSnapshot snapshot,
        LoopConfig parentConfig)
    {
        return snapshot.ResumeConfig ?? new LoopConfig
        {
            MaxTurns = parentConfig.MaxTurns,
            Context = parentConfig.Context,
            AgentName = parentConfig.AgentName ?? snapshot.SubState.CurrentAgentName?.ToSnakeCase(),
            SubagentScope = parentConfig.SubagentScope,
        };
    }

    private static string BuildNotResumableToolResult(Guid taskId, BackgroundTaskSnapshot? snapshot)
    {
        // With no snapshot available, the status reads "unknown".
        var status = snapshot?.Status.ToString() ?? "unknown";
        return $"Background task cannot receive guidance or resume. task_id={taskId:D}, status={status}.";
    }

    private async Task<ToolResultBlock> ExecuteDelegateAsync(
        ToolUseInfo tool,
        ConversationState parentState,
        LoopConfig parentConfig,
        Action<SSEEvent>? parentSSE,
        CancellationToken ct,
        Action? onTurnCompleted = null,
        int delegateDepth = 0,
        BackgroundTaskExecutionTracker? inheritedBackgroundExecution = null)
    {
        var input = ParseDelegateInput(tool.Input, out var inputError);
        if (input == null)
            return new ToolResultBlock { ToolUseId = tool.Id, Content = inputError!, IsError = true };

        // A max_delegate_depth in the input replaces the default limit. Example: at depth 1 with a
        // limit of 1, the call is rejected, and at depth 0 a limit of 0 rejects it too.
        var maxDepth = input.MaxDelegateDepth ?? TurnRunnerConstants.Timing.MaxDelegateDepth;
        if (delegateDepth >= maxDepth)
        {
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = "Delegate execution error: maximum delegate depth reached",
                IsError = true
            };
        }

        // Ensure parent has ID
        if (parentState.Id == Guid.Empty)
            parentState.Id = ConversationState.NewId();

        // The child state below takes the parent's id, so tools run by the child pass the parent's
        // conversation id to the executor.
        var platform = parentConfig.Context?.Platform ?? Platform.Rhino;
        var delegatePrompt = BuildDelegatePrompt(input.Task, input.Context, input.ObjectIds, platform);

        // Create isolated child conversation state
        var subState = new ConversationState
        {
            Id = parentState.Id,
        };

        // The model changes only when the input names one; otherwise the child keeps the state's
        // default.
        if (input.Model != null)
            subState.CurrentModel = input.Model;

        // The built prompt becomes the child conversation's only starting message.
        subState.AddUserMessage(delegatePrompt);

        // Build child context, with optional target override
        TurnContext? childContext = parentConfig.Context;
        // A new context is built when either a target platform or a target port is given. Platform
        // stays the parent's, and TargetPlatform holds the mapped value. Example: "REVIT" maps to
        // Platform.Revit, while an unknown name maps to null but the port still applies.
        if (!string.IsNullOrEmpty(input.TargetPlatform) || input.TargetPort.HasValue)
        {
            var targetPlatform = input.TargetPlatform?.ToLowerInvariant() switch
            {
                "revit" => (Platform?)Platform.Revit,
                "rhino" => Platform.Rhino,
                _ => null,
            };

            childContext = new TurnContext
            {
                Platform = childContext?.Platform ?? Platform.Rhino,
                PlatformVersion = childContext?.PlatformVersion,
                ClientVersion = childContext?.ClientVersion,
                Mode = childContext?.Mode,
                SupportsCompaction = childContext?.SupportsCompaction ?? false,
                TargetPlatform = targetPlatform,
                TargetPort = input.TargetPort,
                Command = childContext?.Command,
                DocumentContext = childContext?.DocumentContext,
                AllowedReadPaths = childContext?.AllowedReadPaths,
                Attachments = childContext?.Attachments,
            };
        }

        // max_iterations becomes the child's turn budget (25 by default), and the subagent type is
        // its agent name.
        var config = new LoopConfig
        {
            MaxTurns = input.MaxIterations,
            Context = childContext,
            AgentName = input.SubagentType,
            SubagentScope = input.Scope,
        };

        // The label wins over the display name derived from the subagent type.
        var displayName = input.Label ?? TurnRunnerHelper.GetAgentDisplayName(input.SubagentType);
        var backgroundExecution = inheritedBackgroundExecution ?? new BackgroundTaskExecutionTracker();
        var guidanceQueue = new BackgroundTaskGuidanceQueue();

        // Nested primitive delegates preserve the existing inline behavior.
        if (delegateDepth > 0)
        {
            // Inline children use the first eight hex characters of a new GUID as a block id.
            // Their events reach the parent's sink between a block-start event and the block-end
            // event sent from RunDelegateLoopAsync.
            var blockId = Guid.NewGuid().ToString("N")[..8];
            var sseRoute = new SubagentSseRoute(blockId, parentSSE);
            var textBuffer = new SubagentTextBuffer();
            var subSSE = CreateSubSSE(subState, sseRoute, textBuffer);
            parentSSE?.Invoke(SSEEventHelper.CreateThinkingEvent(displayName, "subagent_block_start", blockId));

            Task<DelegateExecutionResult> executionTask;
            // These using declarations last until the if block ends, so the linked source and
            // registration stay alive until the inline child has been awaited.
            using var syncTaskCts = new CancellationTokenSource();
            using var parentRegistration = ct.Register(syncTaskCts.Cancel);
            executionTask = RunDelegateLoopAsync(
                subState,
                config,
                subSSE,
                sseRoute,
                textBuffer,
                turnId: Guid.NewGuid(),
                syncTaskCts.Token,
                onTurnCompleted,
                delegateDepth,
                backgroundExecution,
                guidanceQueue.Consume,
                completionDrain: null);
            // The inline child runs to the end and its outcome becomes this tool's result.
            return await AwaitSynchronousDelegateAsync(tool.Id, executionTask, ct).ConfigureAwait(false);
        }

        // At the top level, cancellation is checked before anything is registered, so a cancelled
        // turn starts no background task.
        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);

        var taskId = Guid.NewGuid();
        var taskCts = new CancellationTokenSource();
        // The registration keeps the child state, guidance queue and config, which a later
        // send_to_subagent resume needs.
        var taskRegistration = new BackgroundTaskRegistration(
            taskId,
            parentState.Id,
            subState,
            displayName,
            taskCts,
            guidanceQueue,
            config);
        try
        {
            // A false return is reported as the concurrent-task limit, with the ids of any tasks
            // still running or resuming. The unused source is disposed on both this path and the
            // exception path.
            if (!_taskRegistry.TryRegister(taskRegistration))
            {
                taskCts.Dispose();
                return new ToolResultBlock
                {
                    ToolUseId = tool.Id,
                    Content = BuildBackgroundLimitToolResult(parentState.Id),
                    IsError = true,
                };
            }
        }
        catch
        {
            taskCts.Dispose();
            throw;
        }

        // The child starts in the background, and this tool result only carries its task id. Its
        // outcome is recorded in the registry by CompleteBackgroundDelegateAsync.
        StartBackgroundDelegate(
            taskId,
            parentState.Id,
            subState,
            config,
            displayName,
            taskCts.Token,
            backgroundExecution,
            guidanceQueue.Consume,
            delegateDepth);

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = BuildBackgroundTaskToolResult(taskId),
            IsError = false,
        };
    }

    /// <summary>
    /// Background events go to the registry under the task id, and the id in "D" format is also the
    /// block id, so start, update and end events share one block. The drain is attached and the
    /// tracker promoted before the loop starts.
    /// </summary>
    private void StartBackgroundDelegate(
        Guid taskId,
        Guid conversationId,
        ConversationState subState,
        LoopConfig childConfig,
        string displayName,
        CancellationToken taskToken,
        BackgroundTaskExecutionTracker backgroundExecution,
        Func<string?> consumeGuidance,
        int delegateDepth)
    {
        var taskIdText = taskId.ToString("D");
        Action<SSEEvent> publish = evt => _taskRegistry.PublishSseEvent(taskId, evt);
        var sseRoute = new SubagentSseRoute(
            taskIdText,
            publish);
        var textBuffer = new SubagentTextBuffer();
        var subSSE = CreateSubSSE(subState, sseRoute, textBuffer);
        var completionDrain = new BackgroundTaskCompletionDrain(_taskRegistry);
        completionDrain.Attach(taskId, conversationId);
        backgroundExecution.Promote(taskId, conversationId);

        publish(SSEEventHelper.CreateThinkingEvent(
            $"{displayName} (background)",
            "subagent_block_start",
            taskIdText));

        // Passing null for onTurnCompleted keeps background turns from calling the parent's
        // per-turn callback.
        var executionTask = RunDelegateLoopAsync(
            subState,
            childConfig,
            subSSE,
            sseRoute,
            textBuffer,
            turnId: Guid.NewGuid(),
            taskToken,
            onTurnCompleted: null,
            delegateDepth,
            backgroundExecution,
            consumeGuidance,
            completionDrain);
        // The task is deliberately not awaited. CompleteBackgroundDelegateAsync catches every
        // exception, so failures end up in the registry as a failed status.
        _ = CompleteBackgroundDelegateAsync(taskId, executionTask);
    }

    /// <summary>
    /// Runs the child as a nested RunAsync at delegateDepth + 1. When it completes, the drain is
    /// asked for guidance that arrived during completion, and if there is any, the loop runs again
    /// with a fresh turn budget. Inline delegates pass a null drain, so for them the first
    /// completion is final.
    /// </summary>
    private async Task<DelegateExecutionResult> RunDelegateLoopAsync(
        ConversationState subState,
        LoopConfig childConfig,
        Action<SSEEvent> subSSE,
        SubagentSseRoute route,
        SubagentTextBuffer textBuffer,
        Guid turnId,
        CancellationToken ct,
        Action? onTurnCompleted,
        int delegateDepth,
        BackgroundTaskExecutionTracker backgroundExecution,
        Func<string?> consumeGuidance,
        BackgroundTaskCompletionDrain? completionDrain)
    {
        try
        {
            LoopResult result;
            while (true)
            {
                result = await RunAsync(
                    subState,
                    childConfig,
                    subSSE,
                    consumeGuidance,
                    turnId,
                    ct,
                    onTurnCompleted,
                    delegateDepth + 1,
                    backgroundExecution).ConfigureAwait(false);

                // Error, Cancelled and MaxTurns outcomes leave the loop and are reported as errors
                // below.
                if (result.Outcome != LoopOutcome.Complete)
                    break;

                // Guidance that arrived while completing keeps the sub-agent running
                var guidance = completionDrain?.DrainGuidanceForCompletion();
                if (string.IsNullOrWhiteSpace(guidance))
                    return new DelegateExecutionResult(result.Text ?? "Completed.", false, false);

                // The reply text is added only when RunAsync did not already record an assistant
                // message, so the guidance follows an assistant turn.
                AddAssistantTextIfNeeded(subState, result.Text);
                subState.AddUserMessage($"[User Guidance]: {guidance}");
                onTurnCompleted?.Invoke();
            }

            // Reached only for outcomes other than Complete, after which the task stops accepting
            // guidance.
            completionDrain?.CloseGuidanceForTerminal();
            var isCancelled = result.Outcome == LoopOutcome.Cancelled;
            // A non-cancel outcome with no ErrorMessage is reported as "Sub-agent failed.".
            var content = isCancelled
                ? "Request cancelled"
                : result.ErrorMessage ?? "Sub-agent failed.";
            return new DelegateExecutionResult(content, true, isCancelled);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new DelegateExecutionResult("Request cancelled", true, true);
        }
        catch (Exception ex)
        {
            return new DelegateExecutionResult($"Delegate execution error: {ex.Message}", true, false);
        }
        finally
        {
            // This runs on every path, so each block-start event is followed by a final flush and
            // a block-end event, even on errors or cancellation.
            var snapshot = route.Snapshot();
            FlushSubagentText(snapshot.Sink, snapshot.BlockId, textBuffer);
            snapshot.Sink?.Invoke(SSEEventHelper.CreateThinkingEvent("", "subagent_block_end", snapshot.BlockId));
        }
    }

    /// <summary>
    /// Skips empty text and skips when the last message is already an assistant message, as when
    /// RunAsync recorded the structured reply, so no duplicate assistant turn is added.
    /// </summary>
    private static void AddAssistantTextIfNeeded(ConversationState state, string? text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        if (state.Messages.Count > 0)
        {
            var messages = state.Messages;
            if (messages[messages.Count - 1].Role == MessageRole.Assistant)
                return;
        }

        state.AddAssistantMessage(text);
    }

    private static async Task<ToolResultBlock> AwaitSynchronousDelegateAsync(
        string toolUseId,
        Task<DelegateExecutionResult> executionTask,
        CancellationToken parentToken)
    {
        var result = await executionTask.ConfigureAwait(false);
        // A parent cancelled while the child ran throws even if the child produced a result, so
        // the cancellation still reaches the parent loop.
        if (parentToken.IsCancellationRequested)
            throw new OperationCanceledException(parentToken);

        return new ToolResultBlock
        {
            ToolUseId = toolUseId,
            Content = result.Content,
            IsError = result.IsError,
        };
    }

    /// <summary>
    /// Cancellation is checked first, because cancelled results also have IsError set. Only results
    /// that are neither cancelled nor errors are marked completed.
    /// </summary>
    private async Task CompleteBackgroundDelegateAsync(Guid taskId, Task<DelegateExecutionResult> executionTask)
    {
        try
        {
            var result = await executionTask.ConfigureAwait(false);
            if (result.IsCancelled)
            {
                _taskRegistry.MarkCancelled(taskId, result.Content);
                return;
            }

            if (result.IsError)
            {
                _taskRegistry.MarkFailed(taskId, result.Content);
                return;
            }

            _taskRegistry.MarkCompleted(taskId, result.Content);
        }
        catch (Exception ex)
        {
            _taskRegistry.MarkFailed(taskId, $"Delegate execution error: {ex.Message}");
        }
    }

    /// <summary>
    /// The buffer is emptied even when there is no sink, in which case the text is dropped.
    /// Whitespace-only text sends no event.
    /// </summary>
    private static void FlushSubagentText(Action<SSEEvent>? sink, string blockId, SubagentTextBuffer textBuffer)
    {
        var text = textBuffer.ConsumeTrimmed();
        if (!string.IsNullOrWhiteSpace(text) && sink != null)
        {
            sink(SSEEventHelper.CreateThinkingEvent(text, "subagent_block_update", blockId));
        }
    }

    /// <summary>
    /// Lists only tasks that are Running or Resuming. With none, the message has no suffix.
    /// </summary>
    private string BuildBackgroundLimitToolResult(Guid conversationId)
    {
        var activeTaskIds = _taskRegistry.GetSnapshots(conversationId)
            .Where(snapshot => snapshot.Status is BackgroundTaskStatus.Running
                or BackgroundTaskStatus.Resuming)
            .Select(snapshot => snapshot.TaskId.ToString("D"))
            .ToList();

        var activeSuffix = activeTaskIds.Count == 0
            ? string.Empty
            : $" Active task_ids: {string.Join(", ", activeTaskIds)}.";
        return "Concurrent background task limit exceeded. Wait for a running task completion notification before delegating again." + activeSuffix;
    }

    private static string BuildBackgroundTaskToolResult(Guid taskId)
    {
        return $"Delegate is running in background. task_id={taskId:D}. Completion or failure will arrive as a task notification.";
    }

    /// <summary>
    /// Joins the parts with blank lines. A non-null context is added even when it is empty.
    /// Example: task "Fix walls", no context, ids ["a","b"] on Revit gives "Fix walls", a blank
    /// line, then the target section with unique_ids and "IDs: a, b".
    /// </summary>
    public static string BuildDelegatePrompt(string task, string? context, List<string>? objectIds, Platform platform)
    {
        var parts = new List<string> { task };

        if (context != null)
            parts.Add(context);

        if (objectIds != null && objectIds.Count > 0)
        {
            // Revit targets use unique_ids; every other platform uses object_guids.
            var idParameter = platform == Platform.Revit ? "unique_ids" : "object_guids";
            var ids = string.Join(", ", objectIds);
            parts.Add($"## Target Objects\nUse these with capture_viewport({idParameter}=[...])\nIDs: {ids}");
        }

        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Turns server-side results into ordinary tool result blocks added at the end of the list,
    /// keeping their ids and error flags.
    /// </summary>
    private static void MergeServerToolResults(List<ToolResultBlock> toolResults, List<ServerToolResult> serverResults)
    {
        foreach (var serverResult in serverResults)
        {
            toolResults.Add(new ToolResultBlock
            {
                ToolUseId = serverResult.ToolUseId,
                Content = serverResult.Content,
                IsError = serverResult.IsError,
            });
        }
    }

    private record SendToSubagentInput(Guid TaskId, string Message);

    private record DelegateInput(
        string SubagentType,
        string Task,
        string? Label,
        string? Context,
        string? Model,
        string? Scope,
        int MaxIterations,
        int? MaxDelegateDepth,
        List<string>? ObjectIds,
        string? TargetPlatform,
        int? TargetPort);

    /// <summary>
    /// IsCancelled is only ever set together with IsError, which CompleteBackgroundDelegateAsync
    /// relies on by checking cancellation first.
    /// </summary>
    private sealed record DelegateExecutionResult(string Content, bool IsError, bool IsCancelled);

    private sealed record SubagentSseRouteSnapshot(string BlockId, Action<SSEEvent>? Sink);

    /// <summary>
    /// Holds a fixed block id and sink. Snapshot returns both together for each event or flush.
    /// </summary>
    private sealed class SubagentSseRoute
    {
        private readonly string _blockId;
        private readonly Action<SSEEvent>? _sink;

        public SubagentSseRoute(string blockId, Action<SSEEvent>? sink)
        {
            _blockId = blockId;
            _sink = sink;
        }

        public SubagentSseRouteSnapshot Snapshot()
        {
            return new SubagentSseRouteSnapshot(_blockId, _sink);
        }
    }

    /// <summary>
    /// Append and ConsumeTrimmed lock the same private object, so no append can land between
    /// reading the buffer and clearing it.
    /// </summary>
    private sealed class SubagentTextBuffer
    {
        private readonly SyncRoot _syncRoot = new SyncRoot();
        private readonly StringBuilder _buffer = new StringBuilder();

        public void Append(string text)
        {
            lock (_syncRoot)
            {
                _buffer.Append(text);
            }
        }

        public string ConsumeTrimmed()
        {
            lock (_syncRoot)
            {
                // Each flush is trimmed on its own. Example: "Hello " followed by a flush sends
                // "Hello", so the space between that and the next chunk is lost.
                var text = _buffer.ToString().Trim();
                _buffer.Clear();
                return text;
            }
        }

        private sealed class SyncRoot
        {
        }
    }

    /// <summary>
    /// Binds registry guidance calls to a single task. Until Attach runs, both calls do nothing:
    /// draining returns null and closing is skipped.
    /// </summary>
    private sealed class BackgroundTaskCompletionDrain
    {
        private readonly BackgroundTaskRegistry _registry;
        private Guid _taskId;
        private Guid _conversationId;
        private bool _attached;
        private readonly SyncRoot _syncRoot = new SyncRoot();

        public BackgroundTaskCompletionDrain(BackgroundTaskRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Sets both ids and the attached flag under one lock, so Snapshot never sees a
        /// half-attached state.
        /// </summary>
        public void Attach(Guid taskId, Guid conversationId)
        {
            lock (_syncRoot)
            {
                _taskId = taskId;
                _conversationId = conversationId;
                _attached = true;
            }
        }

        /// <summary>
        /// Returns null when not attached; otherwise it returns whatever the registry drains for
        /// this task and conversation.
        /// </summary>
        public string? DrainGuidanceForCompletion()
        {
            var info = Snapshot();
            if (info == null)
                return null;

            return _registry.DrainGuidanceForCompletion(info.ConversationId, info.TaskId);
        }

        public void CloseGuidanceForTerminal()
        {
            var info = Snapshot();
            if (info != null)
            {
                _registry.CloseGuidanceForTerminal(info.ConversationId, info.TaskId);
            }
        }

        /// <summary>
        /// Reads the flag and both ids under the lock, so they are always taken from a single
        /// Attach.
        /// </summary>
        private BackgroundTaskExecutionInfo? Snapshot()
        {
            lock (_syncRoot)
            {
                return _attached ? new BackgroundTaskExecutionInfo(_taskId, _conversationId) : null;
            }
        }

        private sealed class SyncRoot
        {
        }
    }
}
