/*
 * Runs a compiled script assembly against the active Rhino document on the UI thread, allowing one
 * run at a time through a shared state tracker and an optional timeout. ExecuteAsync races the run
 * against a delay, and a compare-exchange on a shared flag decides which side reports. A timed-out
 * run keeps going, and a background continuation releases the gate when it ends. The core run
 * listens to document add, replace and attribute events inside one undo record, caps created
 * objects and captures console output. It then diffs object ids from before and after to report
 * created, modified and deleted objects, and deletes created objects when a run fails or goes over
 * the limit.
 */
#nullable enable
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Enums;
using Almetec.Core.Services.Execution;
using Almetec.Rhino.Services.Timeline;
using System.Reflection;

namespace Almetec.Rhino.Services.CodeExecution;

public static class RhinoExecutionRunner
{
    /// <summary>
    /// Gate shared by all calls: TryBegin hands out the execution id that CompleteExecutionGate
    /// later passes back to release it.
    /// </summary>
    private static readonly ExecutionStateTracker ExecutionState = new();

    /// <summary>
    /// Both the timeout path and the object-creation limit set this to true; it is set back to
    /// false before a run starts, after the script returns and when the gate is released.
    /// </summary>
    public static bool ShouldCancel
    {
        get => ExecutionCancellation.IsCancellationRequested;
        set
        {
            if (value)
                ExecutionCancellation.Cancel();
            else
                ExecutionCancellation.Reset();
        }
    }

    public static bool IsExecuting => ExecutionState.IsExecuting;

