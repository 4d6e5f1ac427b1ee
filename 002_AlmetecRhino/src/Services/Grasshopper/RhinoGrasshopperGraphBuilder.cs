/*
 * Replays a `NormalizedGraph` into the active canvas's Grasshopper document in three passes:
 * create every node, connect the edges, then apply literal values. It then solves silently, marks
 * the document modified and redraws. Created objects are kept in a map from graph node ID to
 * instance and also in an `added` list that `InstantiateNode` fills, so a failure can remove
 * everything already placed. `Build` rolls back and returns a failure when any pass throws, and
 * `SafeBuild` turns any remaining exception into a failed result. `BuildAsync` builds inline on
 * the UI thread and otherwise queues the build onto it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Execution;
using IImageServices = Almetec.Core.Services.IImageServices;

namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Builds a <see cref="NormalizedGraph"/> into the active Grasshopper canvas as
/// <see cref="IGH_DocumentObject"/> instances, wires them, pushes literal values,
/// and optionally attaches images to the build result.
/// </summary>
public sealed class RhinoGrasshopperGraphBuilder : IGrasshopperGraphBuilder
{
    private readonly IImageServices? _imageServices;

    public RhinoGrasshopperGraphBuilder(IImageServices? imageServices = null)
    {
        _imageServices = imageServices;
    }

    public Task<GraphBuildResult> BuildAsync(NormalizedGraph graph, CancellationToken ct = default)
    {
        if (!RhinoApp.InvokeRequired)
        {
            // Already on the UI thread, so the build runs synchronously and an already-completed
            // task is returned.
            return Task.FromResult(SafeBuild(graph));
        }

        var tcs = new TaskCompletionSource<GraphBuildResult>();
        // `SafeBuild` catches exceptions, so once the queued call runs, the task completes with a
        // result instead of faulting.
        RhinoApp.InvokeOnUiThread(new Action(() => tcs.TrySetResult(SafeBuild(graph))));
        return tcs.Task;
    }

    private GraphBuildResult SafeBuild(NormalizedGraph graph)
    {
        try
        {
            return Build(graph);
        }
        catch (Exception ex)
        {
            // Catches what `Build`'s own handler cannot, such as a failure while the rollback is
            // running.
            return GraphBuildResult.Failed($"Grasshopper replay failed: {ex.Message}");
        }
    }

    private GraphBuildResult Build(NormalizedGraph graph)
    {
        // Only the canvas document is used; unlike the document runtime, this does not fall back
        // to `Instances.ActiveDocument`.
        var document = Instances.ActiveCanvas?.Document;
        if (document is null)
        {
            return GraphBuildResult.Failed(
                "No active Grasshopper document. Open a Grasshopper definition before generating one.");
        }

        var added = new List<IGH_DocumentObject>();
        try
        {
            var instancesById = CreateNodes(graph, document, added);
            // Edges are wired only after every node exists, so an edge may refer to a node that
            // appears later in the node list.
            WireEdges(graph, instancesById);
            ApplyValues(graph, instancesById);

            document.NewSolution(false, GH_SolutionMode.Silent);
            document.Modified();
            RhinoGrasshopperReplayOps.RedrawAll();

            // The result maps each graph node ID to the string form of its Grasshopper
            // `InstanceGuid`.
            var nodeIds = instancesById.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.InstanceGuid.ToString());
            var solveState = RhinoGrasshopperReplayOps.CollectSolveState(instancesById);
            var result = GraphBuildResult.Succeeded(nodeIds, solveState);
            RhinoGrasshopperReplayOps.AttachImages(_imageServices, result);
            return result;
        }
        catch (Exception ex)
        {
            // Removes only the objects recorded in `added`; wiring and values set on them go away
            // along with them.
            Rollback(document, added);
            return GraphBuildResult.Failed(ex.Message);
        }
    }

    private static Dictionary<string, IGH_DocumentObject> CreateNodes(
        NormalizedGraph graph,
        GH_Document document,
        List<IGH_DocumentObject> added)
    {
        var map = new Dictionary<string, IGH_DocumentObject>(graph.Nodes.Count);
        foreach (var node in graph.Nodes)
        {
            // A repeated ID throws before a second object is created, and nodes made earlier are
            // removed by the rollback in `Build`.
            if (map.ContainsKey(node.Id))
            {
                throw new InvalidOperationException($"Duplicate node id '{node.Id}' in graph.");
            }
            map[node.Id] = RhinoGrasshopperReplayOps.InstantiateNode(node, document, added);
        }
        return map;
    }

    private static void WireEdges(NormalizedGraph graph, Dictionary<string, IGH_DocumentObject> instancesById)
    {
        foreach (var edge in graph.Edges)
        {
            var source = Lookup(edge.From.Node, instancesById);
            var from = RhinoGrasshopperReplayOps.ResolveOutput(edge.From, source);
            var target = Lookup(edge.To.Node, instancesById);
            var to = RhinoGrasshopperReplayOps.ResolveInput(edge.To, target);
            // Connects the resolved output parameter as a source of the resolved input.
            to.AddSource(from);
        }
    }

    private static void ApplyValues(NormalizedGraph graph, Dictionary<string, IGH_DocumentObject> instancesById)
    {
        foreach (var node in graph.Nodes)
        {
            var instance = instancesById[node.Id];
            RhinoGrasshopperReplayOps.ApplyNodeValue(node, instance);
        }
    }

    private static IGH_DocumentObject Lookup(string nodeId, Dictionary<string, IGH_DocumentObject> instancesById)
    {
        if (!instancesById.TryGetValue(nodeId, out var obj))
        {
            throw new InvalidOperationException($"Edge references unknown node '{nodeId}'.");
        }
        return obj;
    }

    private static void Rollback(GH_Document document, List<IGH_DocumentObject> added)
    {
        // Removes every recorded object, then redraws once at the end.
        foreach (var obj in added)
        {
            document.RemoveObject(obj, false);
        }
        RhinoGrasshopperReplayOps.RedrawAll();
    }
}
