/*
 * Captures each editable Rhino block definition as a versioned JSON blueprint, with its metadata,
 * per-object geometry and attribute JSON, a fidelity level and limitation text. It also rebuilds
 * definitions from such blueprints. Restore orders the payloads by their nested references,
 * reconciles them against the identities already in the document, and then adds or modifies each
 * chosen definition. While building a definition it relinks nested references, remaps layer,
 * material, linetype and group indices to the current tables, and stamps identities. Restore also
 * saves the blueprint identity set in the document string table and queues orphans that an earlier
 * restore recorded as managed. Those orphans are deleted only when PrunePendingOrphans is called
 * later, with definitions that reference others deleted first.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Holds no document state beyond the document reference and the orphan queue. Each Restore
/// replaces the queue and RestoredIdentityIds.
/// </summary>
internal sealed class RhinoInstanceDefinitionDomain : ITimelineDomain
{
    /// <summary>
    /// Parallel lists passed together to InstanceDefinitions.Add or ModifyGeometry. The entry at
    /// index i in Geometries belongs with the entry at index i in Attributes.
    /// </summary>
    private sealed record RhinoDefinitionObjectState(
        IReadOnlyList<GeometryBase> Geometries,
        IReadOnlyList<ObjectAttributes> Attributes);

    /// <summary>
    /// Pairs a definition with its identity, which may be null. It is used only to build the
    /// delete-order graph for orphans.
    /// </summary>
    private sealed record RhinoDefinitionIdentity(
        InstanceDefinition Definition,
        string? IdentityId);

    /// <summary>
    /// Appended after a per-definition sentence that names the owning definition, so each
    /// definition gets its own distinct message.
    /// </summary>
    private const string NestedReferenceLimitation =
        "Block definition contains a nested block reference whose target is not an editable Timeline-managed definition; restore can only relink it when that target already exists in the active document.";
    /// <summary>
    /// Matches CreatePayload, which writes BasePoint as the origin for every definition.
    /// </summary>
    private const string BasePointLimitation =
        "RhinoCommon exposes no InstanceDefinition base point getter; Timeline restores definition-local geometry and instance transforms, but the insertion base point handle is restored as origin.";
    /// <summary>
    /// Added when a definition has no live objects. AddDefinition and ApplyDefinition act on it by
    /// skipping creation or keeping the existing geometry.
    /// </summary>
    private const string EmptyDefinitionLimitation =
        "Block definition has no geometry; RhinoCommon cannot create or clear to an empty definition, so restore skips creation and preserves any existing definition geometry instead of emptying it.";

    private readonly RhinoDoc _doc;
    /// <summary>
    /// Filled by Restore and consumed by PrunePendingOrphans, which resets it to empty. A second
    /// prune, or a prune before any restore, deletes nothing.
    /// </summary>
    private IReadOnlyList<string> _pendingOrphanIdentityIds = Array.Empty<string>();

    public string DomainId => "rhino-instance-definition";
    /// <summary>
    /// The attribute remap looks up layers, materials, linetypes and groups in the document's
    /// tables as they stand at restore time.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; } = ["rhino-resource-table", "rhino-layer"];
    /// <summary>
    /// Lists every blueprint identity passed to the last Restore in planner order, whether or not
    /// the reconcile plan chose to rebuild it.
    /// </summary>
    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = Array.Empty<string>();

    public RhinoInstanceDefinitionDomain(RhinoDoc doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>
    /// Definitions come from EnumerateDefinitions in ordinal name order, so the blueprint and
    /// manifest lists are in a stable order. Each definition yields exactly one entry in each list
    /// under the same identity.
    /// </summary>
    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var manifest = new List<TimelineManifestEntry>();

        foreach (var definition in EnumerateDefinitions())
        {
            var payload = CreatePayload(definition);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);

            // The format string must match the one ReadPayload checks exactly, or restore rejects
            // the blueprint.
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                "application/vnd.almetec.timeline.rhino-instance-definition+json;version=1",
                bytes,
                payload.Fidelity));
            manifest.Add(new TimelineManifestEntry(
                payload.IdentityId,
                DomainId,
                payload.Fidelity,
                payload.Limitation));
        }

        return new TimelineDomainCapture(DomainId, blueprints, manifest);
    }

    /// <summary>
    /// Restore order: read and order the payloads, read the previous managed set, plan the
    /// reconcile, rebuild the chosen definitions, queue the managed orphans, then overwrite the
    /// managed set.
    /// </summary>
    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // Each payload is parsed and format-checked here, so a bad blueprint throws before the
        // document is changed. Nested references are later resolved against definitions already in
        // the document, which is why build order matters.
        var payloads = RhinoInstanceDefinitionRestorePlanner
            .OrderByNestedDefinitionReferences(blueprints.Select(ReadPayload).ToArray());
        var blueprintIds = payloads.Select(payload => payload.IdentityId).ToArray();
        // Must be read before WriteManagedDefinitionIdentities replaces it. It reflects the
        // blueprint set of the previous restore, or null if none was ever stored.
        var managedDefinitionIds = ReadManagedDefinitionIdentities();
        var reconcilePlan = TimelineIdentityReconcilePlanner.CreatePlan(
            EnumerateDefinitionIdentityIds(),
            blueprintIds);
        // ToDictionary throws if two blueprints carry the same identity id.
        var restorable = payloads.ToDictionary(payload => payload.IdentityId, StringComparer.Ordinal);

        foreach (var decision in reconcilePlan.RestoreDecisions)
        {
            RestoreDefinition(restorable[decision.IdentityId]);
        }

        // An orphan is queued only if the previous restore recorded it as managed. For example,
        // with previous set {A, B} and planner orphans {B, C}, only B is queued and C, never
        // written by this domain, is kept. With no stored set, nothing is queued.
        _pendingOrphanIdentityIds = managedDefinitionIds is null
            ? Array.Empty<string>()
            : reconcilePlan.OrphanIdentityIds.Where(managedDefinitionIds.Contains).ToArray();

        // Replaces the stored set with this restore's blueprint ids, which become the managed set
        // the next Restore compares against.
        WriteManagedDefinitionIdentities(blueprintIds.ToHashSet(StringComparer.Ordinal));
        RestoredIdentityIds = blueprintIds;
    }

    public void PrunePendingOrphans()
    {
        PruneManagedOrphans(_pendingOrphanIdentityIds);
        _pendingOrphanIdentityIds = Array.Empty<string>();
    }

    private RhinoInstanceDefinitionBlueprintPayload CreatePayload(InstanceDefinition definition)
    {
        // The base point limitation is always present, so every captured definition reports
        // Partial fidelity.
        var limitations = new List<string>
        {
            BasePointLimitation,
        };
        // Deleted objects are skipped. Each captured object can append a nested-reference
        // limitation to the shared list before fidelity is computed.
        var objects = definition.GetObjects()
            .Where(obj => !obj.IsDeleted)
            .Select(obj => CaptureDefinitionObject(definition, obj, limitations))
            .ToArray();
        // A definition with no live objects is still captured so its metadata is kept. It is
        // marked Partial because restore cannot create it empty or empty an existing one.
        if (objects.Length == 0)
        {
            limitations.Add(EmptyDefinitionLimitation);
        }

        // RequireIdentity is used for the definition while objects go through GetObjectIdentity
        // plus an explicit throw, so either a missing definition identity or a missing object
        // identity aborts the capture.
        return new RhinoInstanceDefinitionBlueprintPayload(
            SchemaVersion: 1,
            IdentityId: RhinoTimelineIdentityManager.RequireIdentity(definition),
            DomainId: DomainId,
            Name: definition.Name,
            Description: definition.Description ?? string.Empty,
            BasePoint: new RhinoTimelinePoint(0, 0, 0),
            Url: RhinoTimelineHelpers.NormalizeOptional(definition.Url),
            UrlTag: RhinoTimelineHelpers.NormalizeOptional(definition.UrlDescription),
            Objects: objects,
            Fidelity: GetFidelity(limitations),
            Limitation: CombineLimitations(limitations));
    }

    /// <summary>
    /// Resolves the parent identity first, because the limitation check depends on whether it was
    /// found. Geometry and attributes are serialized with user data kept.
    /// </summary>
    private RhinoInstanceDefinitionObjectPayload CaptureDefinitionObject(
        InstanceDefinition owner,
        RhinoObject obj,
        List<string> limitations)
    {
        var parentIdentityId = ResolveDefinitionObjectParentIdentity(obj);
        CaptureNestedReferenceLimitation(owner, obj, parentIdentityId, limitations);

        var options = CreateSerializationOptions();
        return new RhinoInstanceDefinitionObjectPayload(
            IdentityId: RhinoTimelineIdentityManager.GetObjectIdentity(obj)
                ?? throw new InvalidOperationException("Rhino instance definition object is missing Timeline identity: " + owner.Name),
            GeometryJson: obj.Geometry.ToJSON(options),
            AttributesJson: obj.Attributes.ToJSON(options),
            SemanticAttributes: RhinoTimelineObjectStateReader.CreateAttributeState(_doc, obj.Attributes),
            ParentIdentityId: parentIdentityId);
    }

    /// <summary>
    /// Applies only to instance references. The stored parent user string wins, and otherwise the
    /// identity of the live definition the reference points to is used. Null means neither
    /// resolved, or the object is not a reference.
    /// </summary>
    private string? ResolveDefinitionObjectParentIdentity(RhinoObject obj)
    {
        if (obj.Geometry is not InstanceReferenceGeometry reference)
        {
            return null;
        }

        return GetParentIdentity(obj.Attributes)
            ?? GetDefinitionIdentityById(reference.ParentIdefId);
    }

    /// <summary>
    /// Adds a limitation only for an instance reference with no parent identity. Several such
    /// references in one definition produce identical text, which CombineLimitations collapses to
    /// one.
    /// </summary>
    private static void CaptureNestedReferenceLimitation(
        InstanceDefinition owner,
        RhinoObject obj,
        string? parentIdentityId,
        List<string> limitations)
    {
        if (obj.Geometry is not InstanceReferenceGeometry)
        {
            return;
        }

        if (parentIdentityId is not null)
        {
            return;
        }

        limitations.Add(
            $"Block definition '{owner.Name}' has an unmanaged nested block reference. " +
            NestedReferenceLimitation);
    }

    /// <summary>
    /// Looks up by identity, then by name. If nothing matches, the definition is added; otherwise
    /// it is updated in place.
    /// </summary>
    private void RestoreDefinition(RhinoInstanceDefinitionBlueprintPayload payload)
    {
        var definition = FindDefinition(payload);
        if (definition is null)
        {
            AddDefinition(payload);
            return;
        }

        ApplyDefinition(definition, payload);
    }

    /// <summary>
    /// An empty payload is logged and skipped rather than failing the restore. A negative index
    /// from Add is treated as failure.
    /// </summary>
    private void AddDefinition(RhinoInstanceDefinitionBlueprintPayload payload)
    {
        if (payload.Objects.Count == 0)
        {
            RhinoApp.WriteLine($"[Almetec Timeline] Skipped empty Rhino block definition '{payload.Name}' because RhinoCommon cannot add an empty definition.");
            return;
        }

        var state = CreateDefinitionObjectState(payload);
        var index = _doc.InstanceDefinitions.Add(
            payload.Name,
            payload.Description,
            payload.Url ?? string.Empty,
            payload.UrlTag ?? string.Empty,
            ToPoint3d(payload.BasePoint),
            state.Geometries,
            state.Attributes);
        if (index < 0)
        {
            throw new InvalidOperationException($"Failed to restore Rhino block definition '{payload.Name}'.");
        }

        // The new definition is fetched by the index Add returned so the identity lands on exactly
        // that definition.
        RhinoTimelineIdentityManager.StampModelComponentIdentity(_doc.InstanceDefinitions[index], payload.IdentityId);
    }

    /// <summary>
    /// Metadata is modified first, even when the payload is empty. Geometry is replaced only when
    /// there is some, because an empty payload keeps the existing geometry.
    /// </summary>
    private void ApplyDefinition(InstanceDefinition definition, RhinoInstanceDefinitionBlueprintPayload payload)
    {
        var state = CreateDefinitionObjectState(payload);
        var modified = _doc.InstanceDefinitions.Modify(
            definition.Index,
            payload.Name,
            payload.Description,
            payload.Url ?? string.Empty,
            payload.UrlTag ?? string.Empty,
            quiet: true);
        if (!modified)
        {
            throw new InvalidOperationException($"Failed to update Rhino block definition metadata '{payload.Name}'.");
        }

        if (state.Geometries.Count == 0)
        {
            RhinoApp.WriteLine($"[Almetec Timeline] Preserved existing geometry for empty Rhino block definition '{payload.Name}'.");
        }
        else if (!_doc.InstanceDefinitions.ModifyGeometry(definition.Index, state.Geometries, state.Attributes))
        {
            throw new InvalidOperationException($"Failed to update Rhino block definition geometry '{payload.Name}'.");
        }

        // Looks the definition up again, first by identity and then by the payload name that
        // Modify has just applied. It then stamps the identity, so a definition matched only by
        // name gains it.
        var restored = FindDefinitionByIdentity(payload.IdentityId)
            ?? FindDefinitionByName(payload.Name)
            ?? throw new InvalidOperationException("Restored Rhino block definition cannot be found: " + payload.Name);
        RhinoTimelineIdentityManager.StampModelComponentIdentity(restored, payload.IdentityId);
    }

    /// <summary>
    /// Per object, the geometry is relinked first and the attributes are built from the result. The
    /// parent-id user string therefore depends on whether the geometry ended up as a reference.
    /// </summary>
    private RhinoDefinitionObjectState CreateDefinitionObjectState(RhinoInstanceDefinitionBlueprintPayload payload)
    {
        var geometries = new List<GeometryBase>(payload.Objects.Count);
        var attributes = new List<ObjectAttributes>(payload.Objects.Count);

        foreach (var objectPayload in payload.Objects)
        {
            var sourceAttributes = ReadAttributes(objectPayload, payload.IdentityId);
            var parentIdentityId = objectPayload.ParentIdentityId;
            var geometry = RemapNestedInstanceReferenceGeometry(
                payload,
                objectPayload,
                ReadGeometry(objectPayload, payload.IdentityId),
                parentIdentityId);
            geometries.Add(geometry);
            attributes.Add(CreateRemappedAttributes(
                objectPayload,
                sourceAttributes,
                geometry,
                parentIdentityId));
        }

        return new RhinoDefinitionObjectState(geometries, attributes);
    }

    /// <summary>
    /// Non-reference geometry is returned unchanged. The target is searched among all non-deleted
    /// definitions, not only editable ones, so an unmanaged target that already exists can still be
    /// relinked.
    /// </summary>
    private GeometryBase RemapNestedInstanceReferenceGeometry(
        RhinoInstanceDefinitionBlueprintPayload payload,
        RhinoInstanceDefinitionObjectPayload objectPayload,
        GeometryBase geometry,
        string? parentIdentityId)
    {
        if (geometry is not InstanceReferenceGeometry reference)
        {
            return geometry;
        }

        var activeTargetDefinition = parentIdentityId is null
            ? null
            : FindActiveDefinitionByIdentity(parentIdentityId);
        var decision = RhinoInstanceDefinitionRestorePlanner.CreateReferenceRelinkDecision(
            parentIdentityId: parentIdentityId,
            capturedDefinitionId: reference.ParentIdefId,
            identityMatchDefinitionId: activeTargetDefinition?.Id,
            capturedDefinitionIdentityId: GetDefinitionIdentityById(reference.ParentIdefId));

        // Relinking builds a new reference to the target definition's Id with the captured
        // transform.
        if (decision.Kind == RhinoInstanceDefinitionReferenceRelinkKind.Relink
            && decision.TargetDefinitionId is Guid targetDefinitionId)
        {
            return new InstanceReferenceGeometry(targetDefinitionId, reference.Xform);
        }

        // Both SkipUnresolved and any other outcome return the captured geometry, which still
        // points at the captured definition id. Only SkipUnresolved is logged.
        if (decision.Kind == RhinoInstanceDefinitionReferenceRelinkKind.SkipUnresolved)
        {
            RhinoApp.WriteLine(
                $"[Almetec Timeline] Preserved unresolved nested block reference '{objectPayload.IdentityId}' in definition '{payload.Name}' without relinking.");
        }

        return geometry;
    }

    private ObjectAttributes CreateRemappedAttributes(
        RhinoInstanceDefinitionObjectPayload objectPayload,
        ObjectAttributes sourceAttributes,
        GeometryBase geometry,
        string? parentIdentityId)
    {
        // Works on a copy so the deserialized source stays untouched. Clearing ObjectId leaves id
        // assignment to Rhino.
        var attributes = sourceAttributes.Duplicate();
        attributes.ObjectId = Guid.Empty;

        // A negative current layer index is clamped to 0, giving the planner a valid layer to fall
        // back on.
        var fallbackLayerIndex = Math.Max(_doc.Layers.CurrentLayerIndex, 0);
        var remapPlan = TimelineAttributeRemapPlanner.CreatePlan(
            objectPayload.SemanticAttributes,
            fallbackLayerIndex,
            CreateLayerIndexCatalog(),
            CreateMaterialIndexCatalog(),
            CreateLinetypeIndexCatalog(),
            CreateGroupIndexCatalog());
        attributes.LayerIndex = remapPlan.Layer.Index;
        attributes.MaterialIndex = remapPlan.Material.Index;
        attributes.LinetypeIndex = remapPlan.Linetype.Index;

        // Captured group memberships are dropped, and only groups the plan resolved to an index
        // are re-added. Unresolved groups are silently left out.
        attributes.RemoveFromAllGroups();
        foreach (var group in remapPlan.Groups)
        {
            if (group.Index is int groupIndex)
            {
                attributes.AddToGroup(groupIndex);
            }
        }

        attributes.SetUserString("almetec_timeline_id", objectPayload.IdentityId);
        // A reference with a parent id gets it written, and non-reference geometry has the key
        // removed. A reference without a parent id keeps whatever the source attributes held.
        if (geometry is InstanceReferenceGeometry && parentIdentityId is not null)
        {
            attributes.SetUserString("almetec_timeline_parent_id", parentIdentityId);
        }
        else if (geometry is not InstanceReferenceGeometry)
        {
            attributes.DeleteUserString("almetec_timeline_parent_id");
        }

        return attributes;
    }

    /// <summary>
    /// Only editable definitions whose identity is in the set are considered. An empty set returns
    /// before the document is scanned.
    /// </summary>
    private void PruneManagedOrphans(IReadOnlyList<string> orphanIdentityIds)
    {
        var orphanSet = orphanIdentityIds.ToHashSet(StringComparer.Ordinal);
        if (orphanSet.Count == 0)
        {
            return;
        }

        var orphans = OrderOrphansForDelete(EnumerateDefinitions()
            .Where(definition => IsManagedOrphan(definition, orphanSet))
            .ToArray());
        foreach (var definition in orphans)
        {
            // References are not deleted and the call runs quietly, so a definition still in use
            // fails to delete and is logged and kept.
            if (!_doc.InstanceDefinitions.Delete(definition.Index, false, true))
            {
                RhinoApp.WriteLine($"[Almetec Timeline] Preserved orphaned Rhino block definition '{definition.Name}' because it still has active references.");
            }
        }
    }

    /// <summary>
    /// Builds a graph of nested references limited to the orphans themselves. A depth-first
    /// post-order then lists each definition after the ones it contains, and the final reverse puts
    /// containers first. For example, A containing B is visited as B then A, reversed to A then B,
    /// so A's reference to B is gone before B is deleted.
    /// </summary>
    private IReadOnlyList<InstanceDefinition> OrderOrphansForDelete(IReadOnlyList<InstanceDefinition> definitions)
    {
        var definitionsByIdentity = definitions
            .Select(definition => new RhinoDefinitionIdentity(
                Definition: definition,
                IdentityId: RhinoTimelineIdentityManager.GetDefinitionIdentity(definition)))
            .Where(item => item.IdentityId is not null)
            .ToDictionary(item => item.IdentityId!, item => item.Definition, StringComparer.Ordinal);
        var dependenciesByIdentity = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var entry in definitionsByIdentity)
        {
            dependenciesByIdentity[entry.Key] = GetNestedDefinitionIdentityRefs(entry.Value)
                .Where(definitionsByIdentity.ContainsKey)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(identityId => identityId, StringComparer.Ordinal)
                .ToArray();
        }

        var deleteOrder = new List<InstanceDefinition>();
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);

        void VisitDefinition(string identityId)
        {
            if (visited.Contains(identityId))
            {
                return;
            }
            // A definition already on the current path signals a cycle. Returning stops the
            // recursion, and the cycle member is placed when its first visit finishes.
            if (!visiting.Add(identityId))
            {
                return;
            }

            foreach (var dependencyId in dependenciesByIdentity[identityId])
            {
                VisitDefinition(dependencyId);
            }

            visiting.Remove(identityId);
            visited.Add(identityId);
            deleteOrder.Add(definitionsByIdentity[identityId]);
        }

        // Roots are visited in ordinal name order so the delete order is stable between runs.
        foreach (var entry in definitionsByIdentity.OrderBy(item => item.Value.Name, StringComparer.Ordinal))
        {
            VisitDefinition(entry.Key);
        }

        deleteOrder.Reverse();
        return deleteOrder;
    }

    /// <summary>
    /// Only references whose target is a live definition with an identity are reported, one entry
    /// per reference, so duplicates are possible. The caller removes them with Distinct.
    /// </summary>
    private IReadOnlyList<string> GetNestedDefinitionIdentityRefs(InstanceDefinition definition)
    {
        var referencedIds = new List<string>();
        foreach (var obj in definition.GetObjects())
        {
            if (obj.Geometry is not InstanceReferenceGeometry reference)
            {
                continue;
            }

            var identityId = GetDefinitionIdentityById(reference.ParentIdefId);
            if (identityId is not null)
            {
                referencedIds.Add(identityId);
            }
        }

        return referencedIds;
    }

    /// <summary>
    /// Sorted ordinally so the same set always serializes to the same JSON string.
    /// </summary>
    private void WriteManagedDefinitionIdentities(IReadOnlySet<string> identityIds)
    {
        var json = JsonSerializer.Serialize(
            identityIds.OrderBy(identityId => identityId, StringComparer.Ordinal).ToArray(),
            JsonDefaults.Options);
        _doc.Strings.SetString("AlmetecTimeline", "almetec_timeline_instance_definitions", json);
    }

    /// <summary>
    /// A missing or blank value returns null, meaning there is no prior record. A stored empty
    /// array returns an empty set, so no orphan qualifies.
    /// </summary>
    private IReadOnlySet<string>? ReadManagedDefinitionIdentities()
    {
        var json = RhinoTimelineHelpers.NormalizeOptional(
            _doc.Strings.GetValue("AlmetecTimeline", "almetec_timeline_instance_definitions"));
        if (json is null)
        {
            return null;
        }

        var identityIds = JsonSerializer.Deserialize<string[]>(json, JsonDefaults.Options) ?? Array.Empty<string>();
        return identityIds.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Definitions without an identity are never orphans, so they are never deleted.
    /// </summary>
    private bool IsManagedOrphan(InstanceDefinition definition, IReadOnlySet<string> orphanIdentityIds)
    {
        var identityId = RhinoTimelineIdentityManager.GetDefinitionIdentity(definition);
        return identityId is not null && orphanIdentityIds.Contains(identityId);
    }

    /// <summary>
    /// The name fallback is accepted only when the named definition has no identity or the same
    /// one. A different identity throws rather than overwrite another managed definition.
    /// </summary>
    private InstanceDefinition? FindDefinition(RhinoInstanceDefinitionBlueprintPayload payload)
    {
        var byIdentity = FindDefinitionByIdentity(payload.IdentityId);
        if (byIdentity is not null)
        {
            return byIdentity;
        }

        var byName = FindDefinitionByName(payload.Name);
        if (byName is null)
        {
            return null;
        }

        var existingIdentityId = RhinoTimelineIdentityManager.GetDefinitionIdentity(byName);
        if (existingIdentityId is not null && !string.Equals(existingIdentityId, payload.IdentityId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Rhino block definition fallback for '{payload.Name}' found a different Timeline identity: {existingIdentityId}.");
        }

        return byName;
    }

    /// <summary>
    /// Searches editable definitions only. With EnumerateDefinitions' name order, the first
    /// alphabetical match wins if identities repeat.
    /// </summary>
    private InstanceDefinition? FindDefinitionByIdentity(string identityId) =>
        EnumerateDefinitions().FirstOrDefault(definition =>
            string.Equals(
                RhinoTimelineIdentityManager.GetDefinitionIdentity(definition),
                identityId,
                StringComparison.Ordinal));

    private InstanceDefinition? FindDefinitionByName(string name) =>
        EnumerateDefinitions().FirstOrDefault(definition =>
            string.Equals(definition.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Unlike FindDefinitionByIdentity, this searches every non-deleted definition, including ones
    /// EnumerateEditableDefinitions leaves out.
    /// </summary>
    private InstanceDefinition? FindActiveDefinitionByIdentity(string identityId) =>
        EnumerateActiveDefinitions().FirstOrDefault(definition =>
            string.Equals(
                RhinoTimelineIdentityManager.GetDefinitionIdentity(definition),
                identityId,
                StringComparison.Ordinal));

    /// <summary>
    /// A definition that FindId returns but that is marked deleted is treated as not found.
    /// </summary>
    private InstanceDefinition? FindDefinitionById(Guid definitionId)
    {
        var definition = _doc.InstanceDefinitions.FindId(definitionId);
        return definition is not null && !definition.IsDeleted
            ? definition
            : null;
    }

    private string? GetDefinitionIdentityById(Guid definitionId)
    {
        var definition = FindDefinitionById(definitionId);
        return definition is null
            ? null
            : RhinoTimelineIdentityManager.GetDefinitionIdentity(definition);
    }

    private IReadOnlyList<InstanceDefinition> EnumerateDefinitions() =>
        RhinoTimelineIdentityManager
            .EnumerateEditableDefinitions(_doc)
            .OrderBy(definition => definition.Name, StringComparer.Ordinal)
            .ToArray();

    private IReadOnlyList<InstanceDefinition> EnumerateActiveDefinitions() =>
        _doc.InstanceDefinitions
            .Where(definition => !definition.IsDeleted)
            .OrderBy(definition => definition.Name, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Definitions without an identity are left out, so the reconcile planner never counts them as
    /// existing or orphaned.
    /// </summary>
    private IReadOnlyList<string> EnumerateDefinitionIdentityIds() =>
        EnumerateDefinitions()
            .Select(RhinoTimelineIdentityManager.GetDefinitionIdentity)
            .Where(identityId => identityId is not null)
            .Select(identityId => identityId!)
            .ToArray();

    /// <summary>
    /// Layers are keyed by full path. Deleted, reference and pathless layers are excluded, so they
    /// can never be chosen as remap targets.
    /// </summary>
    private IReadOnlyList<TimelineNamedIndex> CreateLayerIndexCatalog()
    {
        var entries = new List<TimelineNamedIndex>();
        foreach (var layer in _doc.Layers)
        {
            var path = RhinoTimelineHelpers.NormalizeOptional(layer.FullPath);
            if (!layer.IsDeleted && !layer.IsReference && path is not null)
            {
                entries.Add(new TimelineNamedIndex(path, layer.Index));
            }
        }

        return entries;
    }

    /// <summary>
    /// Materials are keyed by name, with the same exclusions as layers.
    /// </summary>
    private IReadOnlyList<TimelineNamedIndex> CreateMaterialIndexCatalog()
    {
        var entries = new List<TimelineNamedIndex>();
        foreach (var material in _doc.Materials)
        {
            var name = RhinoTimelineHelpers.NormalizeOptional(material.Name);
            if (!material.IsDeleted && !material.IsReference && name is not null)
            {
                entries.Add(new TimelineNamedIndex(name, material.MaterialIndex));
            }
        }

        return entries;
    }

    /// <summary>
    /// Linetypes are keyed by name, with the same exclusions as layers.
    /// </summary>
    private IReadOnlyList<TimelineNamedIndex> CreateLinetypeIndexCatalog()
    {
        var entries = new List<TimelineNamedIndex>();
        foreach (var linetype in _doc.Linetypes)
        {
            var name = RhinoTimelineHelpers.NormalizeOptional(linetype.Name);
            if (!linetype.IsDeleted && !linetype.IsReference && name is not null)
            {
                entries.Add(new TimelineNamedIndex(name, linetype.LinetypeIndex));
            }
        }

        return entries;
    }

    /// <summary>
    /// Each live group is listed up to twice, under a "name:" key and an "id:" key with the GUID in
    /// D format. This lets the remap match a group by either.
    /// </summary>
    private IReadOnlyList<TimelineNamedIndex> CreateGroupIndexCatalog()
    {
        var entries = new List<TimelineNamedIndex>();
        for (var index = 0; index < _doc.Groups.Count; index++)
        {
            if (_doc.Groups[index] is not { } group || group.IsDeleted || group.IsReference || group.Index < 0)
            {
                continue;
            }

            var name = RhinoTimelineHelpers.NormalizeOptional(group.Name);
            if (name is not null)
            {
                entries.Add(new TimelineNamedIndex($"name:{name}", group.Index));
            }

            if (group.Id != Guid.Empty)
            {
                entries.Add(new TimelineNamedIndex($"id:{group.Id:D}", group.Index));
            }
        }

        return entries;
    }

    /// <summary>
    /// The format must equal Capture's string exactly. A payload that deserializes to null throws,
    /// naming the blueprint identity.
    /// </summary>
    private static RhinoInstanceDefinitionBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        if (!string.Equals(blueprint.Format, "application/vnd.almetec.timeline.rhino-instance-definition+json;version=1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unsupported Rhino block definition blueprint format: " + blueprint.Format);
        }

        return JsonSerializer.Deserialize<RhinoInstanceDefinitionBlueprintPayload>(blueprint.Payload, JsonDefaults.Options)
            ?? throw new InvalidOperationException("Invalid Rhino block definition blueprint payload: " + blueprint.IdentityId);
    }

    /// <summary>
    /// Throws, naming both the definition and object identities, when the JSON does not yield
    /// geometry.
    /// </summary>
    private static GeometryBase ReadGeometry(
        RhinoInstanceDefinitionObjectPayload objectPayload,
        string definitionIdentityId)
    {
        return CommonObject.FromJSON(objectPayload.GeometryJson) as GeometryBase
            ?? throw new InvalidOperationException("Invalid Rhino block definition object geometry payload: " + definitionIdentityId + "/" + objectPayload.IdentityId);
    }

    /// <summary>
    /// Throws the same way when the JSON does not yield object attributes.
    /// </summary>
    private static ObjectAttributes ReadAttributes(
        RhinoInstanceDefinitionObjectPayload objectPayload,
        string definitionIdentityId)
    {
        return CommonObject.FromJSON(objectPayload.AttributesJson) as ObjectAttributes
            ?? throw new InvalidOperationException("Invalid Rhino block definition object attribute payload: " + definitionIdentityId + "/" + objectPayload.IdentityId);
    }

    /// <summary>
    /// A value that NormalizeOptional maps to null counts as no parent id, which lets the fallback
    /// to the live target definition take over.
    /// </summary>
    private static string? GetParentIdentity(ObjectAttributes attributes) =>
        RhinoTimelineHelpers.NormalizeOptional(attributes.GetUserString("almetec_timeline_parent_id"));

    private static Point3d ToPoint3d(RhinoTimelinePoint point) =>
        new(point.X, point.Y, point.Z);

    /// <summary>
    /// Keeps user data in the JSON, so user data attached to geometry and attributes travels with
    /// the blueprint.
    /// </summary>
    private static SerializationOptions CreateSerializationOptions() =>
        new() { WriteUserData = true };

    /// <summary>
    /// Any limitation at all, including the always-present base point entry, makes the fidelity
    /// Partial.
    /// </summary>
    private static TimelineRestoreFidelity GetFidelity(IReadOnlyList<string> limitations) =>
        limitations.Count == 0 ? TimelineRestoreFidelity.Full : TimelineRestoreFidelity.Partial;

    /// <summary>
    /// Drops blank entries, removes duplicates in first-seen order and joins the rest with spaces.
    /// For example, base, nested-A, nested-A gives "base nested-A". The result is null when nothing
    /// remains.
    /// </summary>
    private static string? CombineLimitations(IReadOnlyList<string> limitations)
    {
        var distinct = limitations.Where(limitation => !string.IsNullOrWhiteSpace(limitation)).Distinct(StringComparer.Ordinal).ToArray();
        return distinct.Length == 0 ? null : string.Join(" ", distinct);
    }
}