    public static async Task<CodeExecutionResult> ExecuteAsync(byte[] assemblyBytes, int timeoutMs, CancellationToken ct, TimedOutExecutionContext? timeoutContext = null)
    {
        // A call made while another run holds the gate fails at once instead of waiting in a
        // queue.
        if (!ExecutionState.TryBegin(out var executionId))
            return CodeExecutionResult.Failed("Rhino is still processing a previous request.");
        // Linking the tokens lets either the caller's token or the timeout cancel the same run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            TimedOutExecutionTrackingHandle timeoutTracking;
            timeoutTracking = TimedOutExecutionReporter.BeginTracking(timeoutContext);
            // Clears any cancel request left over from an earlier run.
            ShouldCancel = false;

            // A zero or negative timeout means the run is awaited with no time limit.
            if (timeoutMs <= 0)
                return await RunOnUiThreadAsync(assemblyBytes, cts.Token, timeoutTracking, executionId).ConfigureAwait(false);

            // 0 means undecided, 1 means the timer fired first, and 2 means the run finished
            // first; only the first CompareExchange from 0 succeeds, so exactly one side decides
            // the outcome.
            var timeoutState = 0;
            var timeoutTimerCts = new CancellationTokenSource();

            try
            {
                var timeoutTask = DelayThenCancelAsync();
                var executionTask = RunOnUiThreadAsync(assemblyBytes, cts.Token, timeoutTracking, executionId);
                var completedTask = await Task.WhenAny(executionTask, timeoutTask).ConfigureAwait(false);
                // This is a timeout when the delay task completed first, or when the timer already
                // set 1 as the run finished; in that case CompareExchange(ref timeoutState, 2, 0)
                // returns 1.
                if (!ReferenceEquals(completedTask, executionTask)
                    || Interlocked.CompareExchange(ref timeoutState, 2, 0) != 0)
                {
                    // The run is not awaited here; it goes on, and the recovery continuation
                    // records its result and releases the gate.
                    timeoutTracking.MarkTimedOut();
                    AttachTimedOutExecutionRecovery(executionTask, timeoutTracking, executionId);
                    NativeModalRecoveryWatchdog.StartForTimedOutExecution(executionTask, RhinoApp.WriteLine);
                    RhinoApp.WriteLine($"Almetec: Execution timed out after {timeoutMs}ms");
                    return CodeExecutionResult.Timeout(timeoutMs);
                }

                // The run won, so the delay is stopped; awaiting timeoutTask then returns quietly
                // because its catch filters on this token.
                timeoutTimerCts.Cancel();
                await timeoutTask.ConfigureAwait(false);
                return await executionTask.ConfigureAwait(false);

                async Task DelayThenCancelAsync()
                {
                    try
                    {
                        await Task.Delay(timeoutMs, timeoutTimerCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (timeoutTimerCts.IsCancellationRequested)
                    {
                        return;
                    }

                    // The run already claimed the state, so the timer leaves it alone.
                    if (Interlocked.CompareExchange(ref timeoutState, 1, 0) != 0)
                        return;

                    // If the run is still waiting in the UI queue, the cancelled token makes it
                    // return "Execution cancelled".
                    ShouldCancel = true;
                    cts.Cancel();
                }
            }
            finally
            {
                timeoutTimerCts.Dispose();
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    private static Task<CodeExecutionResult> RunOnUiThreadAsync(byte[] assemblyBytes, CancellationToken ct, TimedOutExecutionTrackingHandle timeoutTracking, long executionId)
    {
        // Even a run cancelled before dispatch goes through CompleteExecution, so the gate is
        // still released.
        if (ct.IsCancellationRequested)
        {
            var cancelled = CodeExecutionResult.Failed("Execution cancelled");
            return Task.FromResult(CompleteExecution(timeoutTracking, cancelled, executionId));
        }

        // On the UI thread already, so the script runs inline and the returned task is already
        // complete.
        if (!RhinoApp.InvokeRequired)
        {
            try
            {
                var result = ExecuteWithTrackingCore(assemblyBytes);
                return Task.FromResult(CompleteExecution(timeoutTracking, result, executionId));
            }
            catch (Exception ex)
            {
                var failure = CodeExecutionResult.Failed(ex.ToString());
                return Task.FromResult(CompleteExecution(timeoutTracking, failure, executionId));
            }
        }

        // Off the UI thread the work is queued, and the task completes only when the queued action
        // runs.
        var tcs = new TaskCompletionSource<CodeExecutionResult>();

        try
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // The token is checked again because the timeout may fire while the action waits
                // in the UI queue.
                if (ct.IsCancellationRequested)
                {
                    var cancelled = CodeExecutionResult.Failed("Execution cancelled");
                    tcs.TrySetResult(CompleteExecution(timeoutTracking, cancelled, executionId));
                    return;
                }

                try
                {
                    var result = ExecuteWithTrackingCore(assemblyBytes);
                    tcs.TrySetResult(CompleteExecution(timeoutTracking, result, executionId));
                }
                catch (Exception ex)
                {
                    var failure = CodeExecutionResult.Failed(ex.ToString());
                    tcs.TrySetResult(CompleteExecution(timeoutTracking, failure, executionId));
                }
            }));
        }
        catch (Exception ex)
        {
            // A failure to queue still completes the task and releases the gate.
            var failure = CodeExecutionResult.Failed(ex.ToString());
            tcs.TrySetResult(CompleteExecution(timeoutTracking, failure, executionId));
        }

        return tcs.Task;
    }

    private static CodeExecutionResult ExecuteWithTrackingCore(byte[] assemblyBytes)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
            return CodeExecutionResult.Failed("No active Rhino document");

        // This snapshot is diffed against a second one after the run to find created and deleted
        // objects.
        var beforeIds = CaptureObjectIds(doc);
        var modifiedObjects = new HashSet<Guid>();
        var timelineStampedObjects = new HashSet<Guid>();
        var addedDuringExecution = new List<Guid>();
        var limitExceeded = false;
        const int maxCreatedObjectsPerExecution = 10_000;

        void OnModifyObjectAttributes(object? _, RhinoModifyObjectAttributesEventArgs e) =>
            HandleObjectModified(e.RhinoObject.Id);

