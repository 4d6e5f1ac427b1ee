/*
 * Records every wire on a component's or parameter's inputs and outputs so Restore can reconnect
 * them later. Incoming wires are kept as (input, source) pairs and outgoing ones as (recipient,
 * output) pairs. Both kinds are restored by calling AddSource on the receiving side.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace Almetec.Rhino.Services.Grasshopper;

internal sealed class WiringSnapshot
{
    private readonly List<(IGH_Param Input, IGH_Param Source)> _incoming;
    private readonly List<(IGH_Param Recipient, IGH_Param Output)> _outgoing;

    private WiringSnapshot(List<(IGH_Param, IGH_Param)> incoming, List<(IGH_Param, IGH_Param)> outgoing)
    {
        _incoming = incoming;
        _outgoing = outgoing;
    }

    public static WiringSnapshot Capture(IGH_DocumentObject obj)
    {
        var incoming = new List<(IGH_Param, IGH_Param)>();
        var outgoing = new List<(IGH_Param, IGH_Param)>();

        // A lone parameter serves as both input and output, so both its incoming and outgoing
        // wires are captured.
        foreach (var input in InputParams(obj))
            foreach (var source in input.Sources)
                incoming.Add((input, source));

        foreach (var output in OutputParams(obj))
            foreach (var recipient in output.Recipients)
                outgoing.Add((recipient, output));

        return new WiringSnapshot(incoming, outgoing);
    }

    public void Restore()
    {
        // Pairs are replayed in capture order, incoming first, with no check for wires already
        // present.
        foreach (var (input, source) in _incoming)
            input.AddSource(source);

        foreach (var (recipient, output) in _outgoing)
            recipient.AddSource(output);
    }

    /// <summary>
    /// Objects that are neither components nor parameters yield no params, so their snapshot is
    /// empty and Restore does nothing.
    /// </summary>
    private static IEnumerable<IGH_Param> InputParams(IGH_DocumentObject obj) => obj switch
    {
        IGH_Component component => component.Params.Input,
        IGH_Param param => new[] { param },
        _ => Enumerable.Empty<IGH_Param>(),
    };

    private static IEnumerable<IGH_Param> OutputParams(IGH_DocumentObject obj) => obj switch
    {
        IGH_Component component => component.Params.Output,
        IGH_Param param => new[] { param },
        _ => Enumerable.Empty<IGH_Param>(),
    };
}
