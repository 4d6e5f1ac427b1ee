/*
 * Captures every named view in a Rhino document as a versioned JSON blueprint and recreates named
 * views from such blueprints. Capture builds one payload per view, sorted by name. Each payload is
 * serialized and paired with a Partial-fidelity manifest entry. Restore first validates and
 * decodes every blueprint, then deletes named views recorded by an earlier restore that are no
 * longer targeted, then replaces each target view by name. Last, it stores the new set of names in
 * the document string table. That stored list is the state shared between restores: only names in
 * it are pruned, while other views are touched only when a restored view has the same name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal sealed class RhinoNamedViewDomain : ITimelineDomain
{
    /// <summary>
    /// Copied into every payload and manifest entry so consumers can see which view state is not
    /// carried across.
    /// </summary>
    private const string NamedViewExtraStateLimitation = "Rhino ViewInfo exposes no UserDictionary, so identity is the view name and restore recreates the named view from captured blueprint camera projection; focal blur, section behavior, display mode, clipping planes and wallpaper are not fully represented by RhinoCommon ViewInfo JSON.";
    private readonly RhinoDoc _doc;

    public RhinoNamedViewDomain(RhinoDoc doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public IReadOnlyList<string> DependsOn { get; } = [];

    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = [];

    public string DomainId => "rhino-named-view";

    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var manifestEntries = new List<TimelineManifestEntry>();

        foreach (var payload in CreatePayloads())
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                "application/vnd.almetec.timeline.rhino-named-view+json;version=1",
                bytes,
                payload.Fidelity));
            manifestEntries.Add(new TimelineManifestEntry(
                payload.IdentityId,
                DomainId,
                payload.Fidelity,
                payload.Limitation));
        }

        return new TimelineDomainCapture(DomainId, blueprints, manifestEntries);
    }

    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // ReadPayload throws on any foreign format or null payload here, before the document is
        // changed. Ordinal name order makes the order of deletes and adds repeatable.
        var payloads = blueprints
            .Select(ReadPayload)
            .OrderBy(payload => payload.Name, StringComparer.Ordinal)
            .ToArray();
        var targetNames = payloads
            .Select(payload => payload.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Pruning uses the previous restore's name list, so a view restored last time but absent
        // from this timeline point is removed. A view the user created under a new name is left
        // alone.
        PruneManagedOrphans(targetNames);

        foreach (var payload in payloads)
            RestoreNamedView(payload);

        // Written only after every view was added. If RestoreNamedView throws, the old list stays
        // in place.
        WriteManagedNames(targetNames);
        RestoredIdentityIds = payloads.Select(payload => payload.IdentityId).ToArray();
    }

    private void PruneManagedOrphans(IReadOnlySet<string> targetNames)
    {
        foreach (var name in ReadManagedNames())
        {
            if (targetNames.Contains(name))
                continue;

            // A recorded name whose view the user already deleted gives a negative index and is
            // skipped.
            var index = _doc.NamedViews.FindByName(name);
            if (index >= 0)
                _doc.NamedViews.Delete(index);
        }
    }

    private IReadOnlyList<string> ReadManagedNames()
    {
        // When no list has been stored (normalization yields null), there is nothing to prune. A
        // stored JSON null also deserializes to an empty list.
        var json = RhinoTimelineHelpers.NormalizeOptional(_doc.Strings.GetValue(
            "AlmetecTimeline",
            "almetec_timeline_named_views"));
        return json is null
            ? []
            : JsonSerializer.Deserialize<string[]>(json, JsonDefaults.Options) ?? [];
    }

    private void WriteManagedNames(IReadOnlySet<string> names)
    {
        // Sorted so that the same set of names always produces the same stored string.
        var ordered = names.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        _doc.Strings.SetString(
            "AlmetecTimeline",
            "almetec_timeline_named_views",
            JsonSerializer.Serialize(ordered, JsonDefaults.Options));
    }

    private IReadOnlyList<RhinoNamedViewBlueprintPayload> CreatePayloads()
    {
        var payloads = new List<RhinoNamedViewBlueprintPayload>();
        for (var i = 0; i < _doc.NamedViews.Count; i++)
            payloads.Add(CreatePayload(_doc.NamedViews[i]));

        // Ordinal sort makes the capture independent of the named-view table order, so unchanged
        // views yield the same blueprint sequence.
        return payloads.OrderBy(payload => payload.Name, StringComparer.Ordinal).ToArray();
    }

    private RhinoNamedViewBlueprintPayload CreatePayload(ViewInfo view)
    {
        var viewport = view.Viewport;
        // The leading 1 is the payload schema version, matching the version=1 format string.
        return new RhinoNamedViewBlueprintPayload(
            1,
            CreateIdentity(view.Name),
            DomainId,
            view.Name,
            viewport.ToJSON(CreateSerializationOptions()),
            RhinoTimelineHelpers.GetViewProjection(viewport),
            viewport.Camera35mmLensLength,
            ToPoint(viewport.CameraLocation),
            ToPoint(viewport.TargetPoint),
            TimelineRestoreFidelity.Partial,
            NamedViewExtraStateLimitation);
    }

    private void RestoreNamedView(RhinoNamedViewBlueprintPayload payload)
    {
        // Only ViewportJson is used to rebuild the view; the separately captured projection, lens
        // length, camera and target fields are not read here.
        var viewport = ReadViewportInfo(payload);
        var restoredViewport = new RhinoViewport();
        // The stored ViewportInfo is copied onto a fresh RhinoViewport, so the ViewInfo gets a
        // complete viewport rather than one with default settings.
        restoredViewport.SetViewProjection(viewport, true);

        var view = new ViewInfo(restoredViewport)
        {
            Name = payload.Name
        };

        // Replacing by name keeps one view per name, because identity is derived from the name
        // alone.
        var existingIndex = _doc.NamedViews.FindByName(payload.Name);
        if (existingIndex >= 0)
            _doc.NamedViews.Delete(existingIndex);
        if (_doc.NamedViews.Add(view) < 0)
            throw new InvalidOperationException($"Failed to restore Rhino named view '{payload.Name}'.");
    }

    private static ViewportInfo ReadViewportInfo(RhinoNamedViewBlueprintPayload payload)
    {
        // The JSON may decode to another CommonObject type. The cast then yields null and is
        // reported as an invalid payload.
        return global::Rhino.Runtime.CommonObject.FromJSON(payload.ViewportJson) as ViewportInfo
            ?? throw new InvalidOperationException($"Invalid Rhino named view viewport payload: {payload.IdentityId}");
    }

    private static RhinoNamedViewBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        if (!string.Equals(blueprint.Format, "application/vnd.almetec.timeline.rhino-named-view+json;version=1", StringComparison.Ordinal))
            throw new InvalidOperationException($"Unsupported Rhino named view blueprint format: {blueprint.Format}");

        return JsonSerializer.Deserialize<RhinoNamedViewBlueprintPayload>(blueprint.Payload, JsonDefaults.Options)
            ?? throw new InvalidOperationException($"Invalid Rhino named view blueprint payload: {blueprint.IdentityId}");
    }

    private static RhinoTimelinePoint ToPoint(Point3d point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// User data is included in the viewport JSON that CreatePayload stores.
    /// </summary>
    private static SerializationOptions CreateSerializationOptions() => new()
    {
        WriteUserData = true
    };

    private static string CreateIdentity(string name)
    {
        // Deterministic identity: SHA-256 of "rhino-named-view:" plus the name, with the first 16
        // of its 32 bytes forming a GUID. The same name always gives the same identity across
        // captures, and renaming a view gives a new identity.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"rhino-named-view:{name}"));
        return new Guid(hash.Take(16).ToArray()).ToString("D");
    }
}