        void OnReplaceRhinoObject(object? _, RhinoReplaceObjectEventArgs e) =>
            HandleObjectModified(e.NewRhinoObject.Id);

        // A change raised while a timeline stamp is being applied is kept in a separate set unless
        // the script had already changed that object; a later real change moves the id from the
        // stamped set to the modified set.
        void HandleObjectModified(Guid objectId)
        {
            if (RhinoTimelineStampTracker.IsObjectAttributeStampInProgress(objectId))
            {
                if (!modifiedObjects.Contains(objectId))
                    timelineStampedObjects.Add(objectId);
                return;
            }

            modifiedObjects.Add(objectId);
            timelineStampedObjects.Remove(objectId);
        }

        // Once the limit trips, each further added object is deleted at once. The object that
        // crosses it (the 10,001st) is also deleted and removed from the list, so the reported
        // count stays at 10,000.
        void OnAddRhinoObject(object? _, RhinoObjectEventArgs e)
        {
            if (limitExceeded)
            {
                doc.Objects.Delete(e.ObjectId, true);
                return;
            }

            addedDuringExecution.Add(e.ObjectId);
            if (addedDuringExecution.Count <= maxCreatedObjectsPerExecution)
                return;

            limitExceeded = true;
            ShouldCancel = true;
            doc.Objects.Delete(e.ObjectId, true);
            addedDuringExecution.RemoveAt(addedDuringExecution.Count - 1);
        }

        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;

        // The whole run forms one undo step; a serial of 0 is not ended.
        var undoRecord = doc.BeginUndoRecord("Almetec Step");

        // Script console output is captured here and the original writer is restored in the
        // finally block.
        var originalOut = Console.Out;
        using var stdout = new StringWriter();
        Console.SetOut(stdout);

        string? executionError = null;
        var executed = false;

        try
        {
            CollectibleScriptAssemblyRunner.Run(assemblyBytes, doc);
            executed = true;
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // For a wrapped script exception only the inner type name and message are reported,
            // not the whole stack.
            executionError = $"{tie.InnerException.GetType().Name}: {tie.InnerException.Message}";
        }
        catch (Exception ex)
        {
            executionError = ex.ToString();
        }
        finally
        {
            Console.SetOut(originalOut);
            // Handlers are detached whether or not the script threw, so later document events are
            // not counted for this run.
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
            RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
            ShouldCancel = false;
        }

        if (undoRecord != 0)
            doc.EndUndoRecord(undoRecord);

        var afterIds = CaptureObjectIds(doc);
        // These are set differences, so an object added and then deleted within the run appears in
        // neither list.
        var createdIds = afterIds.Except(beforeIds).ToList();
        var deletedIds = beforeIds.Except(afterIds).ToList();
        
        // ExecutionDiffReporter chooses which tracked ids are reported as modified, given the
        // created, deleted and timeline-stamped sets.
        var reportedModifiedIds = ExecutionDiffReporter.ComputeReportedModified(
            modifiedObjects,
            createdIds.ToHashSet(),
            deletedIds.ToHashSet(),
            timelineStampedObjects).ToList();

        var capturedConsoleOutput = stdout.ToString();
        var consoleOutputOrNull = string.IsNullOrEmpty(capturedConsoleOutput) ? null : capturedConsoleOutput;

        // The limit is checked before the script outcome, so an over-limit run reports the limit
        // even if the script also threw.
        if (limitExceeded)
        {
            // Only created objects are removed; edits to objects that already existed, and
            // deletions of them, are left in place.
            if (createdIds.Count > 0)
                RollbackObjects(doc, createdIds);

            return CodeExecutionResult.Failed(
                $"Object creation limit exceeded: created {addedDuringExecution.Count} objects " +
                $"(limit: {maxCreatedObjectsPerExecution}). " +
                "All created objects have been rolled back. Split into multiple steps instead.",
                ExecutionErrorType.Runtime,
                consoleOutputOrNull);
        }

