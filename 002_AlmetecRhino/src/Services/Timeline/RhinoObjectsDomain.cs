/*
 * Timeline domain for the document's objects that hands the per-object work to
 * RhinoTimelineObjectStateReader and RhinoTimelineObjectRestorer. Capture keeps the reader's
 * states on CapturedObjectStates and wraps each one as a Full-fidelity blueprint with a matching
 * manifest entry. Restore takes either the states given to the second constructor or, if none were
 * given, the states decoded from the blueprints. It publishes the identity ids the restorer
 * returns.
 */
using Rhino.DocObjects;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;
using Almetec.Rhino.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal sealed class RhinoObjectsDomain : ITimelineDomain
{
    public const string DomainIdValue = "rhino.objects";
    private readonly global::Rhino.RhinoDoc _doc;
    /// <summary>
    /// Null when built with the document-only constructor. When set, Restore uses these states and
    /// does not decode the blueprints it is passed, which are only null-checked.
    /// </summary>
    private readonly IReadOnlyList<RhinoTimelineObjectStateReader.RhinoRestorableObjectState>? _restorableObjectStates;

    public RhinoObjectsDomain(global::Rhino.RhinoDoc doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public RhinoObjectsDomain(
        global::Rhino.RhinoDoc doc,
        IReadOnlyList<RhinoTimelineObjectStateReader.RhinoRestorableObjectState> restorableObjectStates)
        : this(doc)
    {
        _restorableObjectStates = restorableObjectStates ?? throw new ArgumentNullException(nameof(restorableObjectStates));
    }

    /// <summary>
    /// Ids of the resource table, layer and instance-definition domains that this domain declares
    /// as dependencies.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; } =
    [
        "rhino-resource-table",
        "rhino-layer",
        "rhino-instance-definition"
    ];

    /// <summary>
    /// Empty until the first Capture, then replaced by each later capture, so it always reflects
    /// the most recent one.
    /// </summary>
    public IReadOnlyList<RhinoTimelineObjectStateReader.RhinoCapturedObjectState> CapturedObjectStates { get; private set; } = [];

    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = [];

    public string DomainId => DomainIdValue;

    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Each blueprint carries the reader's payload bytes unchanged and is marked Full, unlike
        // named views, which are Partial.
        CapturedObjectStates = RhinoTimelineObjectStateReader.CaptureCurrentObjects(_doc);
        // Capacities are preset because there is exactly one blueprint and one manifest entry per
        // captured state.
        var blueprints = new List<TimelineBlueprint>(CapturedObjectStates.Count);
        var manifestEntries = new List<TimelineManifestEntry>(CapturedObjectStates.Count);

        foreach (var objectState in CapturedObjectStates)
        {
            blueprints.Add(new TimelineBlueprint(
                objectState.IdentityId,
                DomainId,
                "application/vnd.almetec.timeline.rhino-object+json;version=1",
                objectState.Payload,
                TimelineRestoreFidelity.Full));
            // This entry carries no limitation text, unlike the named-view entries.
            manifestEntries.Add(new TimelineManifestEntry(
                objectState.IdentityId,
                DomainId,
                TimelineRestoreFidelity.Full));
        }

        return new TimelineDomainCapture(DomainId, blueprints, manifestEntries);
    }

    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        var restorableObjectStates = _restorableObjectStates
                                     ?? RhinoTimelineObjectStateReader.ReadRestorableObjectStatesFromBlueprints(blueprints);
        // The result comes from the restorer, so it lists whatever identities it reports as
        // restored, not necessarily every blueprint passed in.
        RestoredIdentityIds = RhinoTimelineObjectRestorer.RestoreRestorableObjectsToDoc(_doc, restorableObjectStates);
    }
}
