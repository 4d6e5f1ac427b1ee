/*
 * Applies an agent's graph diff to the open Grasshopper document as one all-or-nothing edit.
 * ApplyDiffAsync moves the work onto the UI thread, and Apply runs the steps in a fixed order:
 * shift new node positions, add nodes, update values, add edges, remove edges, then remove nodes.
 * Each mutating step pushes its inverse onto a shared undo stack, so any exception unwinds every
 * completed change in reverse order. On success the document is solved silently and redrawn. The
 * result maps diff node ids to the new InstanceGuids and carries solve state for the new nodes and
 * for the surviving pre-existing nodes the edit touched.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Grasshopper;
using GhDoc = Grasshopper.Kernel.GH_Document;
using GhKernel = Grasshopper.Kernel;

namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Applies a <see cref="NormalizedGraphDiff"/> to the active Grasshopper canvas. All
/// Grasshopper / Rhino calls run on the UI thread. An agent edit is incremental: new nodes are
/// shifted right of the existing graph, only the requested values change, and existing nodes are
/// addressed by the InstanceGuid the canvas snapshot returned.
/// </summary>
public sealed class RhinoGrasshopperGraphEditor : IGrasshopperGraphEditor
{
    /// <summary>
    /// Passed to AttachImages after a successful edit; null is accepted and handed on as is.
    /// </summary>
    private readonly IImageServices? _imageServices;

    public RhinoGrasshopperGraphEditor(IImageServices? imageServices = null)
    {
        _imageServices = imageServices;
    }

    public Task<GraphBuildResult> ApplyDiffAsync(NormalizedGraphDiff diff, CancellationToken ct = default)
    {
        // Already on the UI thread: runs synchronously and returns a completed task.
        if (!RhinoApp.InvokeRequired)
            return Task.FromResult(SafeApply(diff));

        var tcs = new TaskCompletionSource<GraphBuildResult>();
        // Otherwise the task completes when the queued lambda runs. SafeApply turns exceptions
        // into a failed result, so the completion source always gets a result, never an exception.
        RhinoApp.InvokeOnUiThread(() => tcs.TrySetResult(SafeApply(diff)));
        return tcs.Task;
    }

    private GraphBuildResult SafeApply(NormalizedGraphDiff diff)
    {
        try { return Apply(diff); }
        catch (Exception ex)
        {
            // Last guard for errors that escape Apply's own handling, such as a redraw failing in
            // its catch path.
            return GraphBuildResult.Failed("Grasshopper edit failed: " + ex.Message);
        }
    }

    private GraphBuildResult Apply(NormalizedGraphDiff diff)
    {
        // Either a missing canvas or a canvas without a document ends here, before anything is
        // changed.
        var document = Instances.ActiveCanvas?.Document;
        if (document is null)
            return GraphBuildResult.Failed("No active Grasshopper document. Open a Grasshopper definition before editing one.");

        // LIFO order matters. If node A was added and then a wire into A, rollback removes the
        // wire first and A second.
        var undo = new Stack<Action>();
        // Keyed by the diff-local node id, not by a canvas guid.
        var newById = new Dictionary<string, IGH_DocumentObject>(diff.AddNodes.Count);
        // Keyed by Guid.ToString() of the InstanceGuid, so every spelling of the same guid lands
        // in one entry.
        var touchedExisting = new Dictionary<string, IGH_DocumentObject>();

        try
        {
            // Rewrites the pivots inside diff.AddNodes, so the caller's diff is changed and the
            // nodes are created at the shifted positions.
            OffsetNewNodesAwayFromExisting(diff, document);

            // Nodes are added before edges so that edges can name new nodes by diff id.
            AddNodes(diff, document, newById, undo);
            UpdateNodes(diff, document, touchedExisting, undo);
            AddEdges(diff, document, newById, touchedExisting, undo);
            // Edges are removed before nodes so that their endpoints can still be found on the
            // canvas.
            RemoveEdges(diff, document, touchedExisting, undo);
            RemoveNodes(diff, document, undo);

            // Solves with expireAllObjects false, so only expired objects recompute, and in Silent
            // mode.
            document.NewSolution(false, GhKernel.GH_SolutionMode.Silent);
            document.Modified();
            RhinoGrasshopperReplayOps.RedrawAll();

            var result = GraphBuildResult.Succeeded(
                newById.ToDictionary(kv => kv.Key, kv => kv.Value.InstanceGuid.ToString()),
                RhinoGrasshopperReplayOps.CollectSolveState(SolveTargets(diff, newById, touchedExisting)));
            RhinoGrasshopperReplayOps.AttachImages(_imageServices, result);
            return result;
        }
        catch (Exception ex)
        {
            // Some changes may already have been applied, so they are undone before the failure is
            // reported.
            var rolledBack = Rollback(undo);
            RhinoGrasshopperReplayOps.RedrawAll();
            var message = ex.Message;
            if (!rolledBack)
                message += " (WARNING: rollback was incomplete — the canvas may need manual cleanup.)";
            return GraphBuildResult.Failed(message);
        }
    }

    /// <summary>
    /// Solve targets: the touched pre-existing nodes minus those the edit deletes, plus the new nodes.
    /// </summary>
    private static Dictionary<string, IGH_DocumentObject> SolveTargets(
        NormalizedGraphDiff diff,
        IReadOnlyDictionary<string, IGH_DocumentObject> newById,
        IReadOnlyDictionary<string, IGH_DocumentObject> touchedExisting)
    {
        // Parsing normalises formats (braces, case), so entries compare equal to Track's keys.
        // Unparseable entries are skipped here; RemoveNodes would already have thrown on them.
        var removedGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var guid in diff.RemoveNodes)
            if (Guid.TryParse(guid, out var parsed))
                removedGuids.Add(parsed.ToString());

        // New nodes are keyed by diff id and pre-existing ones by guid string.
        var targets = new Dictionary<string, IGH_DocumentObject>(newById);
        foreach (var (key, obj) in touchedExisting)
            if (!removedGuids.Contains(key))
                targets[key] = obj;
        return targets;
    }

    /// <summary>
    /// Shift the whole added group relative to the existing canvas content, keeping its internal
    /// positions.
    /// </summary>
    private static void OffsetNewNodesAwayFromExisting(NormalizedGraphDiff diff, GhDoc document)
    {
        // Nothing to place, so the canvas is not scanned.
        if (diff.AddNodes.Count == 0)
            return;

        var existingCenters = new List<(double X, double Y)>();
        foreach (var obj in document.Objects)
        {
            // Only components and parameters set the existing extent; other document objects are
            // ignored.
            if (obj is not (GhKernel.IGH_Component or GhKernel.IGH_Param)) continue;
            if (obj.Attributes is not { } attributes) continue;
            var right = GrasshopperLayoutOffset.ExistingRightX(attributes.Pivot.X, attributes.Bounds.Right);
            existingCenters.Add((right, attributes.Pivot.Y));
        }
        var addCenters = diff.AddNodes.Select(node => (node.PivotX, node.PivotY)).ToList();
        // The single offset pair is applied to every added node, so the group keeps its internal
        // layout.
        var (offsetX, offsetY) = GrasshopperLayoutOffset.Compute(existingCenters, addCenters);

        GrasshopperLayoutOffset.Apply(diff.AddNodes, offsetX, offsetY);
    }

    private static void AddNodes(
        NormalizedGraphDiff diff,
        GhDoc document,
        IDictionary<string, IGH_DocumentObject> newById,
        Stack<Action> undo)
    {
        // Passed to each instantiation so that it sees the nodes already created from this diff.
        var placed = new List<IGH_DocumentObject>();
        foreach (var node in diff.AddNodes)
        {
            // A duplicate throws after earlier nodes were created. Their undo entries remove them
            // again.
            if (newById.ContainsKey(node.Id))
                throw new InvalidOperationException($"Duplicate new node id '{node.Id}' in diff.");
            var instance = RhinoGrasshopperReplayOps.InstantiateNode(node, document, placed);
            // The undo entry is pushed right after creation, so a failure later in the loop still
            // removes this node.
            undo.Push(() => document.RemoveObject(instance, false));
            newById[node.Id] = instance;
        }

        // Values are set in a second pass once all new nodes exist. This pass pushes no undo
        // entries, because rollback deletes the nodes themselves.
        foreach (var node in diff.AddNodes)
            RhinoGrasshopperReplayOps.ApplyNodeValue(node, newById[node.Id]);
    }

    private static void UpdateNodes(
        NormalizedGraphDiff diff,
        GhDoc document,
        IDictionary<string, IGH_DocumentObject> touchedExisting,
        Stack<Action> undo)
    {
        foreach (var update in diff.UpdateNodes)
        {
            // An unknown or malformed guid throws here, which triggers rollback.
            var obj = FindExisting(update.InstanceGuid, document);
            Track(touchedExisting, obj);
            // The snapshot is taken before the change, so undo restores the prior value.
            undo.Push(ValueSnapshot.Capture(obj));
            RhinoGrasshopperReplayOps.ApplyValueUpdate(update, obj);
        }
    }

    private static void AddEdges(
        NormalizedGraphDiff diff,
        GhDoc document,
        IReadOnlyDictionary<string, IGH_DocumentObject> newById,
        IDictionary<string, IGH_DocumentObject> touchedExisting,
        Stack<Action> undo)
    {
        foreach (var edge in diff.AddEdges)
        {
            // An endpoint may be a new node's diff id or an existing InstanceGuid. Diff ids are
            // checked first.
            var sourceObj = ResolveNode(edge.From.Node, newById, document);
            var targetObj = ResolveNode(edge.To.Node, newById, document);
            // Only pre-existing endpoints are tracked; new nodes already reach the result through
            // newById.
            TrackIfExisting(touchedExisting, edge.From.Node, newById, sourceObj);
            TrackIfExisting(touchedExisting, edge.To.Node, newById, targetObj);
            var source = RhinoGrasshopperReplayOps.ResolveOutput(edge.From, sourceObj);
            var target = RhinoGrasshopperReplayOps.ResolveInput(edge.To, targetObj);

            // Matched by reference. No undo entry is pushed, so rollback never cuts a wire that
            // existed before the edit.
            if (target.Sources.Any(s => ReferenceEquals(s, source)))
                continue; // already wired, leave untouched

            target.AddSource(source);
            // Removing the added source restores exactly the pre-edit wiring.
            undo.Push(() => target.RemoveSource(source));
        }
    }

    private static void RemoveEdges(
        NormalizedGraphDiff diff,
        GhDoc document,
        IDictionary<string, IGH_DocumentObject> touchedExisting,
        Stack<Action> undo)
    {
        foreach (var edge in diff.RemoveEdges)
        {
            // Removed edges must join existing objects. A new node's diff id fails here unless it
            // parses as a live guid.
            var sourceObj = FindExisting(edge.From.Node, document);
            var targetObj = FindExisting(edge.To.Node, document);
            Track(touchedExisting, sourceObj);
            Track(touchedExisting, targetObj);
            var source = RhinoGrasshopperReplayOps.ResolveOutput(edge.From, sourceObj);
            var target = RhinoGrasshopperReplayOps.ResolveInput(edge.To, targetObj);

            // No undo entry is pushed, so rollback never adds a wire that was absent.
            if (!target.Sources.Any(s => ReferenceEquals(s, source)))
                continue; // nothing to remove

            target.RemoveSource(source);
            // Rollback re-adds the wire that was cut.
            undo.Push(() => target.AddSource(source));
        }
    }

    private static void RemoveNodes(NormalizedGraphDiff diff, GhDoc document, Stack<Action> undo)
    {
        if (diff.RemoveNodes.Count == 0)
            return;

        // ToList resolves every guid before any deletion, so a bad guid throws with nothing
        // removed in this step. DistinctBy removes a node listed twice, for example in two
        // spellings, only once.
        foreach (var obj in diff.RemoveNodes
            .Select(guid => FindExisting(guid, document))
            .DistinctBy(obj => obj.InstanceGuid)
            .ToList())
        {
            // Wiring is captured while the object is still connected, so rollback can reconnect it
            // after re-adding it.
            var wiring = WiringSnapshot.Capture(obj);
            document.RemoveObject(obj, false);
            undo.Push(() =>
            {
                // The object is re-added before its wiring is restored, so the restored wires have
                // a node on the canvas to attach to.
                document.AddObject(obj, false, -1);
                wiring.Restore();
            });
        }
    }

    /// <summary>Undo failures must not mask the original error. Returns whether everything rolled back.</summary>
    private static bool Rollback(Stack<Action> undo)
    {
        var clean = true;
        // Keeps popping after a failing action, so the remaining undo steps still run.
        while (undo.Count > 0)
        {
            try { undo.Pop()(); }
            catch { clean = false; }
        }
        return clean;
    }

    /// <summary>All touched pre-existing objects, for the solve-state collection.</summary>
    private static void Track(IDictionary<string, IGH_DocumentObject> touched, IGH_DocumentObject obj)
        => touched[obj.InstanceGuid.ToString()] = obj;

    private static void TrackIfExisting(
        IDictionary<string, IGH_DocumentObject> touched,
        string node,
        IReadOnlyDictionary<string, IGH_DocumentObject> newById,
        IGH_DocumentObject obj)
    {
        // Any name that is not a diff id of a new node is treated as existing.
        if (!newById.ContainsKey(node))
            Track(touched, obj);
    }

    /// <summary>
    /// Diff ids take precedence over guids of the same text.
    /// </summary>
    private static IGH_DocumentObject ResolveNode(
        string node,
        IReadOnlyDictionary<string, IGH_DocumentObject> newById,
        GhDoc document)
        => newById.TryGetValue(node, out var created) ? created : FindExisting(node, document);

    private static IGH_DocumentObject FindExisting(string instanceGuid, GhDoc document)
    {
        if (!Guid.TryParse(instanceGuid, out var guid) || guid == Guid.Empty)
            throw new InvalidOperationException(
                $"'{instanceGuid}' is not a valid InstanceGuid. Reference existing nodes by the instanceGuid that read_grasshopper_canvas returned.");
        // Only top-level objects are searched. A miss throws instead of returning null.
        return document.FindObject(guid, topLevelOnly: true)
            ?? throw new InvalidOperationException(
                $"No object with InstanceGuid '{instanceGuid}' on the canvas. It may have been deleted — re-read the canvas before editing.");
    }
}
