/*
 * Restores saved timeline object states into a Rhino document by adding or replacing objects
 * matched by a stored identity string, then deleting managed objects whose identities the planner
 * reports as orphans. RestoreRestorableObjectsToDoc unlocks the locked layers for the whole run
 * and asks TimelineIdentityReconcilePlanner for per-identity decisions and orphan identities. It
 * then applies the decisions in plan order. Each object's geometry may have its block instance
 * reference relinked to a definition found by identity. Its layer, material, linetype and groups
 * are remapped by name against the current document tables. If any step throws, the objects added
 * so far are deleted before the exception propagates, and the layer lock flags are put back on
 * exit.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal static class RhinoTimelineObjectRestorer
{
    /// <summary>
    /// Returns identity ids in the order they were restored. A duplicate identity in objectStates
    /// makes the ToDictionary below throw before anything is added, so the rollback has nothing to
    /// delete.
    /// </summary>
    internal static IReadOnlyList<string> RestoreRestorableObjectsToDoc(
        RhinoDoc doc,
        IReadOnlyList<RhinoTimelineObjectStateReader.RhinoRestorableObjectState> objectStates)
    {
        // Holds only the Rhino ids of newly added objects, because these are the only changes the
        // catch block undoes.
        var addedObjects = new List<Guid>(objectStates.Count);
        // The scope is created before the try, so on failure the rollback in the catch still runs
        // with the layers unlocked and can delete objects added onto locked layers. Dispose then
        // restores each layer's captured lock flag by Id, and skips layers that no longer exist.
        using var unlockedLayers = RestoreLayerLockScope.Unlock(doc);

        try
        {
            // Taken before any change, so the plan compares the saved identities against the
            // document as it was when the call began.
            var existingObjects = EnumerateManagedDocumentObjects(doc);
            var plan = TimelineIdentityReconcilePlanner.CreatePlan(
                activeIdentityIds: existingObjects.Select(item => item.IdentityId).ToArray(),
                restoreIdentityIds: objectStates.Select(state => state.IdentityId).ToArray());
            // Two document objects with the same identity string make this throw; ordinal
            // comparison means identities differing only in case are distinct keys.
            var existingById = existingObjects.ToDictionary(
                item => item.IdentityId,
                item => item.RhinoObject,
                StringComparer.Ordinal);
            var stateById = objectStates.ToDictionary(
                state => state.IdentityId,
                StringComparer.Ordinal);
            var restoredOrder = new List<string>(objectStates.Count);

            // The plan's decision order, not the order of objectStates, sets the order of the
            // returned list.
            foreach (var decision in plan.RestoreDecisions)
            {
                // The indexer throws KeyNotFoundException if the planner yields an identity not in
                // objectStates; that also lands in the catch and triggers rollback.
                var state = stateById[decision.IdentityId];

                if (decision.Kind == TimelineIdentityRestoreKind.Add)
                {
                    var addedId = AddRestorableObject(doc, state);
                    // An empty Guid from the add path means Rhino rejected the object. Throwing
                    // here makes the catch delete every object added earlier in this loop.
                    if (addedId == Guid.Empty)
                        throw new InvalidOperationException($"Failed to restore Rhino Timeline object {state.IdentityId}.");

                    addedObjects.Add(addedId);
                    restoredOrder.Add(state.IdentityId);
                    continue;
                }

                // Any decision that is not Add is handled as a replacement, so an existing object
                // with that identity must have been found in the snapshot.
                if (!existingById.TryGetValue(state.IdentityId, out var existing))
                    throw new InvalidOperationException($"Rhino Timeline reconcile plan lost existing object {state.IdentityId}.");

                ReplaceRestorableObject(doc, existing, state);
                restoredOrder.Add(state.IdentityId);
            }

            // Orphans are removed only after every add and replace succeeded; a failed delete
            // throws into the same catch.
            DeleteManagedOrphans(doc, plan.OrphanIdentityIds);
            RhinoLayerDomain.PruneManagedOrphans(doc);

            return restoredOrder;
        }
        catch
        {
            // Deletes each id recorded in addedObjects and ignores the delete results, then
            // rethrows the original exception unchanged.
            RollbackRestoredObjects(doc, addedObjects);
            throw;
        }
    }

    /// <summary>
    /// Attributes are built with an empty ObjectId, so the new object gets an id assigned by Rhino
    /// rather than one stored in the state.
    /// </summary>
    private static Guid AddRestorableObject(
        RhinoDoc doc,
        RhinoTimelineObjectStateReader.RhinoRestorableObjectState state)
    {
        var geometry = CreateRemappedGeometry(doc, state);
        var attributes = CreateRemappedAttributes(doc, state, Guid.Empty);

        // The route comes from the saved state; an unknown route throws, which the caller's catch
        // turns into a rollback.
        return state.Route switch
        {
            TimelineRestoreObjectRoute.AddObject => doc.Objects.Add(geometry, attributes),
            TimelineRestoreObjectRoute.AddClippingPlaneSurface => AddRestorableClippingPlaneSurface(doc, state, attributes),
            _ => throw new InvalidOperationException($"Unsupported Rhino Timeline restore route: {state.Route}"),
        };
    }

    private static Guid AddRestorableClippingPlaneSurface(
        RhinoDoc doc,
        RhinoTimelineObjectStateReader.RhinoRestorableObjectState state,
        ObjectAttributes attributes)
    {
        // The clipping-plane route requires the saved geometry to be a ClippingPlaneSurface; any
        // other type throws.
        if (state.Geometry is not ClippingPlaneSurface clippingPlane)
            throw new InvalidOperationException($"Rhino Timeline restore route mismatch for {state.IdentityId}.");

        return doc.Objects.AddClippingPlaneSurface(clippingPlane, attributes, null, false);
    }

    private static void ReplaceRestorableObject(
        RhinoDoc doc,
        RhinoObject existing,
        RhinoTimelineObjectStateReader.RhinoRestorableObjectState state)
    {
        // Object-level locks are separate from the layer locks lifted by the scope, so a locked
        // object is unlocked here before it is changed.
        UnlockIfNeeded(doc, existing);

        var geometry = CreateRemappedGeometry(doc, state);
        if (!doc.Objects.Replace(existing.Id, geometry, true))
            throw new InvalidOperationException($"Failed to replace Rhino Timeline object {state.IdentityId}.");

        // The object is looked up again by id rather than reusing existing, so ModifyAttributes
        // receives the object now in the table after Replace.
        var replaced = doc.Objects.FindId(existing.Id)
            ?? throw new InvalidOperationException($"Replaced Rhino Timeline object cannot be found: {state.IdentityId}.");
        // Passing the replaced object's id keeps the attributes tied to the same object instead of
        // an empty id.
        var attributes = CreateRemappedAttributes(doc, state, replaced.Id);

        if (!doc.Objects.ModifyAttributes(replaced, attributes, quiet: true))
            throw new InvalidOperationException($"Failed to update Rhino Timeline object attributes {state.IdentityId}.");
    }

    /// <summary>
    /// Returns the saved geometry unchanged unless it is a block instance whose attributes name a
    /// parent definition identity and the planner decides to relink. In that case a new reference
    /// to the matching definition is built with the same transform.
    /// </summary>
    private static GeometryBase CreateRemappedGeometry(
        RhinoDoc doc,
        RhinoTimelineObjectStateReader.RhinoRestorableObjectState state)
    {
        if (state.Geometry is not InstanceReferenceGeometry instanceReference)
            return state.Geometry;

        var parentDefinitionIdentity = RhinoTimelineHelpers.NormalizeOptional(state.Attributes.GetUserString("almetec_timeline_parent_id"));
        if (parentDefinitionIdentity is null)
            return state.Geometry;

        var targetDefinition = FindDefinitionByIdentity(doc, parentDefinitionIdentity);
        // The definition the saved reference points to by Guid, or null if it is gone or deleted;
        // its identity tells the planner whether the old link still fits.
        var preservedDefinition = FindDefinitionById(doc, instanceReference.ParentIdefId);
        var relinkDecision = RhinoInstanceDefinitionRestorePlanner.CreateReferenceRelinkDecision(
            parentDefinitionIdentity,
            instanceReference.ParentIdefId,
            targetDefinition?.Id,
            preservedDefinition is null
                ? null
                : RhinoTimelineIdentityManager.GetDefinitionIdentity(preservedDefinition));

        if (relinkDecision.Kind == RhinoInstanceDefinitionReferenceRelinkKind.Relink &&
            relinkDecision.TargetDefinitionId is Guid targetDefinitionId)
        {
            return new InstanceReferenceGeometry(targetDefinitionId, instanceReference.Xform);
        }

        // Any decision other than Relink keeps the saved geometry; only SkipUnresolved is reported
        // to the command line.
        if (relinkDecision.Kind == RhinoInstanceDefinitionReferenceRelinkKind.SkipUnresolved)
            RhinoApp.WriteLine($"[Almetec Timeline] Preserved unresolved block instance reference for object {state.IdentityId} without relinking.");

        return state.Geometry;
    }

    private static ObjectAttributes CreateRemappedAttributes(
        RhinoDoc doc,
        RhinoTimelineObjectStateReader.RhinoRestorableObjectState state,
        Guid objectId)
    {
        // Working on a duplicate leaves the saved state's attributes untouched, so the same state
        // can be restored again from its stored values.
        var attributes = state.Attributes.Duplicate();
        attributes.ObjectId = objectId;

        // Clamps a negative current layer index to 0, for example -1 becomes 0, so the fallback
        // always points at a table slot.
        var fallbackLayerIndex = Math.Max(doc.Layers.CurrentLayerIndex, 0);
        var plan = TimelineAttributeRemapPlanner.CreatePlan(
            semanticAttributes: state.SemanticAttributes,
            fallbackLayerIndex: fallbackLayerIndex,
            layerFullPaths: CreateLayerIndexCatalog(doc),
            materialNames: CreateMaterialIndexCatalog(doc),
            linetypeNames: CreateLinetypeIndexCatalog(doc),
            groupReferences: CreateGroupIndexCatalog(doc));

        // The planner's indexes replace the saved ones, which may refer to table positions from a
        // different document state.
        attributes.LayerIndex = plan.Layer.Index;
        attributes.MaterialIndex = plan.Material.Index;
        attributes.LinetypeIndex = plan.Linetype.Index;
        // Group membership is cleared and rebuilt from the plan; groups the planner could not
        // resolve have a null Index and are left out.
        attributes.RemoveFromAllGroups();
        foreach (var group in plan.Groups)
        {
            if (group.Index is int groupIndex)
                attributes.AddToGroup(groupIndex);
        }

        // The identity string is written back under the timeline key, so the restored object
        // carries the same identity as its saved state.
        attributes.SetUserString("almetec_timeline_id", state.IdentityId);
        WriteRemapNotes(state.IdentityId, plan);

        return attributes;
    }

    /// <summary>
    /// Returns the first non-deleted definition in table order whose identity matches exactly under
    /// ordinal comparison, or null when none does.
    /// </summary>
    private static InstanceDefinition? FindDefinitionByIdentity(RhinoDoc doc, string identityId)
    {
        return doc.InstanceDefinitions
            .Where(definition => !definition.IsDeleted)
            .FirstOrDefault(definition => string.Equals(
                RhinoTimelineIdentityManager.GetDefinitionIdentity(definition),
                identityId,
                StringComparison.Ordinal));
    }

    private static InstanceDefinition? FindDefinitionById(RhinoDoc doc, Guid definitionId)
    {
        var definition = doc.InstanceDefinitions.FindId(definitionId);
        return definition is not null && !definition.IsDeleted ? definition : null;
    }

    /// <summary>
    /// Catalog entries pair a layer full path with its index; deleted layers, reference layers and
    /// layers whose normalized path is null are left out.
    /// </summary>
    private static IReadOnlyList<TimelineNamedIndex> CreateLayerIndexCatalog(RhinoDoc doc)
    {
        var results = new List<TimelineNamedIndex>();
        foreach (var layer in doc.Layers)
        {
            var name = RhinoTimelineHelpers.NormalizeOptional(layer.FullPath);
            if (!layer.IsDeleted && !layer.IsReference && name is not null)
                results.Add(new TimelineNamedIndex(name, layer.Index));
        }

        return results;
    }

    private static IReadOnlyList<TimelineNamedIndex> CreateMaterialIndexCatalog(RhinoDoc doc)
    {
        var results = new List<TimelineNamedIndex>();
        foreach (var material in doc.Materials)
        {
            var name = RhinoTimelineHelpers.NormalizeOptional(material.Name);
            if (!material.IsDeleted && !material.IsReference && name is not null)
                results.Add(new TimelineNamedIndex(name, material.MaterialIndex));
        }

        return results;
    }

    private static IReadOnlyList<TimelineNamedIndex> CreateLinetypeIndexCatalog(RhinoDoc doc)
    {
        var results = new List<TimelineNamedIndex>();
        foreach (var linetype in doc.Linetypes)
        {
            var name = RhinoTimelineHelpers.NormalizeOptional(linetype.Name);
            if (!linetype.IsDeleted && !linetype.IsReference && name is not null)
                results.Add(new TimelineNamedIndex(name, linetype.LinetypeIndex));
        }

        return results;
    }

    /// <summary>
    /// Each usable group can add two entries, one keyed by name and one by id. A group named Frame
    /// at index 3 yields "name:Frame" and "id:" plus its Guid in D format, both mapping to 3.
    /// </summary>
    private static IReadOnlyList<TimelineNamedIndex> CreateGroupIndexCatalog(RhinoDoc doc)
    {
        var results = new List<TimelineNamedIndex>();
        for (var i = 0; i < doc.Groups.Count; i++)
        {
            var group = doc.Groups[i];
            if (group is null || group.IsDeleted || group.IsReference || group.Index < 0)
                continue;

            var name = RhinoTimelineHelpers.NormalizeOptional(group.Name);
            if (name is not null)
                results.Add(new TimelineNamedIndex($"name:{name}", group.Index));

            if (group.Id != Guid.Empty)
                results.Add(new TimelineNamedIndex($"id:{group.Id:D}", group.Index));
        }

        return results;
    }

    /// <summary>
    /// Gathers every layer, material, linetype and group reference the planner could not match and
    /// prints them as one comma-separated line, for example "layer 'Walls', group 'name:Frame'".
    /// </summary>
    private static void WriteRemapNotes(string identityId, TimelineAttributeRemapPlan plan)
    {
        var missing = new List<string>();
        AddMissingIndex(missing, "layer", plan.Layer);
        AddMissingIndex(missing, "material", plan.Material);
        AddMissingIndex(missing, "linetype", plan.Linetype);

        foreach (var group in plan.Groups)
        {
            if (group.Status == TimelineAttributeRemapStatus.MissingSemanticReference)
                missing.Add($"group '{group.SemanticReference}'");
        }

        if (missing.Count > 0)
            RhinoApp.WriteLine($"[Almetec Timeline] Restore used attribute fallback for {identityId}: {string.Join(", ", missing)}.");
    }

    private static void AddMissingIndex(
        List<string> missing,
        string label,
        TimelineAttributeIndexRemapDecision decision)
    {
        if (decision.Status == TimelineAttributeRemapStatus.MissingSemanticReference)
            missing.Add($"{label} '{decision.SemanticReference}'");
    }

    /// <summary>
    /// The document is enumerated again, not the earlier snapshot, so the objects deleted are the
    /// ones in the table after the replacements.
    /// </summary>
    private static void DeleteManagedOrphans(
        RhinoDoc doc,
        IReadOnlyList<string> orphanIdentityIds)
    {
        var orphanIds = orphanIdentityIds.ToHashSet(StringComparer.Ordinal);
        if (orphanIds.Count == 0)
            return;

        foreach (var item in EnumerateManagedDocumentObjects(doc))
        {
            if (!orphanIds.Contains(item.IdentityId))
                continue;

            UnlockIfNeeded(doc, item.RhinoObject);
            if (!doc.Objects.Delete(item.RhinoObject.Id, quiet: true))
                throw new InvalidOperationException($"Failed to delete orphaned Rhino Timeline object {item.IdentityId}.");
        }
    }

    /// <summary>
    /// Only objects that are not deleted, are not detail views, and carry an identity string are
    /// treated as managed.
    /// </summary>
    private static IReadOnlyList<RhinoManagedObject> EnumerateManagedDocumentObjects(RhinoDoc doc)
    {
        var results = new List<RhinoManagedObject>();
        foreach (var obj in doc.Objects)
        {
            if (ShouldSkipManagedObject(obj))
                continue;

            var identityId = RhinoTimelineIdentityManager.GetObjectIdentity(obj);
            if (identityId is not null)
                results.Add(new RhinoManagedObject(obj, identityId));
        }

        return results;
    }

    private static bool ShouldSkipManagedObject(RhinoObject obj)
    {
        return
            obj.IsDeleted ||
            obj.Geometry is DetailView;
    }

    /// <summary>
    /// ignoreLayerMode lets the object be unlocked without regard to its layer's state; a failed
    /// unlock throws.
    /// </summary>
    private static void UnlockIfNeeded(RhinoDoc doc, RhinoObject rhinoObject)
    {
        if (!rhinoObject.IsLocked)
            return;

        if (!doc.Objects.Unlock(rhinoObject.Id, ignoreLayerMode: true))
            throw new InvalidOperationException($"Failed to unlock Rhino Timeline object {rhinoObject.Id:D}.");
    }

    private static void RollbackRestoredObjects(RhinoDoc doc, IReadOnlyList<Guid> addedObjectIds)
    {
        foreach (var addedObjectId in addedObjectIds)
            doc.Objects.Delete(addedObjectId, quiet: true);
    }

    private sealed record RhinoManagedObject(RhinoObject RhinoObject, string IdentityId);

    /// <summary>
    /// Disposable scope that unlocks every locked layer while a restore runs and later restores
    /// each layer's captured lock flag.
    /// </summary>
    private sealed class RestoreLayerLockScope : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoLayerLockState> _layerLocks;
        private bool _disposed;

        private RestoreLayerLockScope(RhinoDoc doc, List<RhinoLayerLockState> layerLocks)
        {
            _doc = doc;
            _layerLocks = layerLocks;
        }

        /// <summary>
        /// Every layer's flag is captured before any is changed; only the layers that were locked
        /// are then unlocked.
        /// </summary>
        public static RestoreLayerLockScope Unlock(RhinoDoc doc)
        {
            var layerLocks = new List<RhinoLayerLockState>();
            foreach (var layer in doc.Layers)
                layerLocks.Add(new RhinoLayerLockState(layer.Id, layer.IsLocked));

            foreach (var layerLock in layerLocks.Where(layerLock => layerLock.IsLocked))
                SetLayerLockState(doc, layerLock.LayerId, isLocked: false);

            return new RestoreLayerLockScope(doc, layerLocks);
        }

        /// <summary>
        /// The _disposed flag makes a second Dispose call do nothing, so lock flags are not
        /// rewritten twice.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            foreach (var layerLock in _layerLocks)
                SetLayerLockState(_doc, layerLock.LayerId, layerLock.IsLocked);
        }

        /// <summary>
        /// Skips layers that can no longer be found and layers already in the wanted state, so
        /// Modify runs only for a real change.
        /// </summary>
        private static void SetLayerLockState(RhinoDoc doc, Guid layerId, bool isLocked)
        {
            var layer = doc.Layers.FindId(layerId);
            if (layer is null || layer.IsLocked == isLocked)
                return;

            layer.IsLocked = isLocked;
            doc.Layers.Modify(layer, layerId, quiet: true);
        }
    }

    /// <summary>
    /// Pairs a layer's Id with its lock flag as captured before unlocking; the Id is used rather
    /// than the index to find the layer again.
    /// </summary>
    private readonly record struct RhinoLayerLockState(Guid LayerId, bool IsLocked);
}
