/*
 * Captures every layer of a Rhino document that is neither deleted nor a reference into a JSON
 * blueprint and a manifest entry, and rebuilds layers from those blueprints. Restore matches each
 * payload to an existing layer by Timeline identity first and by full path second. It works
 * parents before children, then saves the restored identity set in the document's string table.
 * PruneManagedOrphans later reads that set back and deletes, deepest first, any layer whose
 * identity is not in it. A payload with any capture limitation is marked Partial, which lets
 * restore drop a missing parent or material instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal sealed class RhinoLayerDomain(RhinoDoc doc) : ITimelineDomain
{
    private readonly RhinoDoc _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    /// <summary>
    /// A Full payload whose material reference has no match in the document makes restore throw, so
    /// materials must already carry their identities when this domain restores.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; } = ["rhino-resource-table"];

    public string DomainId => "rhino-layer";

    /// <summary>
    /// Empty until Restore succeeds; then it holds the payload identities in restore order, with
    /// duplicates kept if the blueprints repeat an identity.
    /// </summary>
    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = Array.Empty<string>();

    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var manifest = new List<TimelineManifestEntry>();
        // Layers arrive sorted by ordinal full path, so blueprints and manifest share that order.
        // RequireIdentity throws for any layer without an identity, which aborts the whole
        // capture.
        foreach (var layer in EnumerateLayers())
        {
            var payload = CreatePayload(layer);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            // This format string must match the one ReadPayload checks exactly, or restore rejects
            // the blueprint.
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                "application/vnd.almetec.timeline.rhino-layer+json;version=1",
                bytes,
                payload.Fidelity,
                payload.ParentLayerRef));
            manifest.Add(new TimelineManifestEntry(
                payload.IdentityId,
                DomainId,
                payload.Fidelity,
                payload.Limitation));
        }

        return new TimelineDomainCapture(DomainId, blueprints, manifest);
    }

    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // Sorting by depth restores "A" (depth 1) before "A::B" (depth 2), so ResolveParentLayerId
        // can find the parent by identity. Ordinal path order breaks ties and makes the sequence
        // deterministic.
        var payloads = blueprints
            .Select(ReadPayload)
            .OrderBy(GetLayerDepth)
            .ThenBy(payload => payload.FullPath, StringComparer.Ordinal)
            .ToArray();
        // A set, so repeated identities are stored once in the managed list.
        var targetIdentityIds = payloads
            .Select(payload => payload.IdentityId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var payload in payloads)
        {
            RestoreLayer(payload);
        }

        // Written only after every layer restored without throwing; an exception leaves the
        // previously stored set in place.
        WriteManagedLayerIdentities(targetIdentityIds);
        RestoredIdentityIds = payloads.Select(payload => payload.IdentityId).ToArray();
    }

    private RhinoLayerBlueprintPayload CreatePayload(Layer layer)
    {
        // Parent and material problems collect here; any entry makes the payload Partial.
        List<string> limitations = [];
        var parentLayerRef = ResolveParentLayerRef(layer, limitations);
        var layerMaterial = ResolveLayerMaterial(layer);
        var materialRef = layerMaterial is null
            ? null
            : RhinoTimelineIdentityManager.GetMaterialIdentity(layerMaterial);
        // A material without an identity is recorded as a limitation, and the payload keeps only
        // its name with a null reference.
        if (layerMaterial != null && materialRef == null)
        {
            limitations.Add($"Layer '{layer.FullPath}' references material '{layerMaterial.Name}' without a Timeline identity.");
        }

        // The leading 1 is the payload schema version.
        return new RhinoLayerBlueprintPayload(
            1,
            RequireIdentity(layer),
            DomainId,
            layer.Name,
            layer.FullPath,
            CaptureColor(layer.Color),
            layer.IsVisible,
            layer.IsLocked,
            parentLayerRef,
            materialRef,
            layerMaterial?.Name,
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    private string? ResolveParentLayerRef(Layer layer, List<string> limitations)
    {
        // A top-level layer has an empty parent id, which is not a limitation.
        if (layer.ParentLayerId == Guid.Empty)
        {
            return null;
        }

        var parent = _doc.Layers.FindId(layer.ParentLayerId);
        // A dangling parent id becomes a limitation and a null reference, so the layer restores at
        // top level.
        if (parent is null || parent.IsDeleted)
        {
            limitations.Add($"Layer '{layer.FullPath}' has a missing parent layer {layer.ParentLayerId:D}.");
            return null;
        }

        var identityId = RhinoTimelineIdentityManager.GetLayerIdentity(parent);
        if (identityId != null)
        {
            return identityId;
        }

        limitations.Add($"Layer '{layer.FullPath}' parent '{parent.FullPath}' is missing a Timeline identity.");
        return null;
    }

    private Material? ResolveLayerMaterial(Layer layer)
    {
        // A negative render material index means the layer has no material.
        return layer.RenderMaterialIndex >= 0
            ? _doc.Materials.FindIndex(layer.RenderMaterialIndex)
            : null;
    }

    private void RestoreLayer(RhinoLayerBlueprintPayload payload)
    {
        // An identity match wins. The path fallback is used only when no layer carries this
        // identity, and it throws if the layer at that path holds a different identity.
        var existing = FindLayerByIdentity(payload.IdentityId) ?? FindLayerByFullPath(payload);
        if (existing is null)
        {
            AddLayer(payload);
            return;
        }

        ApplyLayer(existing, payload);
    }

    internal static void PruneManagedOrphans(RhinoDoc doc)
    {
        // Null when nothing usable is stored, so nothing is pruned. A stored empty array yields an
        // empty set, which makes every layer that has an identity an orphan.
        var targetIdentityIds = ReadManagedLayerIdentities(doc);
        if (targetIdentityIds is null)
        {
            return;
        }

        // Deepest first, so children are deleted before their parents.
        var orphans = EnumerateLayers(doc)
            .Where(layer => IsManagedOrphan(layer, targetIdentityIds))
            .OrderByDescending(layer => GetLayerDepth(layer.FullPath))
            .ToArray();
        if (orphans.Length == 0)
        {
            return;
        }

        // The current layer is moved off the orphan set before any deletion, because Rhino will
        // not delete the current layer.
        EnsureCurrentLayerIsNotOrphan(doc, targetIdentityIds);
        foreach (var layer in orphans)
        {
            UnlockLayer(doc, layer);
            // A failed delete throws after earlier orphans are already gone.
            if (!doc.Layers.Delete(layer.Id, true))
            {
                throw new InvalidOperationException("Failed to delete orphaned Rhino Timeline layer '" + layer.FullPath + "'.");
            }
        }
    }

    private void WriteManagedLayerIdentities(IReadOnlySet<string> identityIds)
    {
        // Ordinal sorting makes the stored JSON the same for the same set, whatever order it was
        // built in.
        var values = identityIds.OrderBy(identityId => identityId, StringComparer.Ordinal).ToArray();
        _ = _doc.Strings.SetString(
            "AlmetecTimeline",
            "almetec_timeline_layers",
            JsonSerializer.Serialize(values, JsonDefaults.Options));
    }

    private static IReadOnlySet<string>? ReadManagedLayerIdentities(RhinoDoc doc)
    {
        var value = RhinoTimelineHelpers.NormalizeOptional(doc.Strings.GetValue(
            "AlmetecTimeline",
            "almetec_timeline_layers"));
        // A stored JSON null deserializes to null and is treated as an empty set.
        return value is null
            ? null
            : (JsonSerializer.Deserialize<string[]>(value, JsonDefaults.Options) ?? Array.Empty<string>())
                .ToHashSet(StringComparer.Ordinal);
    }

    private static bool IsManagedOrphan(Layer layer, IReadOnlySet<string> targetIdentityIds)
    {
        var identityId = RhinoTimelineIdentityManager.GetLayerIdentity(layer);
        // Layers without an identity are never orphans, so unmanaged layers survive pruning.
        return identityId is not null && !targetIdentityIds.Contains(identityId);
    }

    private static void EnsureCurrentLayerIsNotOrphan(RhinoDoc doc, IReadOnlySet<string> targetIdentityIds)
    {
        var currentLayer = doc.Layers.CurrentLayer;
        if (currentLayer is null || !IsManagedOrphan(currentLayer, targetIdentityIds))
        {
            return;
        }

        // Takes the first non-orphan in path order. If none exists, the current layer is left
        // unchanged.
        var replacement = EnumerateLayers(doc)
            .FirstOrDefault(layer => !IsManagedOrphan(layer, targetIdentityIds));
        if (replacement is not null)
        {
            _ = doc.Layers.SetCurrentLayerIndex(replacement.Index, true);
        }
    }

    private static void UnlockLayer(RhinoDoc doc, Layer layer)
    {
        if (!layer.IsLocked)
        {
            return;
        }

        // Locked layers are unlocked and committed before deletion; a rejected modify throws.
        layer.IsLocked = false;
        if (!doc.Layers.Modify(layer, layer.Id, true))
        {
            throw new InvalidOperationException("Failed to unlock orphaned Rhino Timeline layer '" + layer.FullPath + "'.");
        }
    }

    private void AddLayer(RhinoLayerBlueprintPayload payload)
    {
        // Parent and material are resolved before Add, so a Full payload with a missing reference
        // throws before anything is added.
        var layer = new Layer
        {
            Name = payload.Name,
            Color = ToColor(payload.Color),
            IsVisible = payload.IsVisible,
            IsLocked = payload.IsLocked,
            ParentLayerId = ResolveParentLayerId(payload),
            RenderMaterialIndex = ResolveMaterialIndex(payload)
        };

        // The identity is stamped before the layer enters the table, so later FindLayerByIdentity
        // calls in the same restore can find it as a parent.
        RhinoTimelineIdentityManager.StampModelComponentIdentity(layer, payload.IdentityId);
        if (_doc.Layers.Add(layer) < 0)
        {
            throw new InvalidOperationException("Failed to restore Rhino Timeline layer '" + payload.FullPath + "'.");
        }
    }

    private void ApplyLayer(Layer layer, RhinoLayerBlueprintPayload payload)
    {
        // Every captured property is overwritten, including parent and material, which moves the
        // layer if its parent changed.
        layer.Name = payload.Name;
        layer.Color = ToColor(payload.Color);
        layer.IsVisible = payload.IsVisible;
        layer.IsLocked = payload.IsLocked;
        layer.ParentLayerId = ResolveParentLayerId(payload);
        layer.RenderMaterialIndex = ResolveMaterialIndex(payload);
        RhinoTimelineIdentityManager.StampModelComponentIdentity(layer, payload.IdentityId);
        if (!_doc.Layers.Modify(layer, layer.Id, true))
        {
            throw new InvalidOperationException("Failed to update Rhino Timeline layer '" + payload.FullPath + "'.");
        }
    }

    private Guid ResolveParentLayerId(RhinoLayerBlueprintPayload payload)
    {
        if (payload.ParentLayerRef is null)
        {
            return Guid.Empty;
        }

        var parent = FindLayerByIdentity(payload.ParentLayerRef);
        if (parent is not null)
        {
            return parent.Id;
        }

        // A Partial payload tolerates a missing parent and restores at top level; a Full payload
        // treats it as an error.
        if (payload.Fidelity != TimelineRestoreFidelity.Full)
        {
            return Guid.Empty;
        }

        throw new InvalidOperationException(
            $"Full-fidelity Rhino layer restore cannot find parent layer identity {payload.ParentLayerRef} for '{payload.FullPath}'.");
    }

    private int ResolveMaterialIndex(RhinoLayerBlueprintPayload payload)
    {
        if (payload.MaterialRef is null)
        {
            return -1;
        }

        var material = FindMaterialByIdentity(payload.MaterialRef);
        if (material is not null)
        {
            return material.MaterialIndex;
        }

        // As with parents, only a Partial payload may lose its material; the -1 then clears it.
        if (payload.Fidelity != TimelineRestoreFidelity.Full)
        {
            return -1;
        }

        throw new InvalidOperationException(
            $"Full-fidelity Rhino layer restore cannot find material identity {payload.MaterialRef} for '{payload.FullPath}'.");
    }

    private Layer? FindLayerByIdentity(string identityId)
    {
        // A linear scan over a freshly sorted layer list per lookup, so restore cost grows with
        // layers times payloads.
        return EnumerateLayers().FirstOrDefault(layer =>
            string.Equals(RhinoTimelineIdentityManager.GetLayerIdentity(layer), identityId, StringComparison.Ordinal));
    }

    private Layer? FindLayerByFullPath(RhinoLayerBlueprintPayload payload)
    {
        // A negative index means no layer has this path.
        var index = _doc.Layers.FindByFullPath(payload.FullPath, -1);
        if (index < 0)
        {
            return null;
        }

        var layer = _doc.Layers.FindIndex(index);
        if (layer is null)
        {
            return null;
        }

        var existingIdentity = RhinoTimelineIdentityManager.GetLayerIdentity(layer);
        // A layer without an identity is adopted and gets stamped in ApplyLayer; one holding
        // another identity is never taken over.
        return existingIdentity is null || string.Equals(existingIdentity, payload.IdentityId, StringComparison.Ordinal)
            ? layer
            : throw new InvalidOperationException(
                $"Rhino layer fallback for '{payload.FullPath}' found a different Timeline identity: {existingIdentity}.");
    }

    private Material? FindMaterialByIdentity(string identityId)
    {
        return EnumerateMaterials().FirstOrDefault(material =>
            string.Equals(RhinoTimelineIdentityManager.GetMaterialIdentity(material), identityId, StringComparison.Ordinal));
    }

    private IReadOnlyList<Layer> EnumerateLayers()
    {
        return EnumerateLayers(_doc);
    }

    private static IReadOnlyList<Layer> EnumerateLayers(RhinoDoc doc)
    {
        // Sorted by ordinal full path so capture order and every FirstOrDefault match are
        // deterministic.
        return doc.Layers
            .Where(layer => !layer.IsDeleted && !layer.IsReference)
            .OrderBy(layer => layer.FullPath, StringComparer.Ordinal)
            .ToArray();
    }

    private IReadOnlyList<Material> EnumerateMaterials()
    {
        // The default material is excluded, so identity lookups never resolve to it.
        return _doc.Materials
            .Where(material => !material.IsDeleted && !material.IsReference && !material.IsDefaultMaterial)
            .OrderBy(material => material.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private static RhinoLayerBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        // Ordinal, exact comparison; any other format or version is rejected.
        if (!string.Equals(blueprint.Format, "application/vnd.almetec.timeline.rhino-layer+json;version=1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Unsupported Rhino layer blueprint format: {blueprint.Format}");
        }

        return JsonSerializer.Deserialize<RhinoLayerBlueprintPayload>(blueprint.Payload, JsonDefaults.Options)
            ?? throw new InvalidOperationException($"Invalid Rhino layer blueprint payload: {blueprint.IdentityId}");
    }

    private static int GetLayerDepth(RhinoLayerBlueprintPayload payload)
    {
        return GetLayerDepth(payload.FullPath);
    }

    private static int GetLayerDepth(string fullPath)
    {
        // Counts "::"-separated segments: "A::B::C" gives 3, and a path without separators gives
        // 1.
        return fullPath.Split("::", StringSplitOptions.None).Length;
    }

    private static string RequireIdentity(Layer layer)
    {
        return RhinoTimelineIdentityManager.GetLayerIdentity(layer)
            ?? throw new InvalidOperationException("Rhino layer is missing Timeline identity: " + layer.FullPath);
    }

    private static RhinoTimelineColor CaptureColor(Color color)
    {
        return new RhinoTimelineColor(color.R, color.G, color.B, color.A);
    }

    private static Color ToColor(RhinoTimelineColor color)
    {
        // FromArgb takes alpha first; together with CaptureColor this round-trips all four
        // channels.
        return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    }

    private static TimelineRestoreFidelity GetFidelity(IReadOnlyList<string> limitations)
    {
        // Any limitation at all marks the payload Partial. That relaxes parent and
        // material lookups on restore.
        return limitations.Count == 0 ? TimelineRestoreFidelity.Full : TimelineRestoreFidelity.Partial;
    }

    private static string? CombineLimitations(IReadOnlyList<string> limitations)
    {
        // Blank messages are dropped and duplicates removed before joining with spaces. Two
        // identical parent warnings therefore become one, and no messages yields null.
        var values = limitations.Where(limitation => !string.IsNullOrWhiteSpace(limitation)).Distinct(StringComparer.Ordinal).ToArray();
        return values.Length == 0 ? null : string.Join(" ", values);
    }
}