        if (!executed)
        {
            if (createdIds.Count > 0)
                RollbackObjects(doc, createdIds);

            return CodeExecutionResult.Failed(
                executionError ?? "Unknown error",
                ExecutionErrorType.Runtime,
                consoleOutputOrNull);
        }

        var createdInfos = GetObjectInfos(doc, createdIds);
        var modifiedInfos = GetObjectInfos(doc, reportedModifiedIds);
        // Deleted objects are no longer in the document, so only their ids can be reported.
        var deletedInfos = deletedIds.Select(g => new ObjectInfo { Id = g.ToString() }).ToList();

        return CodeExecutionResult.Succeeded(consoleOutputOrNull, createdInfos, modifiedInfos, deletedInfos);
    }

    private static void AttachTimedOutExecutionRecovery(
        Task<CodeExecutionResult> executionTask,
        TimedOutExecutionTrackingHandle timeoutTracking,
        long executionId)
    {
        // The discarded task lets the timed-out run finish in the background while ExecuteAsync
        // has already returned Timeout.
        _ = RecoverTimedOutExecutionAsync(executionTask, timeoutTracking, executionId);
    }

    private static async Task RecoverTimedOutExecutionAsync(
        Task<CodeExecutionResult> executionTask,
        TimedOutExecutionTrackingHandle timeoutTracking,
        long executionId)
    {
        try
        {
            var result = await executionTask.ConfigureAwait(false);
            timeoutTracking.Complete(result);
            // The message is logged only when this call actually released the gate.
            if (CompleteExecutionGate(executionId))
                RhinoApp.WriteLine("Almetec: Timed-out execution finished; execution gate recovered.");
        }
        catch (Exception ex)
        {
            var result = CodeExecutionResult.Failed(ex.ToString());
            timeoutTracking.Complete(result);
            if (CompleteExecutionGate(executionId))
                RhinoApp.WriteLine("Almetec: Timed-out execution failed; execution gate recovered.");
        }
    }

    private static CodeExecutionResult CompleteExecution(
        TimedOutExecutionTrackingHandle timeoutTracking,
        CodeExecutionResult result,
        long executionId)
    {
        timeoutTracking.Complete(result);
        CompleteExecutionGate(executionId);
        return result;
    }

    private static bool CompleteExecutionGate(long executionId)
    {
        var completed = ExecutionState.Complete(executionId);
        // The cancel flag is cleared only when the tracker reports the gate as released.
        if (completed)
            ShouldCancel = false;
        return completed;
    }

    private static HashSet<Guid> CaptureObjectIds(RhinoDoc doc)
    {
        var ids = new HashSet<Guid>();
        foreach (var obj in doc.Objects)
        {
            ids.Add(obj.Id);
        }
        return ids;
    }

    private static List<ObjectInfo> GetObjectInfos(RhinoDoc doc, List<Guid> guids)
    {
        var result = new List<ObjectInfo>();
        foreach (var guid in guids)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj is null)
            {
                // An id the document cannot find is still reported, with no name, layer or type.
                result.Add(new ObjectInfo { Id = guid.ToString() });
                continue;
            }

            // The layer lookup may be null, which leaves Layer null.
            var layer = doc.Layers[obj.Attributes.LayerIndex];
            result.Add(new ObjectInfo
            {
                Id = guid.ToString(),
                Name = string.IsNullOrEmpty(obj.Name) ? null : obj.Name,
                Layer = layer?.FullPath,
                ObjectType = obj.Geometry?.ObjectType.ToString()
            });
        }
        return result;
    }

    private static void RollbackObjects(RhinoDoc doc, List<Guid> guids)
    {
        foreach (var guid in guids)
        {
            doc.Objects.Delete(guid, quiet: true);
        }
        // One redraw after all deletions, not one per object.
        doc.Views.Redraw();
        RhinoApp.WriteLine($"Almetec: Auto-rollback - deleted {guids.Count} object(s) from failed step.");
    }
}
