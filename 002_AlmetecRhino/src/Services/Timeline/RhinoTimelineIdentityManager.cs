/*
 * Maintains Timeline identity strings on a Rhino document's instance definitions, objects inside
 * definitions, document objects and table items. Most owners keep the id under
 * "almetec_timeline_id" in a user dictionary or attribute user string, while render materials use
 * their render-content Id itself. The Ensure passes walk owners in a fixed order with one shared
 * seen-set, so where duplicates are resolved the first holder of an id keeps it, and each new id
 * is logged in a caller-supplied report. The commit path groups owners by id, keeps one per group
 * against a prior snapshot, then refreshes instance references' parent ids. Repository, branch and
 * head markers sit in the document string table.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Linq;
using Almetec.Core.Services.Timeline;
using RhinoObject = Rhino.DocObjects.RhinoObject;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// All members are static and hold no state of their own; every call reads and writes the RhinoDoc
/// passed in, so results reflect the document at call time.
/// </summary>
internal static class RhinoTimelineIdentityManager
{
    /// <summary>
    /// Runs definitions, definition objects, table items and document objects in that order over
    /// one shared seen-set, so an id stays with the first owner met in this order and any later
    /// holder gets a new id. With preserveExistingIds false every owner gets a new id, and all of
    /// them are logged as assigned, not as duplicates.
    /// </summary>
    public static void EnsureAllIdentities(
        RhinoDoc doc,
        bool preserveExistingIds,
        RhinoIdentityMutationReport mutation)
    {
        // Ordinal comparison means ids differing only in letter case count as different
        // identities.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        EnsureDefinitionIdentities(doc, preserveExistingIds, resolveDuplicates: true, seen, mutation);
        EnsureDefinitionObjectIdentities(doc, preserveExistingIds, resolveDuplicates: true, seen, mutation);
        EnsureTableItemIdentities(doc, preserveExistingIds, resolveDuplicates: true, seen, mutation);
        EnsureDocumentObjectIdentities(doc, preserveExistingIds, resolveDuplicates: true, seen, mutation);
    }

    /// <summary>
    /// Keeps every existing id and resolves clashes among definitions, definition objects and table
    /// items, but document objects only receive ids where they have none, so a document object
    /// sharing an id with another owner keeps it.
    /// </summary>
    public static void EnsureCaptureIdentities(
        RhinoDoc doc,
        RhinoIdentityMutationReport mutation)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);

        EnsureDefinitionIdentities(doc, preserveExistingIds: true, resolveDuplicates: true, seen, mutation);
        EnsureDefinitionObjectIdentities(doc, preserveExistingIds: true, resolveDuplicates: true, seen, mutation);
        EnsureTableItemIdentities(doc, preserveExistingIds: true, resolveDuplicates: true, seen, mutation);
        // With resolveDuplicates false, EnsureObjectIdentity never evaluates the seen.Add test, so
        // no document object is reassigned because of a clash.
        EnsureDocumentObjectIdentities(doc, preserveExistingIds: true, resolveDuplicates: false, seen, mutation);
    }

    /// <summary>
    /// Writes definitions through their user dictionary, with no table Modify call. The clash test
    /// is folded into shouldAssign; because of short-circuiting, seen.Add(existing) runs only when
    /// ids are preserved and one exists, so a kept id is registered by that same test.
    /// </summary>
    private static void EnsureDefinitionIdentities(
        RhinoDoc doc,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        foreach (var definition in EnumerateEditableDefinitions(doc))
        {
            var existing = GetDefinitionIdentity(definition);
            // Example: preserve on, two definitions both holding id X; the first adds X to seen
            // and keeps it, for the second seen.Add fails, shouldAssign turns true and it gets a
            // new id logged as a reassigned duplicate.
            var shouldAssign = !preserveExistingIds ||
                existing is null ||
                (resolveDuplicates && !seen.Add(existing));
            if (!shouldAssign)
            {
                continue;
            }

            var id = RhinoTimelineHelpers.NewIdentityId();
            definition.UserDictionary.Set("almetec_timeline_id", id);
            seen.Add(id);
            // When ids are not preserved, every replacement is logged as an assignment, even if
            // the old id also clashed.
            if (existing is null || !preserveExistingIds)
            {
                mutation.AssignedIdentityIds.Add(id);
            }
            else
            {
                mutation.ReassignedDuplicateIdentityIds.Add(id);
            }
        }
    }

    /// <summary>
    /// Objects inside definitions go through the same per-object routine as model objects and share
    /// the seen-set, so when duplicates are resolved a clash between a definition object and a
    /// later document object goes in favour of the definition object.
    /// </summary>
    private static void EnsureDefinitionObjectIdentities(
        RhinoDoc doc,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        foreach (var definition in EnumerateEditableDefinitions(doc))
        {
            foreach (var obj in definition.GetObjects())
            {
                EnsureObjectIdentity(doc, obj, preserveExistingIds, resolveDuplicates, seen, mutation);
            }
        }
    }

    private static void EnsureDocumentObjectIdentities(
        RhinoDoc doc,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        foreach (var obj in doc.Objects)
        {
            EnsureObjectIdentity(doc, obj, preserveExistingIds, resolveDuplicates, seen, mutation);
        }
    }

    private static void EnsureTableItemIdentities(
        RhinoDoc doc,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        // ToArray finishes enumerating every table before any stamp calls Modify on those same
        // tables.
        foreach (var owner in EnumerateTableIdentityOwners(doc).ToArray())
        {
            EnsureTableItemIdentity(doc, owner, preserveExistingIds, resolveDuplicates, seen, mutation);
        }
    }

    /// <summary>
    /// Same keep-or-assign decision as for objects, but the write goes through
    /// StampTableOwnerIdentity, which throws if the table rejects the change; for render materials
    /// the new id must also parse as a GUID.
    /// </summary>
    private static void EnsureTableItemIdentity(
        RhinoDoc doc,
        RhinoIdentityOwner owner,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        var existing = owner.IdentityId;
        var shouldAssign = !preserveExistingIds || existing is null;
        var wasDuplicateResolution = false;

        // Reaching seen.Add requires shouldAssign false, which means ids are preserved and
        // existing is non-null, so the null-forgiving operator holds.
        if (!shouldAssign && resolveDuplicates && !seen.Add(existing!))
        {
            shouldAssign = true;
            wasDuplicateResolution = true;
        }

        if (!shouldAssign)
        {
            // Here existing is always non-null; if resolveDuplicates was true it was already added
            // by the test above, otherwise this is what registers it for later passes.
            if (existing is not null)
            {
                seen.Add(existing);
            }

            return;
        }

        var id = RhinoTimelineHelpers.NewIdentityId();
        StampTableOwnerIdentity(doc, owner, id);
        seen.Add(id);
        if (wasDuplicateResolution)
        {
            mutation.ReassignedDuplicateIdentityIds.Add(id);
        }
        else
        {
            mutation.AssignedIdentityIds.Add(id);
        }
    }

    /// <summary>
    /// Works on a duplicate of the attributes and writes it back once, through ReplaceAttributes,
    /// only when the id or the parent-id string changed; unchanged objects are not rewritten.
    /// Deleted objects are skipped entirely.
    /// </summary>
    private static void EnsureObjectIdentity(
        RhinoDoc doc,
        RhinoObject obj,
        bool preserveExistingIds,
        bool resolveDuplicates,
        HashSet<string> seen,
        RhinoIdentityMutationReport mutation)
    {
        if (obj.IsDeleted)
        {
            return;
        }

        // All edits go to this copy; nothing reaches the object until ReplaceAttributes below.
        var attributes = obj.Attributes.Duplicate();
        var existing = RhinoTimelineHelpers.NormalizeOptional(attributes.GetUserString("almetec_timeline_id"));
        var shouldAssign = !preserveExistingIds || existing is null;
        var wasDuplicateResolution = false;

        if (!shouldAssign && resolveDuplicates && !seen.Add(existing!))
        {
            shouldAssign = true;
            wasDuplicateResolution = true;
        }

        if (shouldAssign)
        {
            var id = RhinoTimelineHelpers.NewIdentityId();
            attributes.SetUserString("almetec_timeline_id", id);
            seen.Add(id);
            if (wasDuplicateResolution)
            {
                mutation.ReassignedDuplicateIdentityIds.Add(id);
            }
            else
            {
                mutation.AssignedIdentityIds.Add(id);
            }
        }
        else if (existing is not null)
        {
            seen.Add(existing);
        }

        // The parent-id refresh runs even when the id is kept, so an instance reference whose
        // definition got a new id earlier in the same pass picks up that id.
        var parentChanged = UpdateParentIdentity(doc, obj, attributes);
        if (shouldAssign || parentChanged)
        {
            RhinoTimelineObjectStateReader.ReplaceAttributes(obj, attributes);
        }
    }

    /// <summary>
    /// Finds every identity held by more than one live owner of any kind, keeps one owner per group
    /// and gives each other owner a fresh id logged as a reassigned duplicate. ToDictionary throws
    /// if two previous states share an identity. Example: two document objects hold X and the
    /// previous X state names Rhino object A; A keeps X and the other gets a new id.
    /// </summary>
    public static void ResolveDuplicateIdentitiesForCommit(
        RhinoDoc doc,
        IReadOnlyList<RhinoTimelineObjectStateReader.RhinoPreviousObjectState> previousObjects,
        RhinoIdentityMutationReport mutation)
    {
        var previousByIdentity = previousObjects.ToDictionary(
            item => item.IdentityId,
            StringComparer.Ordinal);
        // Owners without an id are dropped here, so this method never hands out first-time ids.
        var duplicates = EnumerateIdentityOwners(doc)
            .Where(owner => owner.IdentityId is not null)
            .GroupBy(owner => owner.IdentityId!, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .ToArray();

        foreach (var group in duplicates)
        {
            // TryGetValue leaves previous null when the id has no prior state, and the keeper then
            // falls back to the first owner in enumeration order.
            previousByIdentity.TryGetValue(group.Key, out var previous);

            var keeper = SelectDuplicateKeeper(doc, group, previous);
            foreach (var candidate in group)
            {
                if (IsSameOwner(candidate, keeper))
                {
                    continue;
                }

                var newId = ReassignOwnerIdentity(doc, candidate);
                mutation.ReassignedDuplicateIdentityIds.Add(newId);
            }
        }

        // Runs after every reassignment, because a definition that lost its id in a group changes
        // the parent-id its instance references must carry.
        EnsureParentIdentityReferences(doc);
    }

    /// <summary>
    /// Builds a snapshot list in a fixed order: each editable definition followed by its
    /// non-deleted objects, then table items, then non-deleted document objects. This order decides
    /// the fallback keeper in SelectDuplicateKeeper, and each owner's IdentityId is the value read
    /// at this moment.
    /// </summary>
    private static IReadOnlyList<RhinoIdentityOwner> EnumerateIdentityOwners(RhinoDoc doc)
    {
        var owners = new List<RhinoIdentityOwner>();

        foreach (var definition in EnumerateEditableDefinitions(doc))
        {
            owners.Add(RhinoIdentityOwner.ForDefinition(
                definition,
                GetDefinitionIdentity(definition)));

            foreach (var obj in definition.GetObjects())
            {
                if (!obj.IsDeleted)
                {
                    owners.Add(RhinoIdentityOwner.ForDefinitionObject(
                        obj,
                        GetObjectIdentity(obj)));
                }
            }
        }

        owners.AddRange(EnumerateTableIdentityOwners(doc));

        foreach (var obj in doc.Objects)
        {
            if (!obj.IsDeleted)
            {
                owners.Add(RhinoIdentityOwner.ForDocumentObject(obj, GetObjectIdentity(obj)));
            }
        }

        return owners;
    }

    /// <summary>
    /// Tries in turn the candidate whose Rhino object Id equals the previous RhinoObjectId, then
    /// the first object with equal geometry and equivalent attribute state, then the first with
    /// equal geometry alone, and finally the first candidate. Definitions and table items carry no
    /// RhinoObject, so they can only win through that last fallback.
    /// </summary>
    private static RhinoIdentityOwner SelectDuplicateKeeper(
        RhinoDoc doc,
        IEnumerable<RhinoIdentityOwner> candidates,
        RhinoTimelineObjectStateReader.RhinoPreviousObjectState? previous)
    {
        // Materialised because the candidates are scanned several times below.
        var candidateList = candidates.ToList();
        if (previous is null)
        {
            return candidateList[0];
        }

        var byPreviousRhinoId = candidateList.FirstOrDefault(candidate =>
            candidate.RhinoObject is not null && candidate.RhinoObject.Id == previous.RhinoObjectId);
        if (byPreviousRhinoId is not null)
        {
            return byPreviousRhinoId;
        }

        foreach (var candidate in candidateList.Where(candidate => candidate.RhinoObject is not null))
        {
            var obj = candidate.RhinoObject!;
            if (!GeometryBase.GeometryEquals(obj.Geometry, previous.Geometry))
            {
                continue;
            }

            var state = RhinoTimelineObjectStateReader.CreateAttributeState(doc, obj.Attributes);
            if (TimelineAttributeComparer.AreEquivalent(state, previous.Attributes))
            {
                return candidate;
            }
        }

        return candidateList.FirstOrDefault(candidate =>
            candidate.RhinoObject is not null &&
            GeometryBase.GeometryEquals(candidate.RhinoObject.Geometry, previous.Geometry))
            ?? candidateList[0];
    }

    /// <summary>
    /// Compares owners by the Id of the wrapped Rhino item rather than by record equality; render
    /// materials have no such check and are compared by reference.
    /// </summary>
    private static bool IsSameOwner(RhinoIdentityOwner left, RhinoIdentityOwner right)
    {
        if (left.Kind != right.Kind)
        {
            return false;
        }

        return left.Kind switch
        {
            RhinoIdentityOwnerKind.Definition => left.Definition!.Id == right.Definition!.Id,
            RhinoIdentityOwnerKind.DefinitionObject => left.RhinoObject!.Id == right.RhinoObject!.Id,
            RhinoIdentityOwnerKind.DocumentObject => left.RhinoObject!.Id == right.RhinoObject!.Id,
            RhinoIdentityOwnerKind.Layer => left.Layer!.Id == right.Layer!.Id,
            RhinoIdentityOwnerKind.RenderMaterial => ReferenceEquals(left.RenderMaterial, right.RenderMaterial),
            RhinoIdentityOwnerKind.Material => left.Material!.Id == right.Material!.Id,
            RhinoIdentityOwnerKind.Linetype => left.Linetype!.Id == right.Linetype!.Id,
            RhinoIdentityOwnerKind.HatchPattern => left.HatchPattern!.Id == right.HatchPattern!.Id,
            RhinoIdentityOwnerKind.DimensionStyle => left.DimensionStyle!.Id == right.DimensionStyle!.Id,
            _ => false,
        };
    }

    /// <summary>
    /// Routes by what the owner wraps: definitions write their user dictionary, both object kinds
    /// go through ReassignObjectIdentity, and anything else is a table item handled by
    /// StampTableOwnerIdentity.
    /// </summary>
    private static string ReassignOwnerIdentity(RhinoDoc doc, RhinoIdentityOwner owner)
    {
        if (owner.Kind == RhinoIdentityOwnerKind.Definition)
        {
            return ReassignDefinitionIdentity(owner.Definition!);
        }

        if (owner.RhinoObject is not null)
        {
            return ReassignObjectIdentity(doc, owner.RhinoObject);
        }

        var id = RhinoTimelineHelpers.NewIdentityId();
        StampTableOwnerIdentity(doc, owner, id);
        return id;
    }

    /// <summary>
    /// Writes the user dictionary only; instance references of this definition keep the old
    /// parent-id until EnsureParentIdentityReferences or UpdateParentIdentity runs over them.
    /// </summary>
    private static string ReassignDefinitionIdentity(InstanceDefinition definition)
    {
        var id = RhinoTimelineHelpers.NewIdentityId();
        definition.UserDictionary.Set("almetec_timeline_id", id);
        return id;
    }

    /// <summary>
    /// Visits objects inside editable definitions and then all document objects, rewriting
    /// attributes only where the parent-id string changes.
    /// </summary>
    private static void EnsureParentIdentityReferences(RhinoDoc doc)
    {
        foreach (var definition in EnumerateEditableDefinitions(doc))
        {
            foreach (var obj in definition.GetObjects())
            {
                EnsureParentIdentityReference(doc, obj);
            }
        }

        foreach (var obj in doc.Objects)
        {
            EnsureParentIdentityReference(doc, obj);
        }
    }

    private static void EnsureParentIdentityReference(RhinoDoc doc, RhinoObject obj)
    {
        if (obj.IsDeleted)
        {
            return;
        }

        var attributes = obj.Attributes.Duplicate();
        if (UpdateParentIdentity(doc, obj, attributes))
        {
            RhinoTimelineObjectStateReader.ReplaceAttributes(obj, attributes);
        }
    }

    /// <summary>
    /// Writes a new id and refreshes the parent-id in the same attribute copy, so one
    /// ReplaceAttributes call commits both.
    /// </summary>
    public static string ReassignObjectIdentity(RhinoDoc doc, RhinoObject obj)
    {
        var id = RhinoTimelineHelpers.NewIdentityId();
        var attributes = obj.Attributes.Duplicate();
        attributes.SetUserString("almetec_timeline_id", id);
        UpdateParentIdentity(doc, obj, attributes);
        RhinoTimelineObjectStateReader.ReplaceAttributes(obj, attributes);
        return id;
    }

    /// <summary>
    /// Returns true on the first other holder of identityId found: document objects other than
    /// added, then editable definitions and their objects, then table items, all compared
    /// ordinally.
    /// </summary>
    public static bool IdentityExistsOnAnotherOwner(RhinoDoc doc, RhinoObject added, string identityId)
    {
        foreach (var obj in doc.Objects)
        {
            // Matching by Rhino Id keeps the added object's own copy of the id from counting as a
            // clash.
            if (obj.Id == added.Id)
            {
                continue;
            }

            if (string.Equals(GetObjectIdentity(obj), identityId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        foreach (var definition in EnumerateEditableDefinitions(doc))
        {
            if (string.Equals(GetDefinitionIdentity(definition), identityId, StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var obj in definition.GetObjects())
            {
                if (string.Equals(GetObjectIdentity(obj), identityId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return EnumerateTableIdentityOwners(doc)
            .Any(owner => string.Equals(owner.IdentityId, identityId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns whether attributes changed. Non-instance objects lose any parent-id string; instance
    /// references get their definition's id, which is created and stored on the definition first if
    /// it has none. If the definition cannot be found, attributes are left as they are and false is
    /// returned.
    /// </summary>
    public static bool UpdateParentIdentity(RhinoDoc doc, RhinoObject obj, ObjectAttributes attributes)
    {
        if (obj.Geometry is not InstanceReferenceGeometry instance)
        {
            // The result of DeleteUserString becomes the changed flag that callers use to decide
            // on ReplaceAttributes.
            return attributes.DeleteUserString("almetec_timeline_parent_id");
        }

        var definition = doc.InstanceDefinitions.FindId(instance.ParentIdefId);
        if (definition is null)
        {
            return false;
        }

        var parentId = GetDefinitionIdentity(definition);
        if (parentId is null)
        {
            // This writes to the definition itself as a side effect; no mutation report is
            // involved, since this method takes none.
            parentId = RhinoTimelineHelpers.NewIdentityId();
            definition.UserDictionary.Set("almetec_timeline_id", parentId);
        }

        // Skipping an identical value keeps callers from rewriting attributes that are already
        // right.
        if (string.Equals(attributes.GetUserString("almetec_timeline_parent_id"), parentId, StringComparison.Ordinal))
        {
            return false;
        }

        attributes.SetUserString("almetec_timeline_parent_id", parentId);
        return true;
    }

    /// <summary>
    /// Repository, branch and head markers live in the document string table under the
    /// "AlmetecTimeline" section. Reads are normalized the same way as object ids.
    /// </summary>
    public static string? GetDocumentRepositoryUuid(RhinoDoc doc) =>
        RhinoTimelineHelpers.NormalizeOptional(
            doc.Strings.GetValue(
                "AlmetecTimeline",
                "almetec_timeline_repository_uuid"));

    public static void SetDocumentRepositoryUuid(RhinoDoc doc, string repositoryUuid) =>
        doc.Strings.SetString(
            "AlmetecTimeline",
            "almetec_timeline_repository_uuid",
            repositoryUuid);

    public static void ClearDocumentRepositoryUuid(RhinoDoc doc) =>
        doc.Strings.Delete(
            "AlmetecTimeline",
            "almetec_timeline_repository_uuid");

    public static string? GetDocumentBranchUuid(RhinoDoc doc) =>
        RhinoTimelineHelpers.NormalizeOptional(
            doc.Strings.GetValue(
                "AlmetecTimeline",
                "almetec_timeline_branch_uuid"));

    public static string? GetDocumentHeadUuid(RhinoDoc doc) =>
        RhinoTimelineHelpers.NormalizeOptional(
            doc.Strings.GetValue(
                "AlmetecTimeline",
                "almetec_timeline_head_uuid"));

    public static void SetDocumentBranchUuid(RhinoDoc doc, string branchUuid) =>
        doc.Strings.SetString(
            "AlmetecTimeline",
            "almetec_timeline_branch_uuid",
            branchUuid);

    public static void SetDocumentHeadUuid(RhinoDoc doc, string headUuid) =>
        doc.Strings.SetString(
            "AlmetecTimeline",
            "almetec_timeline_head_uuid",
            headUuid);

    /// <summary>
    /// Writes the branch marker first, then the head marker, as two separate string-table entries.
    /// </summary>
    public static void SetDocumentHead(RhinoDoc doc, string branchUuid, string headUuid)
    {
        SetDocumentBranchUuid(doc, branchUuid);
        SetDocumentHeadUuid(doc, headUuid);
    }

    public static void ClearDocumentHeadUuid(RhinoDoc doc) =>
        doc.Strings.Delete(
            "AlmetecTimeline",
            "almetec_timeline_head_uuid");

    /// <summary>
    /// Removes branch and head but keeps the repository marker; ClearDocumentTimelineState removes
    /// all three.
    /// </summary>
    public static void ClearDocumentHead(RhinoDoc doc)
    {
        doc.Strings.Delete(
            "AlmetecTimeline",
            "almetec_timeline_branch_uuid");
        ClearDocumentHeadUuid(doc);
    }

    public static void ClearDocumentTimelineState(RhinoDoc doc)
    {
        ClearDocumentRepositoryUuid(doc);
        ClearDocumentHead(doc);
    }

    /// <summary>
    /// Objects keep their id as an attribute user string, unlike definitions and table items, which
    /// use the user dictionary.
    /// </summary>
    public static string? GetObjectIdentity(RhinoObject obj) => RhinoTimelineHelpers.NormalizeOptional(obj.Attributes.GetUserString("almetec_timeline_id"));

    public static string? GetDefinitionIdentity(InstanceDefinition definition) => RhinoTimelineHelpers.NormalizeOptional(definition.UserDictionary.GetString("almetec_timeline_id", null));

    /// <summary>
    /// Throws InvalidOperationException naming the definition when it has no identity, for callers
    /// that cannot continue without one.
    /// </summary>
    public static string RequireIdentity(InstanceDefinition definition) =>
        GetDefinitionIdentity(definition) ??
        throw new InvalidOperationException(
            $"Rhino instance definition is missing Timeline identity: {definition.Name}");

    public static string? GetLayerIdentity(Layer layer) => GetModelComponentIdentity(layer);

    /// <summary>
    /// A render content's identity is its own Id in "D" format, 32 hex digits in hyphenated groups;
    /// Guid.Empty counts as no identity.
    /// </summary>
    public static string? GetRenderContentIdentity(RenderContent renderContent) =>
        renderContent.Id == Guid.Empty ? null : renderContent.Id.ToString("D");

    public static string? GetMaterialIdentity(Material material) => GetModelComponentIdentity(material);

    public static string? GetLinetypeIdentity(Linetype linetype) => GetModelComponentIdentity(linetype);

    public static string? GetHatchPatternIdentity(HatchPattern hatchPattern) => GetModelComponentIdentity(hatchPattern);

    public static string? GetDimensionStyleIdentity(DimensionStyle dimensionStyle) => GetModelComponentIdentity(dimensionStyle);

    /// <summary>
    /// Sets the id on the passed Layer instance, then commits it into the layer table by Id; a
    /// failed Modify throws InvalidOperationException.
    /// </summary>
    public static void StampLayerIdentity(RhinoDoc doc, Layer layer, string identityId)
    {
        StampModelComponentIdentity(layer, identityId);
        if (!doc.Layers.Modify(layer, layer.Id, quiet: true))
        {
            throw new InvalidOperationException(
                $"Failed to stamp Rhino layer Timeline identity: {layer.Name}");
        }
    }

    /// <summary>
    /// The identity replaces the render material's Id, so it must parse as a GUID. The change is
    /// bracketed by BeginChange and EndChange on both the table and the content, each EndChange in
    /// a finally so it runs even if setting Id throws. Afterwards materials that pointed at the old
    /// Id are repointed to the new one.
    /// </summary>
    public static void StampRenderMaterialIdentity(RhinoDoc doc, RenderMaterial renderMaterial, string identityId)
    {
        if (!Guid.TryParse(identityId, out var newId))
        {
            throw new InvalidOperationException(
                $"Rhino render material Timeline identity must be a GUID: {identityId}");
        }

        var previousId = renderMaterial.Id;
        doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            renderMaterial.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                renderMaterial.Id = newId;
            }
            finally
            {
                renderMaterial.EndChange();
            }
        }
        finally
        {
            doc.RenderMaterials.EndChange();
        }
        UpdateMaterialRenderContentReferences(doc, previousId, newId);
    }

    /// <summary>
    /// Returns early when the old Id was empty or unchanged. Only live, non-reference materials
    /// whose RenderMaterialInstanceId equals the old Id are updated, each committed with Modify by
    /// MaterialIndex.
    /// </summary>
    private static void UpdateMaterialRenderContentReferences(RhinoDoc doc, Guid previousId, Guid renderMaterialId)
    {
        if (previousId == Guid.Empty || previousId == renderMaterialId)
        {
            return;
        }

        // ToArray snapshots the table before Modify starts changing it.
        foreach (var material in doc.Materials.ToArray())
        {
            if (material.IsDeleted || material.IsReference || material.RenderMaterialInstanceId != previousId)
            {
                continue;
            }

            material.RenderMaterialInstanceId = renderMaterialId;
            if (!doc.Materials.Modify(material, material.MaterialIndex, quiet: true))
            {
                throw new InvalidOperationException(
                    $"Failed to update Rhino material render content reference: {material.Name}");
            }
        }
    }

    /// <summary>
    /// Same GUID rule and change bracketing as for render materials, but no material references are
    /// updated afterwards.
    /// </summary>
    public static void StampRenderEnvironmentIdentity(RhinoDoc doc, RenderEnvironment renderEnvironment, string identityId)
    {
        if (!Guid.TryParse(identityId, out var newId))
        {
            throw new InvalidOperationException(
                $"Rhino render environment Timeline identity must be a GUID: {identityId}");
        }

        doc.RenderEnvironments.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            renderEnvironment.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                renderEnvironment.Id = newId;
            }
            finally
            {
                renderEnvironment.EndChange();
            }
        }
        finally
        {
            doc.RenderEnvironments.EndChange();
        }
    }

    /// <summary>
    /// Materials, linetypes and hatch patterns are committed by their table index; layers and
    /// dimension styles by Id.
    /// </summary>
    public static void StampMaterialIdentity(RhinoDoc doc, Material material, string identityId)
    {
        StampModelComponentIdentity(material, identityId);
        if (!doc.Materials.Modify(material, material.MaterialIndex, quiet: true))
        {
            throw new InvalidOperationException(
                $"Failed to stamp Rhino material Timeline identity: {material.Name}");
        }
    }

    public static void StampLinetypeIdentity(RhinoDoc doc, Linetype linetype, string identityId)
    {
        StampModelComponentIdentity(linetype, identityId);
        if (!doc.Linetypes.Modify(linetype, linetype.LinetypeIndex, quiet: true))
        {
            throw new InvalidOperationException(
                $"Failed to stamp Rhino linetype Timeline identity: {linetype.Name}");
        }
    }

    public static void StampHatchPatternIdentity(RhinoDoc doc, HatchPattern hatchPattern, string identityId)
    {
        StampModelComponentIdentity(hatchPattern, identityId);
        if (!doc.HatchPatterns.Modify(hatchPattern, hatchPattern.Index, quiet: true))
        {
            throw new InvalidOperationException(
                $"Failed to stamp Rhino hatch pattern Timeline identity: {hatchPattern.Name}");
        }
    }

    public static void StampDimensionStyleIdentity(RhinoDoc doc, DimensionStyle dimensionStyle, string identityId)
    {
        StampModelComponentIdentity(dimensionStyle, identityId);
        if (!doc.DimStyles.Modify(dimensionStyle, dimensionStyle.Id, quiet: true))
        {
            throw new InvalidOperationException(
                $"Failed to stamp Rhino dimension style Timeline identity: {dimensionStyle.Name}");
        }
    }

    /// <summary>
    /// Writes only to the component instance; the document table sees it when the caller passes
    /// that instance to the table's Modify, as the Stamp methods here do.
    /// </summary>
    public static void StampModelComponentIdentity(ModelComponent component, string identityId)
    {
        component.UserDictionary.Set("almetec_timeline_id", identityId);
    }

    private static string? GetModelComponentIdentity(ModelComponent component) =>
        RhinoTimelineHelpers.NormalizeOptional(
            component.UserDictionary.GetString("almetec_timeline_id", null));

    /// <summary>
    /// Lazy iterator yielding owners in the order layers, render materials, materials, linetypes,
    /// hatch patterns, dimension styles, each with its current identity. Deleted and IsReference
    /// items are skipped, as are the default render material instance and the default material;
    /// render environments are not included.
    /// </summary>
    private static IEnumerable<RhinoIdentityOwner> EnumerateTableIdentityOwners(RhinoDoc doc)
    {
        foreach (var layer in doc.Layers)
        {
            if (!layer.IsDeleted && !layer.IsReference)
            {
                yield return RhinoIdentityOwner.ForLayer(layer, GetLayerIdentity(layer));
            }
        }

        foreach (var renderMaterial in doc.RenderMaterials)
        {
            if (!renderMaterial.IsDefaultInstance)
            {
                yield return RhinoIdentityOwner.ForRenderMaterial(
                    renderMaterial,
                    GetRenderContentIdentity(renderMaterial));
            }
        }

        foreach (var material in doc.Materials)
        {
            if (!material.IsDeleted && !material.IsReference && !material.IsDefaultMaterial)
            {
                yield return RhinoIdentityOwner.ForMaterial(material, GetMaterialIdentity(material));
            }
        }

        foreach (var linetype in doc.Linetypes)
        {
            if (!linetype.IsDeleted && !linetype.IsReference)
            {
                yield return RhinoIdentityOwner.ForLinetype(linetype, GetLinetypeIdentity(linetype));
            }
        }

        foreach (var hatchPattern in doc.HatchPatterns)
        {
            if (!hatchPattern.IsDeleted && !hatchPattern.IsReference)
            {
                yield return RhinoIdentityOwner.ForHatchPattern(
                    hatchPattern,
                    GetHatchPatternIdentity(hatchPattern));
            }
        }

        foreach (var dimensionStyle in doc.DimStyles)
        {
            if (!dimensionStyle.IsDeleted && !dimensionStyle.IsReference)
            {
                yield return RhinoIdentityOwner.ForDimensionStyle(
                    dimensionStyle,
                    GetDimensionStyleIdentity(dimensionStyle));
            }
        }
    }

    /// <summary>
    /// Shared filter for every definition pass here: deleted and IsReference definitions are never
    /// visited.
    /// </summary>
    public static IEnumerable<InstanceDefinition> EnumerateEditableDefinitions(RhinoDoc doc)
    {
        foreach (var definition in doc.InstanceDefinitions)
        {
            if (!definition.IsDeleted && !definition.IsReference)
            {
                yield return definition;
            }
        }
    }

    /// <summary>
    /// Only the six table kinds can be stamped here; definition and object owners throw, so callers
    /// route those elsewhere, as ReassignOwnerIdentity does.
    /// </summary>
    private static void StampTableOwnerIdentity(RhinoDoc doc, RhinoIdentityOwner owner, string identityId)
    {
        switch (owner.Kind)
        {
            case RhinoIdentityOwnerKind.Layer:
                StampLayerIdentity(doc, owner.Layer!, identityId);
                break;
            case RhinoIdentityOwnerKind.RenderMaterial:
                StampRenderMaterialIdentity(doc, owner.RenderMaterial!, identityId);
                break;
            case RhinoIdentityOwnerKind.Material:
                StampMaterialIdentity(doc, owner.Material!, identityId);
                break;
            case RhinoIdentityOwnerKind.Linetype:
                StampLinetypeIdentity(doc, owner.Linetype!, identityId);
                break;
            case RhinoIdentityOwnerKind.HatchPattern:
                StampHatchPatternIdentity(doc, owner.HatchPattern!, identityId);
                break;
            case RhinoIdentityOwnerKind.DimensionStyle:
                StampDimensionStyleIdentity(doc, owner.DimensionStyle!, identityId);
                break;
            default:
                throw new InvalidOperationException(
                    $"Rhino Timeline identity owner is not a table item: {owner.Kind}");
        }
    }

    /// <summary>
    /// Caller-owned log the passes append to: AssignedIdentityIds for owners that had no id or
    /// whose ids were not preserved, ReassignedDuplicateIdentityIds for owners whose existing id
    /// clashed.
    /// </summary>
    public sealed class RhinoIdentityMutationReport
    {
        public List<string> AssignedIdentityIds { get; } = [];
        public List<string> ReassignedDuplicateIdentityIds { get; } = [];
    }

    /// <summary>
    /// DefinitionObject and DocumentObject both wrap a RhinoObject; the kind records where the
    /// object was found.
    /// </summary>
    private enum RhinoIdentityOwnerKind
    {
        Definition,
        DefinitionObject,
        DocumentObject,
        Layer,
        RenderMaterial,
        Material,
        Linetype,
        HatchPattern,
        DimensionStyle,
    }

    /// <summary>
    /// Pairs one Rhino item with the identity read when the owner was built; each factory sets just
    /// the one typed property matching Kind, which IsSameOwner and the stamping switch rely on.
    /// </summary>
    private sealed record RhinoIdentityOwner(
        RhinoIdentityOwnerKind Kind,
        string? IdentityId)
    {
        public InstanceDefinition? Definition { get; init; }
        public RhinoObject? RhinoObject { get; init; }
        public Layer? Layer { get; init; }
        public RenderMaterial? RenderMaterial { get; init; }
        public Material? Material { get; init; }
        public Linetype? Linetype { get; init; }
        public HatchPattern? HatchPattern { get; init; }
        public DimensionStyle? DimensionStyle { get; init; }

        public static RhinoIdentityOwner ForDefinition(
            InstanceDefinition definition,
            string? identityId) => new(RhinoIdentityOwnerKind.Definition, identityId)
            {
                Definition = definition,
            };

        public static RhinoIdentityOwner ForDefinitionObject(
            RhinoObject obj,
            string? identityId) => new(RhinoIdentityOwnerKind.DefinitionObject, identityId)
            {
                RhinoObject = obj,
            };

        public static RhinoIdentityOwner ForDocumentObject(
            RhinoObject obj,
            string? identityId) => new(RhinoIdentityOwnerKind.DocumentObject, identityId)
            {
                RhinoObject = obj,
            };

        public static RhinoIdentityOwner ForLayer(
            Layer layer,
            string? identityId) => new(RhinoIdentityOwnerKind.Layer, identityId) { Layer = layer };

        public static RhinoIdentityOwner ForRenderMaterial(
            RenderMaterial renderMaterial,
            string? identityId) => new(RhinoIdentityOwnerKind.RenderMaterial, identityId)
            {
                RenderMaterial = renderMaterial,
            };

        public static RhinoIdentityOwner ForMaterial(
            Material material,
            string? identityId) => new(RhinoIdentityOwnerKind.Material, identityId)
            {
                Material = material,
            };

        public static RhinoIdentityOwner ForLinetype(
            Linetype linetype,
            string? identityId) => new(RhinoIdentityOwnerKind.Linetype, identityId)
            {
                Linetype = linetype,
            };

        public static RhinoIdentityOwner ForHatchPattern(
            HatchPattern hatchPattern,
            string? identityId) => new(RhinoIdentityOwnerKind.HatchPattern, identityId)
            {
                HatchPattern = hatchPattern,
            };

        public static RhinoIdentityOwner ForDimensionStyle(
            DimensionStyle dimensionStyle,
            string? identityId) => new(RhinoIdentityOwnerKind.DimensionStyle, identityId)
            {
                DimensionStyle = dimensionStyle,
            };
    }
}
