/*
 * Runs the tool calls a model requests, one after another, and turns each into a ToolResultBlock
 * whose Content is usually JSON. ExecuteToolsAsync sends each call through ExecuteSingleToolAsync.
 * That method first checks whether execute_code or save_command should be forwarded to another
 * running host instance, and otherwise picks a local handler by tool name. Local code execution
 * and mutating Grasshopper calls take the optional ExecutionGate for the length of the work, so
 * they do not overlap. ask_user calls stay suspended until a SetAskUserResponse or
 * SetAskUserFreeTextResponse call completes their pending entry. Successful code runs feed the
 * undo tracker and a per-turn step counter used for timeline checkpoints.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using UUIDNext;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Helpers;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

public class ToolExecutor : IToolExecutor
{
    /// <summary>
    /// Holds the ask_user calls that are awaiting an answer, keyed by tool_use_id. An entry exists
    /// only while ExecuteAskUserToolAsync is awaiting it, and its finally block removes the entry
    /// again.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingAskUserRequest> _pendingAskUserRequests = new();
    /// <summary>
    /// Keeps registration order, which the concurrent dictionary does not, so the newest pending
    /// ask_user can be found. Every access locks on this list itself.
    /// </summary>
    private readonly List<string> _pendingAskUserOrder = new();
    private readonly ICodeExecutor _codeExecutor;
    private readonly IObjectAnalyzer? _objectAnalyzer;
    private readonly IUndoTracker? _undoTracker;
    private readonly Services.Timeline.ITurnTimelineHook? _timelineHook;
    /// <summary>
    /// When present, it makes local execute_code runs and mutating Grasshopper calls wait for one
    /// another. Each AcquireAsync is paired with a Release in a finally block.
    /// </summary>
    private readonly ExecutionGate? _gate;
    private readonly Services.Timeline.ITimelineService? _timelineService;
    private readonly Platform _currentPlatform;
    private readonly GrasshopperToolDispatcher _grasshopper;
    /// <summary>
    /// Together with _stepCounter, this numbers the checkpoints within one turn. Both are read and
    /// written only under _stepCounterLock inside NextStepIndex.
    /// </summary>
    private Guid _stepCounterTurnId;
    private int _stepCounter;
    private readonly object _stepCounterLock = new();
    /// <summary>
    /// Replaced as a whole by SetMentionedItems. The current list is attached to every local
    /// execution request and passed to the object analyzer.
    /// </summary>
    private List<MentionedItem> _mentionedItems = new();

    public event Action<string>? StatusChanged;
    public event Action<MessageRole, string>? MessageReceived;
    /// <summary>
    /// The fourth argument is false for execute_code and true for a save_command draft. For drafts,
    /// the first argument is interactive_code when one is given.
    /// </summary>
    public event Action<string, string, List<string>, bool>? CodeGenerated;
    public event Action<AskUserRequest>? AskUserRequested;

    public ToolExecutor(ICodeExecutor codeExecutor, Platform currentPlatform, IObjectAnalyzer? objectAnalyzer = null, IUndoTracker? undoTracker = null, ExecutionGate? gate = null, Services.Timeline.ITurnTimelineHook? timelineHook = null, Services.Timeline.ITimelineService? timelineService = null, GrasshopperToolDispatcher? grasshopper = null)
    {
        _codeExecutor = codeExecutor;
        _currentPlatform = currentPlatform;
        _objectAnalyzer = objectAnalyzer;
        _undoTracker = undoTracker;
        _gate = gate;
        _timelineHook = timelineHook;
        _timelineService = timelineService;
        // A default dispatcher is created when none is injected, so _grasshopper is never null
        // afterwards.
        _grasshopper = grasshopper ?? new GrasshopperToolDispatcher();
    }

    /// <summary>
    /// Stores the caller's list reference as is, so later changes the caller makes to that same
    /// list show up in later requests.
    /// </summary>
    public void SetMentionedItems(List<MentionedItem> items) => _mentionedItems = items;

    /// <summary>
    /// True while at least one ask_user call is still waiting for an answer.
    /// </summary>
    public bool HasPendingAskUser => !_pendingAskUserRequests.IsEmpty;

    /// <summary>
    /// Writes toolUseId into the caller's response object before routing it, replacing any id it
    /// already had.
    /// </summary>
    public bool SetAskUserResponse(string toolUseId, AskUserSelectionResponse response)
    {
        response.ToolUseId = toolUseId;
        return SetAskUserResponse(response);
    }

    public bool SetAskUserResponse(AskUserSelectionResponse response)
    {
        // Returns false when the response carries no id, when no ask_user with that id is pending,
        // or when the request was already completed or canceled. TrySetResult succeeds only once,
        // so for two responses with the same id the first one wins.
        if (string.IsNullOrWhiteSpace(response.ToolUseId))
            return false;

        return _pendingAskUserRequests.TryGetValue(response.ToolUseId, out var pending)
               && pending.TrySetSelected(response);
    }

    public bool SetAskUserFreeTextResponse(string toolUseId, string freeText)
    {
        // Blank free text is rejected, so whitespace alone never completes a pending question.
        if (string.IsNullOrWhiteSpace(toolUseId) || string.IsNullOrWhiteSpace(freeText))
            return false;

        return _pendingAskUserRequests.TryGetValue(toolUseId, out var pending)
               && pending.TrySetFreeText(freeText);
    }

    /// <summary>
    /// Lets the UI answer without knowing the id: the text goes to the most recently registered
    /// ask_user that is still pending. It returns false when there is none.
    /// </summary>
    public bool SetAskUserFreeTextResponse(string freeText)
    {
        if (string.IsNullOrWhiteSpace(freeText))
            return false;

        var toolUseId = GetLatestPendingAskUserToolUseId();
        return toolUseId is not null && SetAskUserFreeTextResponse(toolUseId, freeText);
    }

    /// <summary>
    /// Calls run strictly one after another, in input order. Cancellation is checked before each
    /// call, so a canceled batch returns only the results gathered so far. An
    /// OperationCanceledException thrown inside a tool still propagates to the caller.
    /// </summary>
    public async Task<List<ToolResultBlock>> ExecuteToolsAsync(List<ToolUseInfo> toolUses, Guid turnId, Guid conversationId, CancellationToken ct)
    {
        var results = new List<ToolResultBlock>();

        foreach (var tool in toolUses)
        {
            if (ct.IsCancellationRequested) break;

            var result = await ExecuteSingleToolAsync(tool, turnId, conversationId, ct).ConfigureAwait(false);
            results.Add(result);
        }

        return results;
    }

    private async Task<ToolResultBlock> ExecuteSingleToolAsync(ToolUseInfo tool, Guid turnId, Guid conversationId, CancellationToken ct)
    {
        try
        {
            // Cross-platform routing is decided before the name switch, so a targeted execute_code
            // or save_command never reaches the local handlers.
            var crossTarget = ResolveCrossPlatformTarget(tool);
            if (crossTarget.IsTargeted)
            {
                // The call asked for another platform but no matching instance was found. The
                // result is an error rather than a fallback to local execution.
                if (crossTarget.Instance is null)
                    return new ToolResultBlock
                    {
                        ToolUseId = tool.Id,
                        Content = $"No running {crossTarget.TargetPlatform} instance found. Make sure the target application is running with the Almetec plugin.",
                        IsError = true
                    };
                return await ExecuteRemoteToolAsync(tool, crossTarget.Instance, ct).ConfigureAwait(false);
            }

            // Any name not listed here produces an "Unknown tool" error result instead of an
            // exception.
            return tool.Name switch
            {
                "execute_code" => await ExecuteCodeToolAsync(tool, turnId, conversationId, ct).ConfigureAwait(false),
                "list_files" => ExecuteListFilesTool(tool),
                "read_file" => ExecuteReadFileTool(tool),
                "save_command" => ExecuteSaveCommandTool(tool),
                "ask_user" => await ExecuteAskUserToolAsync(tool, ct).ConfigureAwait(false),
                "list_instances" => ExecuteListInstancesTool(tool),
                "search_gh_components" => await ExecuteSearchGhComponentsToolAsync(tool, ct).ConfigureAwait(false),
                "create_grasshopper_definition" => await ExecuteCreateGrasshopperToolAsync(tool, ct).ConfigureAwait(false),
                "read_grasshopper_canvas" => await ExecuteReadGrasshopperCanvasToolAsync(tool, ct).ConfigureAwait(false),
                "edit_grasshopper_definition" => await ExecuteEditGrasshopperToolAsync(tool, ct).ConfigureAwait(false),
                "timeline_log" => await ExecuteTimelineLogToolAsync(tool, ct).ConfigureAwait(false),
                "timeline_diff" => await ExecuteTimelineDiffToolAsync(tool, ct).ConfigureAwait(false),
                "timeline_restore" => await ExecuteTimelineRestoreToolAsync(tool, turnId, ct).ConfigureAwait(false),
                _ => new ToolResultBlock
                {
                    ToolUseId = tool.Id,
                    Content = $"Unknown tool: {tool.Name}",
                    IsError = true
                }
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Converts every exception except cancellation into an error result, so one failing
            // tool does not stop the remaining calls in the batch.
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = $"Tool execution error: {ex.Message}",
                IsError = true
            };
        }
    }

    protected async Task<ToolResultBlock> ExecuteCodeToolAsync(ToolUseInfo tool, Guid turnId, Guid conversationId, CancellationToken ct)
    {
        // A missing or JSON-null "code" becomes an empty string and then takes the NoCode path
        // below.
        var code = tool.Input.TryGetProperty("code", out var codeElement) ? codeElement.GetString() ?? "" : "";
        var usings = ParseUsings(tool.Input);
        // Only a JSON true literal enables these flags. The string "true" or the number 1 leaves
        // them false.
        var trusted = tool.Input.TryGetProperty("trusted", out var trustedElement) && trustedElement.ValueKind == JsonValueKind.True;
        var selfManagedTransaction = tool.Input.TryGetProperty("self_managed_transaction", out var selfManagedTransactionElement)
            && selfManagedTransactionElement.ValueKind == JsonValueKind.True;

        // The NoCode result is returned before the gate is touched, so an empty call never waits
        // behind another execution.
        if (string.IsNullOrWhiteSpace(code))
        {
            StatusChanged?.Invoke("Waiting for code");
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = JsonSerializer.Serialize(new ExecutionResultPayload
                {
                    Success = false,
                    Error = "Response contained no code. You must provide executable code.",
                    ErrorType = ExecutionErrorType.NoCode
                }, JsonDefaults.Options),
                IsError = true
            };
        }

        // The code hash links this call to reports left by an earlier, timed-out run of the same
        // code in this conversation.
        var codeHash = TimedOutExecutionCodeHash.FromCode(code);
        // If a timed-out run is still active, the call gets a busy error. If matching committed
        // reports exist, they are returned in place of running the code again.
        var busyPhantomResult = CheckPendingTimedOutExecution(tool.Id, conversationId, codeHash);
        if (busyPhantomResult is not null)
            return busyPhantomResult;

        // The gate is acquired before the try block. If the wait is canceled, the exception leaves
        // the method without reaching the finally block, so nothing is released that was not
        // taken.
        if (_gate is not null)
            await _gate.AcquireAsync(ct).ConfigureAwait(false);

        try
        {
            var hasUserInput = DetectUserInputFunctions(code);
            // The timeout is picked by scanning the source text, so code that prompts the user
            // gets ExecutionConstants.UserInputTimeoutMs instead of the default.
            var timeoutMs = hasUserInput ? ExecutionConstants.UserInputTimeoutMs : ExecutionConstants.DefaultTimeoutMs;
            StatusChanged?.Invoke(hasUserInput ? "Waiting for your input" : "Executing");

            var executionRequest = new CodeExecutionRequest
            {
                Code = code,
                Usings = usings,
                IsTrustedCode = trusted,
                SelfManagedTransaction = selfManagedTransaction,
                TimeoutMs = timeoutMs,
                TurnId = turnId,
                ConversationId = conversationId,
                ToolUseId = tool.Id,
                MentionedItems = _mentionedItems,
            };

            // Checked again after the gate wait, because a timed-out run may have finished or
            // become active while this call was queued.
            var beforeHostExecutionResult = CheckPendingTimedOutExecution(tool.Id, conversationId, codeHash);
            if (beforeHostExecutionResult is not null)
                return beforeHostExecutionResult;

            // Raised before execution starts, so listeners see the code even if the run later
            // fails or times out.
            CodeGenerated?.Invoke(code, code, usings, false);
            var result = await _codeExecutor.ExecuteAsync(executionRequest, ct).ConfigureAwait(false);

            // Timed-out reports take precedence over both the success path and the failure path.
            // Neither the undo tracker nor the timeline records this step.
            if (result.TimedOutExecutionReports.Count > 0)
            {
                StatusChanged?.Invoke("Preparing next step");
                return BuildTimedOutExecutionReportResult(tool.Id, result.TimedOutExecutionReports);
            }

            if (result.Success)
            {
                StatusChanged?.Invoke("Preparing next step");

                // Modified objects are included, so the analyzer also describes objects that were
                // changed, not only newly created ones.
                var allCreatedIds = result.ObjectsAdded
                    .Concat(result.ObjectsModified)
                    .Select(o => o.Id)
                    .ToList();

                // The analysis text comes from the executor's own analysis if it has one.
                // Otherwise the analyzer runs when any ids exist, which yields null if no analyzer
                // was injected. The fixed message is used only when nothing was added or modified.
                var analysis = result.CreatedObjectsAnalysis
                    ?? (allCreatedIds.Count > 0
                        ? _objectAnalyzer?.AnalyzeCreated(allCreatedIds, _mentionedItems)
                        : "No objects were created or modified.");

                var addedIds = result.ObjectsAdded.Select(o => o.Id).ToList();
                var modifiedIds = result.ObjectsModified.Select(o => o.Id).ToList();
                var deletedIds = result.ObjectsDeleted.Select(o => o.Id).ToList();

                // The undo step is recorded before the timeline checkpoint. Deletions are passed
                // even though they are left out of the analysis ids.
                _undoTracker?.RecordStep(turnId, conversationId, addedIds, modifiedIds, deletedIds);

                // Checkpoint failures are reported as a system message inside
                // RecordStepCheckpointAsync, so they never turn a successful run into an error
                // result.
                await RecordStepCheckpointAsync(turnId, conversationId, addedIds, modifiedIds, deletedIds, ct).ConfigureAwait(false);

                return new ToolResultBlock
                {
                    ToolUseId = tool.Id,
                    Content = JsonSerializer.Serialize(new ExecutionResultPayload
                    {
                        Success = true,
                        Stdout = result.Stdout,
                        ObjectsAdded = result.ObjectsAdded.Count > 0 ? result.ObjectsAdded : null,
                        ObjectsModified = result.ObjectsModified.Count > 0 ? result.ObjectsModified : null,
                        ObjectsDeleted = result.ObjectsDeleted.Count > 0 ? result.ObjectsDeleted : null,
                        CreatedObjectsAnalysis = analysis,
                        Warnings = ExecutionResultFeedback.ToPayloadWarnings(result.Warnings),
                    }, JsonDefaults.Options)
                };
            }

            // The failure path keeps stdout, the error text, the error type and the warnings, so
            // the model can correct its code on the next call.
            MessageReceived?.Invoke(MessageRole.System, "Retrying...");
            StatusChanged?.Invoke("Adjusting");

            var errorResult = new ExecutionResultPayload
            {
                Success = false,
                Stdout = result.Stdout,
                Error = result.Error,
                ErrorType = result.ErrorType,
                Warnings = ExecutionResultFeedback.ToPayloadWarnings(result.Warnings)
            };
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = JsonSerializer.Serialize(errorResult, JsonDefaults.Options),
                IsError = true
            };
        }
        finally
        {
            // Release runs on every exit after acquisition, including the early phantom return and
            // any exception thrown by the executor.
            _gate?.Release();
        }
    }

    private static ToolResultBlock ExecuteListFilesTool(ToolUseInfo tool)
    {
        var path = tool.Input.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";
        var pattern = tool.Input.TryGetProperty("pattern", out var patternElement) ? patternElement.GetString() : null;
        // max_items defaults to 100 when it is absent or not a number. A non-integral number such
        // as 2.5 makes GetInt32 throw, and the outer catch turns that into a "Tool execution
        // error".
        var maxItems = tool.Input.TryGetProperty("max_items", out var maxItemsElement) && maxItemsElement.ValueKind == JsonValueKind.Number
            ? maxItemsElement.GetInt32()
            : 100;

        // Listing and its error text come from SafeFileAccess.TryListDirectory. Only its success
        // flag and the single string it outputs are forwarded.
        if (SafeFileAccess.TryListDirectory(path, pattern, maxItems, out var result, out var error))
        {
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = JsonSerializer.Serialize(new FileOperationResultPayload { Success = true, Result = result }, JsonDefaults.Options)
            };
        }

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(new FileOperationResultPayload { Success = false, Error = error }, JsonDefaults.Options),
            IsError = true
        };
    }

    private static ToolResultBlock ExecuteReadFileTool(ToolUseInfo tool)
    {
        var path = tool.Input.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";

        // The file contents and any error text both travel inside a FileOperationResultPayload,
        // with IsError set only on failure.
        if (SafeFileAccess.TryReadAllText(path, out var content, out var error))
        {
            return new ToolResultBlock
            {
                ToolUseId = tool.Id,
                Content = JsonSerializer.Serialize(new FileOperationResultPayload { Success = true, Result = content }, JsonDefaults.Options)
            };
        }

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(new FileOperationResultPayload { Success = false, Error = error }, JsonDefaults.Options),
            IsError = true
        };
    }

    /// <summary>
    /// save_command runs nothing locally. It validates name and code, hands the draft to
    /// CodeGenerated listeners, and returns a "COMMAND_DRAFT_READY:" marker followed by the name.
    /// </summary>
    private ToolResultBlock ExecuteSaveCommandTool(ToolUseInfo tool)
    {
        var name = tool.Input.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? "" : "";
        var code = tool.Input.TryGetProperty("code", out var codeElement) ? codeElement.GetString() ?? "" : "";
        var usings = ParseUsings(tool.Input);

        if (string.IsNullOrWhiteSpace(name))
        {
            return new ToolResultBlock { ToolUseId = tool.Id, Content = "Error: Command name is required.", IsError = true };
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return new ToolResultBlock { ToolUseId = tool.Id, Content = "Error: Command code is required.", IsError = true };
        }

        // interactive_code falls back to code when the property is absent or JSON null.
        var interactiveCode = tool.Input.TryGetProperty("interactive_code", out var interactiveElement)
            ? (interactiveElement.GetString() ?? code) : code;
        CodeGenerated?.Invoke(interactiveCode, code, usings, true);
        return new ToolResultBlock { ToolUseId = tool.Id, Content = $"COMMAND_DRAFT_READY:{name}" };
    }

    private async Task<ToolResultBlock> ExecuteAskUserToolAsync(ToolUseInfo tool, CancellationToken ct)
    {
        // A malformed request is rejected before anything is registered, so it never shows up as
        // pending.
        if (!AskUserResponseBuilder.TryParseRequest(tool.Id, tool.Input, out var request, out var error))
            return new ToolResultBlock { ToolUseId = tool.Id, Content = error, IsError = true };

        var pending = new PendingAskUserRequest();
        // A second ask_user with the same tool_use_id is refused while the first is pending, so
        // one answer cannot complete two waits.
        if (!_pendingAskUserRequests.TryAdd(tool.Id, pending))
            return new ToolResultBlock { ToolUseId = tool.Id, Content = "An ask_user request with the same tool_use_id is already pending.", IsError = true };

        RegisterPendingAskUser(tool.Id);
        // Cancelling ct cancels the pending task, which ends the await below with a cancellation
        // exception. The using declaration detaches the registration when the method exits.
        using var cancellationRegistration = ct.Register(() => pending.TrySetCanceled(ct));

        try
        {
            StatusChanged?.Invoke("Waiting for your input");
            AskUserRequested?.Invoke(request);
            // The awaited value is a function rather than a string. It builds the final JSON from
            // the original request and whichever answer arrived first.
            var buildResponseJson = await pending.ResponseTask.ConfigureAwait(false);
            StatusChanged?.Invoke("Preparing next step");
            return new ToolResultBlock { ToolUseId = tool.Id, Content = buildResponseJson(request) };
        }
        finally
        {
            // The entry is removed in finally, so an answered, canceled or failed request never
            // stays visible to HasPendingAskUser or the latest-id lookup.
            _pendingAskUserRequests.TryRemove(tool.Id, out _);
            UnregisterPendingAskUser(tool.Id);
        }
    }

    public string? GetLatestPendingAskUserToolUseId()
    {
        lock (_pendingAskUserOrder)
        {
            // Scans from newest to oldest and skips ids whose dictionary entry is already gone.
            // For example, with order [a, b] and only a pending, it returns a.
            for (var i = _pendingAskUserOrder.Count - 1; i >= 0; i--)
            {
                var toolUseId = _pendingAskUserOrder[i];
                if (_pendingAskUserRequests.ContainsKey(toolUseId))
                    return toolUseId;
            }
        }

        return null;
    }

    private void RegisterPendingAskUser(string toolUseId)
    {
        lock (_pendingAskUserOrder)
        {
            // Removing before adding moves a re-registered id to the end, so the list never holds
            // duplicates.
            _pendingAskUserOrder.Remove(toolUseId);
            _pendingAskUserOrder.Add(toolUseId);
        }
    }

    private void UnregisterPendingAskUser(string toolUseId)
    {
        lock (_pendingAskUserOrder)
        {
            _pendingAskUserOrder.Remove(toolUseId);
        }
    }

    private static ToolResultBlock ToToolResult(string toolUseId, GrasshopperToolResult result)
    {
        // A Busy failure gets a CONFLICT prefix and a retry hint, so the model waits instead of
        // treating the contention as a permanent error.
        var content = result.FailureKind == GrasshopperFailureKind.Busy
            ? $"CONFLICT: {result.Content}. This is a temporary contention — retry after the in-progress Grasshopper mutation finishes."
            : result.Content;

        return new ToolResultBlock
        {
            ToolUseId = toolUseId,
            Content = content,
            IsError = result.IsError,
        };
    }

    private async Task<ToolResultBlock> ExecuteGrasshopperToolAsync(ToolUseInfo tool, GrasshopperToolKind kind, string? statusWhenReady, CancellationToken ct)
    {
        // When preparation fails, invalidResult holds the error to return and nothing is invoked.
        if (!_grasshopper.TryPrepare(kind, tool.Input, out var prepared, out var invalidResult))
            return ToToolResult(tool.Id, invalidResult!.Value);

        if (statusWhenReady is not null)
            StatusChanged?.Invoke(statusWhenReady);

        // Only mutating operations take the gate. Read-only ones such as canvas reads or component
        // searches can run while code is executing.
        if (prepared!.IsMutating && _gate is not null)
            await _gate.AcquireAsync(ct).ConfigureAwait(false);

        try
        {
            var result = await prepared.InvokeAsync(ct).ConfigureAwait(false);
            return ToToolResult(tool.Id, result);
        }
        finally
        {
            // IsMutating is checked again in finally, so the gate is released only when it was
            // acquired above.
            if (prepared.IsMutating)
                _gate?.Release();
        }
    }

    private Task<ToolResultBlock> ExecuteSearchGhComponentsToolAsync(ToolUseInfo tool, CancellationToken ct)
        => ExecuteGrasshopperToolAsync(tool, GrasshopperToolKind.SearchComponents, statusWhenReady: null, ct);

    private Task<ToolResultBlock> ExecuteCreateGrasshopperToolAsync(ToolUseInfo tool, CancellationToken ct)
        => ExecuteGrasshopperToolAsync(tool, GrasshopperToolKind.CreateDefinition, "Executing", ct);

    private Task<ToolResultBlock> ExecuteReadGrasshopperCanvasToolAsync(ToolUseInfo tool, CancellationToken ct)
        => ExecuteGrasshopperToolAsync(tool, GrasshopperToolKind.ReadCanvas, "Analyzing", ct);

    private Task<ToolResultBlock> ExecuteEditGrasshopperToolAsync(ToolUseInfo tool, CancellationToken ct)
        => ExecuteGrasshopperToolAsync(tool, GrasshopperToolKind.EditDefinition, "Executing", ct);

    /// <summary>
    /// IsTargeted with a null Instance means another platform was requested but no running instance
    /// was found.
    /// </summary>
    private readonly record struct CrossPlatformTarget(bool IsTargeted, string? TargetPlatform, InstanceEntry? Instance);

    private CrossPlatformTarget ResolveCrossPlatformTarget(ToolUseInfo tool)
    {
        var notTargeted = new CrossPlatformTarget(false, null, null);

        // Only execute_code and save_command can be forwarded. Other tools ignore target_platform.
        if (tool.Name is not ("execute_code" or "save_command"))
            return notTargeted;

        if (!tool.Input.TryGetProperty("target_platform", out var tp)
            || tp.ValueKind != JsonValueKind.String)
            return notTargeted;

        var targetPlatform = tp.GetString();
        // Any platform other than Revit counts as "rhino" in this comparison.
        var currentPlatformName = _currentPlatform == Platform.Revit ? "revit" : "rhino";
        // A target_platform that is empty, or that equals the current platform ignoring case, runs
        // locally. For example, "Rhino" inside Rhino is not forwarded.
        if (string.IsNullOrEmpty(targetPlatform) || string.Equals(targetPlatform, currentPlatformName, StringComparison.OrdinalIgnoreCase))
            return notTargeted;

        // An integer target_port takes precedence over the platform search, and the instance is
        // looked up by port alone.
        if (tool.Input.TryGetProperty("target_port", out var tpPort) && tpPort.ValueKind == JsonValueKind.Number)
        {
            var specific = InstanceRegistry.FindByPort(tpPort.GetInt32());
            return new CrossPlatformTarget(true, targetPlatform, specific);
        }

        // Without a port, the first listed running instance whose Platform matches
        // target_platform, ignoring case, is chosen.
        var target = InstanceRegistry.GetRunningInstances(Environment.ProcessId)
            .FirstOrDefault(i => string.Equals(i.Platform, targetPlatform, StringComparison.OrdinalIgnoreCase));
        return new CrossPlatformTarget(true, targetPlatform, target);
    }

    private async Task<ToolResultBlock> ExecuteRemoteToolAsync(ToolUseInfo tool, InstanceEntry target, CancellationToken ct)
    {
        // Capitalizes the first letter for display, so "revit" is shown as "Executing on Revit".
        StatusChanged?.Invoke($"Executing on {char.ToUpper(target.Platform[0])}{target.Platform[1..]}");

        if (tool.Name == "save_command")
            return await ExecuteRemoteSaveCommandAsync(tool, target, ct).ConfigureAwait(false);

        return await ExecuteRemoteCodeAsync(tool, target, ct).ConfigureAwait(false);
    }

    private static async Task<ToolResultBlock> ExecuteRemoteSaveCommandAsync(ToolUseInfo tool, InstanceEntry target, CancellationToken ct)
    {
        var name = tool.Input.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        var code = tool.Input.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? "" : "";
        var interactiveCode = tool.Input.TryGetProperty("interactive_code", out var interactiveEl)
            ? (interactiveEl.GetString() ?? code) : code;
        var usings = ParseUsings(tool.Input);

        // command_id is optional and is passed as null when absent.
        var commandId = tool.Input.TryGetProperty("command_id", out var cidEl) ? cidEl.GetString() : null;

        return await RemotePlatformClient.SaveCommandAsync(target, tool.Id, name, code, interactiveCode, usings, commandId, ct)
            .ConfigureAwait(false);
    }

    private static async Task<ToolResultBlock> ExecuteRemoteCodeAsync(ToolUseInfo tool, InstanceEntry target, CancellationToken ct)
    {
        var code = tool.Input.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? "" : "";
        var usings = ParseUsings(tool.Input);
        // These flags follow the same JSON-true-only rule as local execution. The remote call gets
        // no timeout, turn id or mentioned items from this class.
        var trusted = tool.Input.TryGetProperty("trusted", out var trustedEl) && trustedEl.ValueKind == JsonValueKind.True;
        var selfManagedTransaction = tool.Input.TryGetProperty("self_managed_transaction", out var selfManagedTransactionEl)
            && selfManagedTransactionEl.ValueKind == JsonValueKind.True;

        return await RemotePlatformClient.ExecuteCodeAsync(target, tool.Id, code, usings, trusted, selfManagedTransaction, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Defines the JSON shape that list_instances returns, with snake_case property names.
    /// </summary>
    private sealed class InstanceSummary
    {
        [JsonPropertyName("platform")]
        public string Platform { get; set; } = "";
        [JsonPropertyName("platform_version")]
        public string PlatformVersion { get; set; } = "";
        [JsonPropertyName("port")]
        public int Port { get; set; }
        [JsonPropertyName("document_name")]
        public string? DocumentName { get; set; }
    }

    private static ToolResultBlock ExecuteListInstancesTool(ToolUseInfo tool)
    {
        // Each running instance is reduced to platform, version, port and document name. An empty
        // registry serializes as an empty JSON array and is not treated as an error.
        var instances = InstanceRegistry.GetRunningInstances(Environment.ProcessId)
            .Select(i => new InstanceSummary
            {
                Platform = i.Platform,
                PlatformVersion = i.PlatformVersion,
                Port = i.Port,
                DocumentName = i.DocumentName
            })
            .ToList();

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(instances, JsonDefaults.Options)
        };
    }

    /// <summary>
    /// This class and the ones below define the snake_case JSON sent back for the timeline tools.
    /// Enum values are lower-cased and timestamps are written as text.
    /// </summary>
    private sealed class TimelineLogPayload
    {
        [JsonPropertyName("branch_uuid")]
        public string BranchUuid { get; set; } = "";
        [JsonPropertyName("commits")]
        public List<TimelineLogEntryPayload> Commits { get; set; } = new();
    }

    private sealed class TimelineLogEntryPayload
    {
        [JsonPropertyName("commit_uuid")]
        public string CommitUuid { get; set; } = "";
        [JsonPropertyName("parent_uuid")]
        public string? ParentUuid { get; set; }
        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "";
        [JsonPropertyName("message")]
        public string? Message { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        [JsonPropertyName("turn_id")]
        public string? TurnId { get; set; }
        [JsonPropertyName("step_id")]
        public string? StepId { get; set; }
        [JsonPropertyName("conversation_id")]
        public string? ConversationId { get; set; }
        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";
    }

    private sealed class TimelineDiffPayload
    {
        [JsonPropertyName("from_commit")]
        public string FromCommit { get; set; } = "";
        [JsonPropertyName("to_commit")]
        public string ToCommit { get; set; } = "";
        [JsonPropertyName("entries")]
        public List<TimelineDiffEntryPayload> Entries { get; set; } = new();
    }

    private sealed class TimelineDiffEntryPayload
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "";
        [JsonPropertyName("identity_id")]
        public string IdentityId { get; set; } = "";
        [JsonPropertyName("label")]
        public string Label { get; set; } = "";
        [JsonPropertyName("before")]
        public string? Before { get; set; }
        [JsonPropertyName("after")]
        public string? After { get; set; }
    }

    private sealed class TimelineRestorePayload
    {
        [JsonPropertyName("commit_uuid")]
        public string CommitUuid { get; set; } = "";
        [JsonPropertyName("fidelity")]
        public string Fidelity { get; set; } = "";
        [JsonPropertyName("restored_identity_count")]
        public int RestoredIdentityCount { get; set; }
    }

    private async Task<ToolResultBlock> ExecuteTimelineLogToolAsync(ToolUseInfo tool, CancellationToken ct)
    {
        if (_timelineService is null)
            return TimelineUnavailable(tool);

        // include_checkpoints is enabled only by a JSON true literal.
        var includeCheckpoints = tool.Input.TryGetProperty("include_checkpoints", out var includeElement)
            && includeElement.ValueKind == JsonValueKind.True;
        // limit defaults to 20 when it is absent, not a number, or not representable as an Int32,
        // for example 2.5.
        var limit = tool.Input.TryGetProperty("limit", out var limitElement)
            && limitElement.ValueKind == JsonValueKind.Number
            && limitElement.TryGetInt32(out var parsedLimit)
                ? parsedLimit
                : 20;

        var request = new Services.Timeline.TimelineLogRequest(includeCheckpoints, limit);
        var result = await _timelineService.LogAsync(request, ct).ConfigureAwait(false);
        var payload = new TimelineLogPayload
        {
            BranchUuid = result.BranchUuid,
            Commits = result.Entries.Select(entry => new TimelineLogEntryPayload
            {
                CommitUuid = entry.CommitUuid,
                ParentUuid = entry.ParentUuid,
                Tier = entry.Tier.ToString().ToLowerInvariant(),
                Message = entry.Message,
                Description = entry.Description,
                TurnId = entry.TurnId,
                StepId = entry.StepId,
                ConversationId = entry.ConversationId,
                CreatedAt = entry.CreatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            }).ToList(),
        };

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(payload, JsonDefaults.Options),
        };
    }

    private async Task<ToolResultBlock> ExecuteTimelineDiffToolAsync(ToolUseInfo tool, CancellationToken ct)
    {
        if (_timelineService is null)
            return TimelineUnavailable(tool);

        // A present but non-string from_commit or to_commit makes GetString throw, and the outer
        // catch reports that as a tool execution error.
        var fromCommit = tool.Input.TryGetProperty("from_commit", out var fromElement)
            ? fromElement.GetString()
            : null;
        var toCommit = tool.Input.TryGetProperty("to_commit", out var toElement)
            ? toElement.GetString()
            : null;

        // Both ends are required. A missing or blank value returns an error before the timeline
        // service is called.
        if (string.IsNullOrWhiteSpace(fromCommit) || string.IsNullOrWhiteSpace(toCommit))
            return TimelineError(tool, "timeline_diff requires both 'from_commit' and 'to_commit'.");

        var request = new Services.Timeline.TimelineDiffRequest(fromCommit, toCommit);
        var result = await _timelineService.DiffAsync(request, ct).ConfigureAwait(false);
        var payload = new TimelineDiffPayload
        {
            FromCommit = result.Request.FromCommitUuid,
            ToCommit = result.Request.ToCommitUuid,
            Entries = result.Entries.Select(entry => new TimelineDiffEntryPayload
            {
                Kind = entry.Kind.ToString().ToLowerInvariant(),
                IdentityId = entry.IdentityId,
                Label = entry.Label,
                Before = entry.BeforeSummary,
                After = entry.AfterSummary,
            }).ToList(),
        };

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(payload, JsonDefaults.Options),
        };
    }

    private async Task<ToolResultBlock> ExecuteTimelineRestoreToolAsync(ToolUseInfo tool, Guid turnId, CancellationToken ct)
    {
        if (_timelineService is null)
            return TimelineUnavailable(tool);

        // The checkpoint id is matched below against CommitUuid with an ordinal, case-sensitive
        // comparison.
        var checkpointId = tool.Input.TryGetProperty("checkpoint_id", out var checkpointElement)
            ? checkpointElement.GetString()
            : null;

        if (string.IsNullOrWhiteSpace(checkpointId))
            return TimelineError(tool, "timeline_restore requires 'checkpoint_id'.");

        // The log is requested with checkpoints included, so checkpoint entries are among the
        // entries searched below.
        var logRequest = new Services.Timeline.TimelineLogRequest(IncludeCheckpoints: true, Limit: 0);
        var log = await _timelineService.LogAsync(logRequest, ct).ConfigureAwait(false);
        var target = log.Entries.FirstOrDefault(entry =>
            string.Equals(entry.CommitUuid, checkpointId, StringComparison.Ordinal));

        // An id that matches no returned entry is rejected before any restore is attempted.
        if (target is null)
            return TimelineError(tool, $"Unknown timeline checkpoint: {checkpointId}");

        // All three conditions must hold: the entry is a checkpoint tier, its TurnId parses as a
        // Guid, and that Guid equals the current turn. A commit from an earlier turn is refused.
        if (target.Tier != Almetec.Core.Timeline.TimelineTier.Checkpoint
            || !Guid.TryParse(target.TurnId, out var checkpointTurnId)
            || checkpointTurnId != turnId)
        {
            return TimelineError(tool, "timeline_restore can only target checkpoints created in the current turn. Use timeline_log to list them.");
        }

        // The current state is captured first because the checks above already bound the target to
        // this turn.
        var restoreRequest = new Services.Timeline.TimelineRestoreRequest(checkpointId, CaptureCurrentStateFirst: true);
        var result = await _timelineService.RestoreAsync(restoreRequest, ct).ConfigureAwait(false);
        // Reports the restored commit, its lower-cased fidelity, and only the count of restored
        // identity ids, not the ids themselves.
        var payload = new TimelineRestorePayload
        {
            CommitUuid = result.CommitUuid,
            Fidelity = result.Fidelity.ToString().ToLowerInvariant(),
            RestoredIdentityCount = result.RestoredIdentityIds.Count,
        };

        return new ToolResultBlock
        {
            ToolUseId = tool.Id,
            Content = JsonSerializer.Serialize(payload, JsonDefaults.Options),
        };
    }

    /// <summary>
    /// Returned by every timeline tool when no timeline service was injected.
    /// </summary>
    private static ToolResultBlock TimelineUnavailable(ToolUseInfo tool)
        => TimelineError(tool, "Timeline is not available on this platform.");

    /// <summary>
    /// Timeline errors are plain text rather than JSON payloads.
    /// </summary>
    private static ToolResultBlock TimelineError(ToolUseInfo tool, string message)
        => new()
        {
            ToolUseId = tool.Id,
            Content = message,
            IsError = true,
        };

    /// <summary>
    /// Does nothing when no timeline hook is present. Any exception, including cancellation, is
    /// caught and shown as a system message, so a checkpoint never fails the code step.
    /// </summary>
    private async Task RecordStepCheckpointAsync(Guid turnId, Guid conversationId, List<string> addedIds, List<string> modifiedIds, List<string> deletedIds, CancellationToken ct)
    {
        if (_timelineHook is null)
            return;

        try
        {
            // The step index comes from the shared per-turn counter, so checkpoints within one
            // turn are numbered 1, 2, 3 and so on.
            var stepIndex = NextStepIndex(turnId);
            var timelineStep = new Services.Timeline.TurnTimelineStep(
                turnId,
                conversationId,
                stepIndex,
                addedIds,
                modifiedIds,
                deletedIds);
            await _timelineHook.RecordStepCheckpointAsync(timelineStep, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MessageReceived?.Invoke(MessageRole.System, $"Timeline checkpoint could not be recorded: {ex.Message}");
        }
    }

    private int NextStepIndex(Guid turnId)
    {
        lock (_stepCounterLock)
        {
            // The counter restarts whenever the turn id differs from the last one seen. For
            // example, turn A gives 1, 2, then turn B gives 1, and a return to A gives 1 again.
            if (_stepCounterTurnId != turnId)
            {
                _stepCounterTurnId = turnId;
                _stepCounter = 0;
            }

            _stepCounter++;
            return _stepCounter;
        }
    }

    private ToolResultBlock? CheckPendingTimedOutExecution(string toolUseId, Guid conversationId, string codeHash)
    {
        // An active timed-out run in this conversation blocks every new execute_code call there,
        // whatever code it carries.
        if (TimedOutExecutionReporter.HasActivePhantom(conversationId))
            return BusyTimedOutExecutionResult(toolUseId);

        // The status changes only when committed reports were actually returned in place of a run.
        var timeoutResult = ConsumeTimedOutExecutionReports(toolUseId, conversationId, codeHash);
        if (timeoutResult is not null)
            StatusChanged?.Invoke("Preparing next step");

        return timeoutResult;
    }

    private static ToolResultBlock? ConsumeTimedOutExecutionReports(
        string toolUseId,
        Guid conversationId,
        string codeHash)
    {
        // Reports are consumed, so each matching report reaches the model once. A later call with
        // the same hash then executes normally.
        var reports = TimedOutExecutionReporter.ConsumeMatchingCommitted(conversationId, codeHash);
        return reports.Count > 0
            ? BuildTimedOutExecutionReportResult(toolUseId, reports)
            : null;
    }

    private static ToolResultBlock BuildTimedOutExecutionReportResult(
        string toolUseId,
        IReadOnlyList<TimedOutExecutionReport> timeoutReports)
    {
        return new ToolResultBlock
        {
            ToolUseId = toolUseId,
            Content = TimedOutExecutionReportFormatter.FormatToolResultContent(timeoutReports),
            IsError = timeoutReports.Any(report => !report.Success),
        };
    }

    private static ToolResultBlock BusyTimedOutExecutionResult(string toolUseId)
    {
        return new ToolResultBlock
        {
            ToolUseId = toolUseId,
            Content = JsonSerializer.Serialize(new ExecutionResultPayload
            {
                Success = false,
                Error = "A timed-out execute_code call is still finishing. Wait for its correction report before retrying.",
                ErrorType = ExecutionErrorType.Runtime
            }, JsonDefaults.Options),
            IsError = true
        };
    }

    /// <summary>
    /// Wraps a one-shot completion source. The first of selection, free text or cancellation wins,
    /// and later attempts return false.
    /// </summary>
    private sealed class PendingAskUserRequest
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting tool method from resuming inline on
        /// the thread that calls SetAskUserResponse.
        /// </summary>
        private readonly TaskCompletionSource<Func<AskUserRequest, string>> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<Func<AskUserRequest, string>> ResponseTask => _completion.Task;

        /// <summary>
        /// The JSON is built later, when the awaiting method applies this function to the original
        /// request.
        /// </summary>
        public bool TrySetSelected(AskUserSelectionResponse response)
            => _completion.TrySetResult(request => AskUserResponseBuilder.BuildSelectedResponseJson(request, response));

        public bool TrySetFreeText(string freeText)
            => _completion.TrySetResult(request => AskUserResponseBuilder.BuildFreeTextResponseJson(request, freeText));

        public bool TrySetCanceled(CancellationToken ct) => _completion.TrySetCanceled(ct);
    }

    private static List<string> ParseUsings(JsonElement input)
    {
        var usings = new List<string>();
        // usings are read only from a JSON array. Null elements are skipped, while a non-string
        // element makes GetString throw, which the outer catch reports.
        if (input.TryGetProperty("usings", out var usingsElement) && usingsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in usingsElement.EnumerateArray())
            {
                var val = u.GetString();
                if (val is not null) usings.Add(val);
            }
        }
        return usings;
    }

    private static bool DetectUserInputFunctions(string code)
    {
        // A plain substring scan, so a match inside a comment or a string literal also selects the
        // longer user-input timeout. For example, "go.GetPoint(" anywhere in the code is enough.
        return code.Contains(".GetString(") || code.Contains(".GetNumber(")
            || code.Contains(".GetInteger(") || code.Contains(".GetPoint(")
            || code.Contains(".GetMultiplePoints(") || code.Contains(".GetObject(")
            || code.Contains(".GetObjects(");
    }
}
