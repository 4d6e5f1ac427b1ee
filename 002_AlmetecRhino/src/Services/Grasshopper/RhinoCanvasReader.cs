/*
 * Builds a normalized graph snapshot of the active Grasshopper canvas. Each component and
 * standalone parameter becomes a node with a short sequential id, and each wire between indexed
 * parameters becomes an edge. Reading happens on Rhino's UI thread and is marshalled there when
 * the caller is elsewhere. A first pass assigns node ids and records each parameter's port in an
 * identity-keyed index. A second pass resolves both ends of every wire through that index, so
 * edges can only be collected after all nodes are indexed. Values from sliders, panels, toggles
 * and unwired number parameters are captured as JSON literals.
 */
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Execution;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class RhinoCanvasReader : ICanvasReader
{
    public Task<CanvasSnapshot> ReadActiveCanvasAsync(CancellationToken ct = default)
    {
        // On the UI thread already, the read runs synchronously and the cancellation token is
        // never consulted.
        if (!global::Rhino.RhinoApp.InvokeRequired)
        {
            return Task.FromResult(Read());
        }

        // From another thread the read is queued to the UI thread, and the task completes only
        // when that delegate runs. Exceptions are routed into the task so the caller sees them
        // instead of the UI thread.
        var tcs = new TaskCompletionSource<CanvasSnapshot>();
        global::Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                tcs.TrySetResult(Read());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static CanvasSnapshot Read()
    {
        // With no active canvas or document, the result is an empty snapshot, not an error.
        var document = Instances.ActiveCanvas?.Document;
        if (document is null)
        {
            return new CanvasSnapshot();
        }

        // Only components and parameters are kept. Wires to or from any other object type produce
        // no edge, because those ends never enter the port index.
        var objects = document.Objects
            .Where(o => o is IGH_Component or IGH_Param)
            .ToList();

        var nodes = new List<NormalizedNode>(objects.Count);
        var instances = new Dictionary<string, string>(objects.Count);
        // The index is keyed by object identity, so each parameter instance maps to exactly one
        // port.
        var paramIndex = new Dictionary<IGH_Param, PortRef>(ReferenceEqualityComparer.Instance);

        var counter = 0;
        foreach (var obj in objects)
        {
            // Ids are positional ("n0", "n1", …) and follow document order, so they can differ
            // between reads. The instances map ties each id back to the object's InstanceGuid.
            var nodeId = $"n{counter++}";
            instances[nodeId] = obj.InstanceGuid.ToString();
            nodes.Add(BuildNode(nodeId, obj));
            IndexParameters(obj, nodeId, paramIndex);
        }

        // This pass runs after every parameter is indexed, so a wire can point to an object that
        // appears later in the list.
        var edges = new List<GraphEdge>();
        foreach (var obj in objects)
        {
            CollectEdges(obj, paramIndex, edges);
        }

        return new CanvasSnapshot
        {
            Graph = new NormalizedGraph
            {
                Nodes = nodes,
                Edges = edges
            },
            Instances = instances
        };
    }

    private static NormalizedNode BuildNode(string id, IGH_DocumentObject obj)
    {
        // Objects without attributes are placed at (0, 0).
        var pivot = obj.Attributes?.Pivot ?? System.Drawing.PointF.Empty;
        var literal = ReadLiteral(obj);

        return new NormalizedNode
        {
            Id = id,
            ComponentGuid = obj.ComponentGuid.ToString(),
            Component = obj.Name,
            Kind = InferKind(obj),
            Value = literal.Value,
            Min = literal.Min,
            Max = literal.Max,
            Position = new List<double> { pivot.X, pivot.Y }
        };
    }

    /// <summary>
    /// Arms are tested top-down. A number parameter counts as Persistent only when it holds stored
    /// data and has no incoming wires, which is the same test ReadLiteral uses, so a node's kind
    /// and its value agree.
    /// </summary>
    private static GraphNodeKind InferKind(IGH_DocumentObject obj) => obj switch
    {
        GH_NumberSlider => GraphNodeKind.Slider,
        GH_Panel => GraphNodeKind.Panel,
        GH_BooleanToggle => GraphNodeKind.Toggle,
        Param_Number { PersistentData: { IsEmpty: false } } p when p.SourceCount == 0 => GraphNodeKind.Persistent,
        _ => GraphNodeKind.Component
    };

    /// <summary>
    /// Slider values and bounds are cast to double. A null panel text becomes an empty string.
    /// Every unmatched object gets a literal whose three fields are all null.
    /// </summary>
    private static NodeLiteral ReadLiteral(IGH_DocumentObject obj) => obj switch
    {
        GH_NumberSlider slider => new NodeLiteral(ToElement((double)slider.Slider.Value),
            (double)slider.Slider.Minimum, (double)slider.Slider.Maximum),
        GH_Panel panel => new NodeLiteral(ToElement(panel.UserText ?? string.Empty), null, null),
        GH_BooleanToggle toggle => new NodeLiteral(ToElement(toggle.Value), null, null),
        Param_Number { PersistentData: { IsEmpty: false } } param when param.SourceCount == 0 =>
            new NodeLiteral(ToElement(FirstPersistentNumber(param)), null, null),
        _ => new NodeLiteral(null, null, null)
    };

    private static void IndexParameters(IGH_DocumentObject obj, string nodeId, Dictionary<IGH_Param, PortRef> paramIndex)
    {
        switch (obj)
        {
            // Inputs and outputs are numbered separately, so input 0 and output 0 of one component
            // can carry the same index token.
            case IGH_Component component:
                IndexSide(component.Params.Input, nodeId, paramIndex);
                IndexSide(component.Params.Output, nodeId, paramIndex);
                break;
            case IGH_Param param:
                // A standalone parameter is its own single port: its name if non-empty, otherwise
                // index 0.
                paramIndex[param] = new PortRef(nodeId, PortToken(param, 0, isUnique: true));
                break;
        }
    }

    private static void IndexSide(IList<IGH_Param> side, string nodeId, Dictionary<IGH_Param, PortRef> paramIndex)
    {
        for (var i = 0; i < side.Count; i++)
        {
            var param = side[i];
            // A port is named only if its name is non-empty and unique on its side, compared
            // case-insensitively. For example, inputs "A" and "a" both fall back to their indices
            // 0 and 1.
            var isUnique = !string.IsNullOrEmpty(param.Name) &&
                           side.Count(p => string.Equals(p.Name, param.Name, StringComparison.OrdinalIgnoreCase)) == 1;

            paramIndex[param] = new PortRef(nodeId, PortToken(param, i, isUnique));
        }
    }

    /// <summary>
    /// The token is a JSON string for named ports and a JSON number for indexed ones.
    /// </summary>
    private static JsonElement PortToken(IGH_Param param, int index, bool isUnique) =>
        isUnique && !string.IsNullOrEmpty(param.Name)
            ? ToElement(param.Name)
            : ToElement(index);

    private static void CollectEdges(IGH_DocumentObject obj,
        Dictionary<IGH_Param, PortRef> paramIndex,
        List<GraphEdge> edges)
    {
        // Only receiving parameters are walked, and outputs are reached as their sources. As a
        // result, each wire is recorded once, from its downstream end.
        IEnumerable<IGH_Param> inputParams = obj switch
        {
            IGH_Component component => component.Params.Input.AsEnumerable(),
            IGH_Param param => [param],
            _ => []
        };

        foreach (var target in inputParams)
        {
            // A target missing from the index has no node, so its wires are skipped.
            if (!paramIndex.TryGetValue(target, out var to))
            {
                continue;
            }

            foreach (var source in target.Sources)
            {
                // A source outside the index is skipped, so every edge refers to known nodes on
                // both ends.
                if (!paramIndex.TryGetValue(source, out var from))
                {
                    continue;
                }

                edges.Add(new GraphEdge
                {
                    From = MakeEndpoint(from),
                    To = MakeEndpoint(to)
                });
            }
        }
    }

    private static double FirstPersistentNumber(Param_Number param)
    {
        // AllData(true) flattens all branches while skipping nulls, and the first GH_Number found
        // becomes the value.
        return param.PersistentData.AllData(true).OfType<GH_Number>().First().Value;
    }

    private static EdgeEndpoint MakeEndpoint(PortRef port) =>
        new() { Node = port.NodeId, Port = port.Port };

    private static JsonElement ToElement(double value) =>
        JsonSerializer.SerializeToElement(value);

    private static JsonElement ToElement(int value) =>
        JsonSerializer.SerializeToElement(value);

    private static JsonElement ToElement(string value) =>
        JsonSerializer.SerializeToElement(value);

    private static JsonElement ToElement(bool value) =>
        JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Pairs a node id with its port token, either a name or an index.
    /// </summary>
    private readonly record struct PortRef(string NodeId, JsonElement Port);

    /// <summary>
    /// A null Value, Min or Max means that the node carries no such literal.
    /// </summary>
    private readonly record struct NodeLiteral(JsonElement? Value, double? Min, double? Max);
}
