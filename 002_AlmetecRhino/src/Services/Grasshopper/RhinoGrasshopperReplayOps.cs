using System.Drawing;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// The Grasshopper steps of a replay: instantiate normalized nodes, apply their values and
/// value updates, resolve wire endpoints to ports, and collect per-node solve state after
/// the document solves.
///
/// Value application and value updates do NOT recompute a node or schedule a document solution.
/// A panel's value is seeded into the panel through
/// <see cref="GrasshopperPanelText.SeedWithoutRecompute"/>.
/// </summary>
internal static class RhinoGrasshopperReplayOps
{
    // --------------------------------------------------------- instantiate & wire

    /// <summary>
    /// Emits the Grasshopper object of one normalized node (by component guid, or by the first
    /// non-obsolete installed type with the node's component name), gives the object its attributes,
    /// pins its canvas position to the node's pivot, adds it to <paramref name="document"/>,
    /// and records it in <paramref name="added"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Neither the component guid nor the component name names an installed object.
    /// </exception>
    public static IGH_DocumentObject InstantiateNode(NormalizedNode node, GH_Document document, List<IGH_DocumentObject> added)
    {
        var obj = EmitNodeObject(node);

        // Attributes must exist before the pivot can be set; the null check below still guards
        // objects that create none.
        obj.CreateAttributes();

        if (obj.Attributes is not null)
            obj.Attributes.Pivot = new PointF((float)node.PivotX, (float)node.PivotY);

        // Passing false adds the object without triggering an update, so nothing solves until the
        // caller schedules it.
        document.AddObject(obj, false);
        // Recording after AddObject means the list only holds objects that are actually in the
        // document.
        added.Add(obj);
        return obj;
    }

    /// <summary>The node's Grasshopper object, instantiated by component guid or by plain
    /// component name (the first non-obsolete installed type).</summary>
    private static IGH_DocumentObject EmitNodeObject(NormalizedNode node)
    {
        IGH_DocumentObject? obj = null;
        if (Guid.TryParse(node.ComponentGuid, out var guid) && guid != Guid.Empty)
        {
            // A parseable, non-empty guid always wins over the name; an unknown guid fails here
            // rather than falling back to the name.
            obj = Instances.ComponentServer.EmitObject(guid)
                ?? throw new InvalidOperationException($"Node '{node.Id}': no Grasshopper object found for componentGuid '{node.ComponentGuid}'.");
        }
        else if (!string.IsNullOrWhiteSpace(node.Component))
        {
            // Ordering by guid makes the pick deterministic when several non-obsolete types share
            // a name, so the same node emits the same type on every replay.
            var proxy = Instances.ComponentServer.ObjectProxies
                .Where(p => !p.Obsolete && string.Equals(p.Desc?.Name, node.Component, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Guid)
                .FirstOrDefault()
                ?? throw new InvalidOperationException(
                    $"Node '{node.Id}': no installed Grasshopper component is named '{node.Component}'. "
                    + "Use search_gh_components and the EXACT names it returns.");
            obj = proxy.CreateInstance()
                ?? throw new InvalidOperationException($"Node '{node.Id}': component '{node.Component}' could not be instantiated.");
        }
        else
        {
            throw new InvalidOperationException($"Node '{node.Id}' names neither a component nor a componentGuid.");
        }
        return obj;
    }

    /// <summary>Applies a normalized node's value: a slider to its min/max range and declared value;
    /// a panel to its text; a toggle to its boolean; a persistent number param to persistent data.
    /// Does NOT recompute the node or schedule a document solution.</summary>
    public static void ApplyNodeValue(NormalizedNode node, IGH_DocumentObject obj)
    {
        switch (node.Kind)
        {
            case GraphNodeKind.Slider:
                ApplySlider(Expect<GH_NumberSlider>(obj, node.Id, node.Kind, node.Component), node.Value, node.Min, node.Max, node.Id, node.Kind);
                break;
            case GraphNodeKind.Panel:
                var panel = Expect<GH_Panel>(obj, node.Id, node.Kind, node.Component);
                ApplyPanelNodeValue(node, new GhPanelTextTarget(panel));
                break;
            case GraphNodeKind.Toggle:
                Expect<GH_BooleanToggle>(obj, node.Id, node.Kind, node.Component).Value = RequireBool(node.Value, node.Id, node.Kind);
                break;
            case GraphNodeKind.Persistent:
                ApplyPersistent(Expect<Param_Number>(obj, node.Id, node.Kind, node.Component), node.Value, node.Id, node.Kind);
                break;
            // Other kinds carry nothing to apply.
            default:
                break;
        }
    }

    /// <summary>Seeds a panel with the string rendering of a node value, without a recompute.</summary>
    internal static void ApplyPanelNodeValue(NormalizedNode node, IGrasshopperPanelTextTarget panel)
    {
        GrasshopperPanelText.SeedWithoutRecompute(panel, AsString(node.Value));
    }

    /// <summary>Applies one normalized value UPDATE to a live object, in place. min/max re-range a
    /// slider (a min/max on any other kind is rejected); value re-declares a slider, panel, toggle
    /// or persistent number; a value on any other object is rejected. No recompute is scheduled.</summary>
    public static void ApplyValueUpdate(NormalizedNodeUpdate update, IGH_DocumentObject obj)
    {
        var id = update.InstanceGuid;
        // Checked before the type switch so a min/max on a panel, toggle or param fails even when
        // the update carries no value.
        if (obj is not GH_NumberSlider && (update.Min is not null || update.Max is not null))
            throw new InvalidOperationException(
                $"Cannot update node '{id}': min/max (slider range) applies only to a number slider, "
                + $"but the object is a {obj.GetType().Name}.");
        switch (obj)
        {
            case GH_NumberSlider slider:
                // Range is set before the value so a new value outside the old range is judged
                // against the new bounds.
                if (update.Min is { } min) slider.Slider.Minimum = (decimal)min;
                if (update.Max is { } max) slider.Slider.Maximum = (decimal)max;
                if (update.Value is { } sliderValue)
                    slider.SetSliderValue((decimal)RequireDoubleValue(sliderValue, id, "slider"));
                break;
            case GH_Panel panel:
                ApplyPanelValueUpdate(update, new GhPanelTextTarget(panel));
                break;
            case GH_BooleanToggle toggle:
                if (update.Value is { } toggleValue)
                    toggle.Value = RequireBoolValue(toggleValue, id, "toggle");
                break;
            case Param_Number param:
                if (update.Value is { } paramValue)
                {
                    // Clearing first leaves exactly one persistent number; Append alone would keep
                    // earlier values and grow the list.
                    param.PersistentData.Clear();
                    param.PersistentData.Append(new GH_Number(RequireDoubleValue(paramValue, id, "persistent")));
                }
                break;
            default:
                // Other objects accept an update only when it has no value, so an empty update on
                // them is a no-op.
                if (update.Value is not null)
                    throw new InvalidOperationException(
                        $"Cannot update value of node '{id}': {obj.GetType().Name} has no settable literal.");
                break;
        }
    }

    /// <summary>Seeds a panel with the string rendering of an update's value, if it carries one,
    /// without a recompute.</summary>
    internal static void ApplyPanelValueUpdate(NormalizedNodeUpdate update, IGrasshopperPanelTextTarget panel)
    {
        if (update.Value is { } value)
            GrasshopperPanelText.SeedWithoutRecompute(panel, AsString(value));
    }

    // --------------------------------------------------------------- wire endpoints

    /// <summary>Resolves a wire's SOURCE endpoint to the output port on a live object: any
    /// <see cref="IGH_Param"/> is its own output; a component resolves
    /// by port name / nickname / index (default the single output).</summary>
    public static IGH_Param ResolveOutput(EdgeEndpoint endpoint, IGH_DocumentObject obj)
    {
        // A parameter has one port serving as both its input and output, so the endpoint's port
        // name or index is ignored.
        if (obj is IGH_Param param) return param;
        if (obj is IGH_Component comp) return ResolvePort(comp.Params.Output, endpoint, endpoint.Node, "output");
        throw new InvalidOperationException($"Node '{endpoint.Node}' cannot act as a wire source (not a component or parameter).");
    }

    /// <summary>The input port on a live object: any <see cref="IGH_Param"/> is its own input;
    /// a component resolves by port name / nickname / index (default the single input).</summary>
    public static IGH_Param ResolveInput(EdgeEndpoint endpoint, IGH_DocumentObject obj)
    {
        if (obj is IGH_Param param) return param;
        if (obj is IGH_Component comp) return ResolvePort(comp.Params.Input, endpoint, endpoint.Node, "input");
        throw new InvalidOperationException($"Node '{endpoint.Node}' cannot act as a wire target (not a component or parameter).");
    }

    private static IGH_Param ResolvePort(List<IGH_Param> ports, EdgeEndpoint endpoint, string nodeId, string side)
    {
        if (ports.Count == 0)
            throw new InvalidOperationException($"Node '{nodeId}' has no {side} ports to wire.");

        // A port name takes precedence over an index; name matches are tried before nickname
        // matches, both case-insensitive.
        if (endpoint.PortName is { } name)
            return ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? ports.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Node '{nodeId}' has no {side} port named '{name}'.");

        if (endpoint.PortIndex is { } index)
        {
            // A negative or too-large index fails with the valid range, e.g. 3 ports gives "0..2".
            if (index < 0 || index >= ports.Count)
                throw new InvalidOperationException($"Node '{nodeId}' {side} port index {index} is out of range (0..{ports.Count - 1}).");
            return ports[index];
        }

        // Unnamed, unindexed: a single-port end is unambiguous.
        if (ports.Count == 1) return ports[0];
        throw new InvalidOperationException($"Node '{nodeId}' has {ports.Count} {side} ports; the wire must name one.");
    }

    // ------------------------------------------------------ per-node solve state

    /// <summary>Solve messages and empty outputs per instantiated node, after the definition
    /// solved: remark/warning/error messages, plus empty output ports of the solved objects.
    /// A node that solved clean is omitted entirely.</summary>
    public static List<NodeSolveState> CollectSolveState(Dictionary<string, IGH_DocumentObject> objectsById)
    {
        var states = new List<NodeSolveState>();
        foreach (var (id, obj) in objectsById)
        {
            // Only active objects carry runtime messages; others are skipped and never appear in
            // the result.
            if (obj is not IGH_ActiveObject active) continue;
            var messages = CollectMessages(active);
            var empty = CollectEmptyOutputs(obj);
            var state = new NodeSolveState { NodeId = id, Messages = messages, EmptyOutputs = empty };
            // Objects with no messages and no empty outputs are dropped, so an empty list means
            // every active node solved clean.
            if (!state.IsClean) states.Add(state);
        }
        return states;
    }

    // ------------------------------------------------------------------ canvas refresh

    /// <summary>Rhino viewport+canvas redraw after a Grasshopper document operation.</summary>
    public static void RedrawAll()
    {
        Instances.RedrawCanvas();
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>Best-effort image capture into a result; failures never fail the update.</summary>
    public static void AttachImages(IImageServices? imageServices, GraphBuildResult result)
    {
        if (imageServices is null) return;
        try
        {
            // Each capture may return null, leaving that image null; an exception from the first
            // also skips the second.
            result.ViewportImage = imageServices.CaptureActiveViewport()?.Data;
            result.CanvasImage = imageServices.CaptureGrasshopperCanvas()?.Data;
        }
        catch
        {
            // Images are best-effort; the operation result already reports success.
        }
    }

    // -------------------------------------------------------------------- helpers

    private static List<SolveMessage> CollectMessages(IGH_ActiveObject active)
    {
        var messages = new List<SolveMessage>();
        // Appended in ascending severity, so remarks precede warnings, which precede errors.
        AppendMessages(active, GH_RuntimeMessageLevel.Remark, SolveMessageLevel.Remark, messages);
        AppendMessages(active, GH_RuntimeMessageLevel.Warning, SolveMessageLevel.Warning, messages);
        AppendMessages(active, GH_RuntimeMessageLevel.Error, SolveMessageLevel.Error, messages);
        return messages;
    }

    private static void AppendMessages(IGH_ActiveObject active, GH_RuntimeMessageLevel ghLevel, SolveMessageLevel level, List<SolveMessage> messages)
    {
        foreach (var text in active.RuntimeMessages(ghLevel))
            messages.Add(new SolveMessage { Level = level, Text = text });
    }

    private static List<SolvePort> CollectEmptyOutputs(IGH_DocumentObject obj)
    {
        var empty = new List<SolvePort>();
        switch (obj)
        {
            case IGH_Component component:
                AppendEmptyPorts(component.Params.Output, empty);
                break;
            case IGH_Param param:
                // A standalone parameter is reported as its own single output at index 0.
                AppendEmptyPorts(new List<IGH_Param> { param }, empty);
                break;
        }
        return empty;
    }

    private static void AppendEmptyPorts(IList<IGH_Param> outputs, List<SolvePort> empty)
    {
        for (var i = 0; i < outputs.Count; i++)
            if (outputs[i].VolatileData.IsEmpty)
                empty.Add(new SolvePort { Index = i, Name = outputs[i].Name ?? string.Empty });
    }

    private static void ApplySlider(GH_NumberSlider slider, JsonElement? value, double? min, double? max, string id, GraphNodeKind kind)
    {
        // Min and max are applied before the value, as in ApplyValueUpdate, so the value lands in
        // the new range.
        if (min is { } minimum) slider.Slider.Minimum = (decimal)minimum;
        if (max is { } maximum) slider.Slider.Maximum = (decimal)maximum;
        // Unlike min and max, the value is mandatory for a slider node; a missing or non-numeric
        // value throws.
        slider.SetSliderValue((decimal)RequireDouble(value, id, kind));
    }

    private static void ApplyPersistent(Param_Number param, JsonElement? value, string id, GraphNodeKind kind)
    {
        param.PersistentData.Clear();
        param.PersistentData.Append(new GH_Number(RequireDouble(value, id, kind)));
    }

    private static T Expect<T>(IGH_DocumentObject obj, string id, GraphNodeKind kind, string component) where T : class
        => obj as T
           ?? throw new InvalidOperationException(
               $"Node '{id}': kind '{kind}' expects a {typeof(T).Name}, but component "
               + $"'{component}' emitted a {obj.GetType().Name}.");

    private static double RequireDouble(JsonElement? value, string id, GraphNodeKind kind)
    {
        // A number too large for a double fails TryGetDouble and is rejected like a non-number.
        if (value is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var number))
            return number;
        throw new InvalidOperationException($"Node '{id}' (kind '{kind}') requires a numeric value but got {Describe(value)}.");
    }

    private static double RequireDoubleValue(JsonElement value, string id, string kindLabel)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        throw new InvalidOperationException($"Node '{id}' ({kindLabel}) requires a numeric value but got {value.ValueKind}.");
    }

    private static bool RequireBool(JsonElement? value, string id, GraphNodeKind kind)
    {
        if (value is { } element && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return element.GetBoolean();
        throw new InvalidOperationException($"Node '{id}' (toggle) requires a boolean value but got {Describe(value)}.");
    }

    private static bool RequireBoolValue(JsonElement value, string id, string kindLabel)
    {
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return value.GetBoolean();
        throw new InvalidOperationException($"Node '{id}' ({kindLabel}) requires a boolean value but got {value.ValueKind}.");
    }

    private static string AsString(JsonElement? value) => value switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString() ?? string.Empty,
        null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => string.Empty,
        var v => v.Value.GetRawText(),
    };

    private static string Describe(JsonElement? value)
        => value is { } element ? element.ValueKind.ToString() : "no value";
}
