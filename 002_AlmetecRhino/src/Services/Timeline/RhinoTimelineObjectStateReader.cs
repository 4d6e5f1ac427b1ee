/*
 * Converts Rhino document objects to and from timeline payloads. Capture serializes each live
 * object that is not a detail view into geometry JSON, attribute JSON and a normalized semantic
 * attribute state, then bundles them into a versioned UTF-8 JSON payload. Reading stored commit
 * records is lenient and silently drops any record it cannot decode. Reading restore blueprints is
 * strict: a wrong domain, format or payload throws, and null is returned only for geometry that
 * the route policy skips. ReplaceAttributes writes attributes back onto a live object.
 */
using Rhino.Runtime;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal static class RhinoTimelineObjectStateReader
{
    /// <summary>
    /// Written into every captured payload; the readers in this class check the record or blueprint
    /// format string and never compare this number.
    /// </summary>
    private const int PayloadSchemaVersion = 2;

    public static IReadOnlyList<RhinoCapturedObjectState> CaptureCurrentObjects(RhinoDoc doc)
    {
        List<RhinoCapturedObjectState> states = [];
        // Created once and reused for every object; WriteUserData makes the geometry and attribute
        // JSON include attached user data.
        SerializationOptions serializationOptions = CreateSerializationOptions();

        foreach (RhinoObject obj in doc.Objects)
        {
            if (ShouldSkipCaptureObject(obj))
            {
                continue;
            }

            // Identities must already be assigned by an earlier pass; one object without an
            // identity aborts the whole capture instead of being skipped.
            string identityId = RhinoTimelineIdentityManager.GetObjectIdentity(obj)
                ?? throw new InvalidOperationException("Rhino object is missing almetec_timeline_id after identity pass.");
            // Resolves layer, linetype, material and group indices to names, so the semantic state
            // does not depend on document table positions.
            TimelineAttributeState attributes = CreateAttributeState(doc, obj.Attributes);
            string geometryJson = obj.Geometry.ToJSON(serializationOptions);
            string attributesJson = obj.Attributes.ToJSON(serializationOptions);
            var payload = new RhinoTimelineObjectPayload(
                PayloadSchemaVersion,
                geometryJson,
                attributesJson,
                attributes);

            // Uses the shared JsonDefaults options, the same ones ReadPayload uses, so captured
            // bytes decode back into the same payload record.
            byte[] serializedPayload = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            // GeometryJson here is the same string embedded in the payload bytes.
            states.Add(new RhinoCapturedObjectState(identityId, obj.Geometry, geometryJson, attributes, serializedPayload));
        }

        return states;
    }

    /// <summary>
    /// Deleted objects can still be enumerated from the table and are ignored; detail-view geometry
    /// is never captured, although restore can classify it.
    /// </summary>
    private static bool ShouldSkipCaptureObject(RhinoObject obj)
    {
        if (obj.IsDeleted)
        {
            return true;
        }

        return obj.Geometry is DetailView;
    }

    public static IReadOnlyList<RhinoPreviousObjectState> LoadPreviousObjectStates(
        TimelineStore store,
        string? previousCommitUuid)
    {
        // A null commit id yields an empty list without touching the store.
        if (previousCommitUuid is null)
        {
            return [];
        }

        IReadOnlyList<TimelineObjectRecord> objects = store.GetObjectsForCommit(previousCommitUuid);
        var states = new List<RhinoPreviousObjectState>(objects.Count);

        foreach (TimelineObjectRecord record in objects)
        {
            // Null means the record had another format or failed to decode, and it is simply left
            // out of the result.
            RhinoPreviousObjectState? state = TryReadPreviousObjectState(record);
            if (state is not null)
            {
                states.Add(state);
            }
        }

        return states;
    }

    public static IReadOnlyList<RhinoRestorableObjectState> ReadRestorableObjectStatesFromBlueprints(IReadOnlyList<TimelineBlueprint> blueprints)
    {
        var states = new List<RhinoRestorableObjectState>(blueprints.Count);

        foreach (TimelineBlueprint blueprint in blueprints)
        {
            if (ReadRestorableObjectState(blueprint) is { } state)
            {
                states.Add(state);
            }
        }

        return states;
    }

    private static RhinoRestorableObjectState? ReadRestorableObjectState(TimelineBlueprint blueprint)
    {
        // Checks run in order: domain, format, payload, geometry, attributes, then semantic state.
        // Any failure throws and aborts the whole blueprint list, unlike the lenient
        // previous-state reader.
        EnsureRhinoObjectBlueprint(blueprint);
        EnsureRhinoObjectFormat(blueprint.Format);

        string identityId = blueprint.IdentityId;
        RhinoTimelineObjectPayload payload = ReadPayload(blueprint.Payload, identityId);
        GeometryBase geometry = ReadGeometry(payload, identityId);
        ObjectAttributes attributes = ReadAttributes(payload, identityId);

        if (payload.SemanticAttributes is null)
        {
            throw new InvalidOperationException($"Rhino Timeline object payload has no semantic attributes for identity {identityId}.");
        }

        // The geometry kind decides the restore route; SkipUnsupported drops the blueprint quietly
        // instead of failing.
        TimelineRestoreObjectRoute route = TimelineRestoreObjectRoutePolicy.SelectRhinoObjectRoute(
            GetGeometryKind(geometry));
        if (route == TimelineRestoreObjectRoute.SkipUnsupported)
        {
            return null;
        }

        return new RhinoRestorableObjectState(identityId, geometry, attributes, payload.SemanticAttributes, route);
    }

    private static RhinoPreviousObjectState? TryReadPreviousObjectState(TimelineObjectRecord record)
    {
        // Requires an exact ordinal match, so a format string that differs in version or casing is
        // skipped rather than reported.
        if (!string.Equals(record.Format, "application/vnd.almetec.timeline.rhino-object+json;version=1", StringComparison.Ordinal))
        {
            return null;
        }

        // The catch-all below turns every deserialization or cast failure into a skipped record.
        try
        {
            RhinoTimelineObjectPayload payload = ReadPayload(record.Payload, record.IdentityId);
            GeometryBase geometry = ReadGeometry(payload, record.IdentityId);
            ObjectAttributes attributes = ReadAttributes(payload, record.IdentityId);

            if (payload.SemanticAttributes is null)
            {
                return null;
            }

            // ObjectUuid comes from the store record, while RhinoObjectId comes from the
            // deserialized attributes' ObjectId.
            return new RhinoPreviousObjectState(
                record.IdentityId,
                record.ObjectUuid,
                attributes.ObjectId,
                geometry,
                payload.GeometryJson,
                payload.SemanticAttributes);
        }
        catch
        {
            return null;
        }
    }

    private static RhinoTimelineObjectPayload ReadPayload(byte[] payloadBytes, string identityId)
    {
        // System.Text.Json returns null only for a literal JSON null, and malformed JSON throws
        // JsonException. The null check therefore covers only the first case.
        return JsonSerializer.Deserialize<RhinoTimelineObjectPayload>(payloadBytes, JsonDefaults.Options)
               ?? throw new InvalidOperationException($"Invalid Rhino Timeline object payload for identity {identityId}.");
    }

    private static GeometryBase ReadGeometry(RhinoTimelineObjectPayload payload, string identityId)
    {
        // If the JSON decodes to a CommonObject that is not geometry, the as-cast yields null and
        // the method throws.
        return CommonObject.FromJSON(payload.GeometryJson) as GeometryBase
               ?? throw new InvalidOperationException($"Invalid Rhino Timeline geometry payload for identity {identityId}.");
    }

    private static void EnsureRhinoObjectBlueprint(TimelineBlueprint blueprint)
    {
        if (!string.Equals(blueprint.DomainId, "rhino.objects", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Unsupported Rhino Timeline blueprint domain: {blueprint.DomainId}");
        }
    }

    private static void EnsureRhinoObjectFormat(string format)
    {
        if (!string.Equals(format, "application/vnd.almetec.timeline.rhino-object+json;version=1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Unsupported Rhino Timeline object format: {format}");
        }
    }

    private static ObjectAttributes ReadAttributes(RhinoTimelineObjectPayload payload, string identityId)
    {
        return CommonObject.FromJSON(payload.AttributesJson) as ObjectAttributes
               ?? throw new InvalidOperationException($"Invalid Rhino Timeline attribute payload for identity {identityId}.");
    }

    /// <summary>
    /// Any geometry other than these two types maps to Standard.
    /// </summary>
    private static TimelineRestoreRhinoGeometryKind GetGeometryKind(GeometryBase geometry) => geometry switch
    {
        ClippingPlaneSurface => TimelineRestoreRhinoGeometryKind.ClippingPlaneSurface,
        DetailView => TimelineRestoreRhinoGeometryKind.DetailView,
        _ => TimelineRestoreRhinoGeometryKind.Standard
    };

    /// <summary>
    /// Resolves table names from the document, then hands them to the overload below, which does
    /// the normalization.
    /// </summary>
    public static TimelineAttributeState CreateAttributeState(RhinoDoc doc, ObjectAttributes attributes)
    {
        string? layerFullPath = ResolveLayerFullPath(doc, attributes.LayerIndex);
        string? linetypeName = ResolveLinetypeName(doc, attributes.LinetypeIndex);
        string? materialName = ResolveMaterialName(doc, attributes.MaterialIndex);
        IReadOnlyList<string> groupNames = ResolveGroupNames(doc, attributes);

        return CreateAttributeState(
            attributes,
            layerFullPath,
            linetypeName,
            materialName,
            groupNames);
    }

    private static TimelineAttributeState CreateAttributeState(
        ObjectAttributes attributes,
        string? layerFullPath,
        string? linetypeName,
        string? materialName,
        IReadOnlyList<string> groupNames)
    {
        // Enum values are stored as their ToString names and colors as ARGB integers, so the state
        // compares by value and does not hold Rhino objects.
        return new TimelineAttributeState(
            LayerFullPath: RhinoTimelineHelpers.NormalizeOptional(layerFullPath),
            Name: RhinoTimelineHelpers.NormalizeOptional(attributes.Name),
            Url: RhinoTimelineHelpers.NormalizeOptional(attributes.Url),
            Visible: attributes.Visible,
            CastsShadows: attributes.CastsShadows,
            ReceivesShadows: attributes.ReceivesShadows,
            Mode: attributes.Mode.ToString(),
            ColorSource: attributes.ColorSource.ToString(),
            ObjectColorArgb: attributes.ObjectColor.ToArgb(),
            PlotColorSource: attributes.PlotColorSource.ToString(),
            PlotColorArgb: attributes.PlotColor.ToArgb(),
            PlotWeightSource: attributes.PlotWeightSource.ToString(),
            PlotWeight: attributes.PlotWeight,
            LinetypeSource: attributes.LinetypeSource.ToString(),
            LinetypeName: RhinoTimelineHelpers.NormalizeOptional(linetypeName),
            LinetypePatternScale: attributes.LinetypePatternScale,
            MaterialSource: attributes.MaterialSource.ToString(),
            MaterialName: RhinoTimelineHelpers.NormalizeOptional(materialName),
            DisplayOrder: attributes.DisplayOrder,
            WireDensity: attributes.WireDensity,
            ObjectDecoration: attributes.ObjectDecoration.ToString(),
            Space: attributes.Space.ToString(),
            GroupNames: groupNames,
            UserStrings: GetSemanticUserStrings(attributes));
    }

    private static IReadOnlyList<string> ResolveGroupNames(RhinoDoc doc, ObjectAttributes attributes)
    {
        // A null or empty group list returns an empty list without reading the group table.
        int[] groupIndices = attributes.GetGroupList();
        if (groupIndices is null || groupIndices.Length == 0)
        {
            return [];
        }

        var names = new List<string>();
        foreach (int groupIndex in groupIndices)
        {
            // Indices the group table cannot resolve are skipped.
            Group? group = doc.Groups.FindIndex(groupIndex);
            if (group is null)
            {
                continue;
            }

            string? normalizedName = RhinoTimelineHelpers.NormalizeOptional(group.Name);
            // Prefixes keep named and unnamed groups apart: a group whose name normalizes to null
            // is keyed by its Guid in D format instead.
            names.Add(normalizedName is null ? $"id:{group.Id:D}" : $"name:{normalizedName}");
        }

        // Sorting makes the result independent of membership order. For example, indices [3, 1]
        // naming Beta and Alpha give ["name:Alpha", "name:Beta"], and a repeated group appears
        // once.
        return names
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    private static IReadOnlyList<TimelineAttributeUserString> GetSemanticUserStrings(ObjectAttributes attributes)
    {
        System.Collections.Specialized.NameValueCollection? userStrings = attributes.GetUserStrings();
        if (userStrings is null || userStrings.Count == 0)
        {
            return [];
        }

        var values = new List<TimelineAttributeUserString>();
        foreach (string? key in userStrings.AllKeys)
        {
            // Keys that TimelineIdentityKeys classifies as timeline attribute user strings are
            // left out, so only user-defined semantic strings are recorded.
            if (key is null || TimelineIdentityKeys.IsTimelineAttributeUserString(key))
            {
                continue;
            }

            // A missing value is stored as an empty string rather than null.
            values.Add(new TimelineAttributeUserString(key, userStrings.Get(key) ?? string.Empty));
        }

        // Sorts by key and then by value to give a deterministic order whatever the collection's
        // own key order is.
        return values
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ThenBy(item => item.Value, StringComparer.Ordinal)
            .ToArray();
    }

    public static bool ReplaceAttributes(RhinoObject obj, ObjectAttributes attributes)
    {
        // The stamp scope wraps both write attempts and is disposed on either return path.
        using (RhinoTimelineStampTracker.BeginObjectAttributeStamp(obj.Id))
        {
            // Goes through the document table when the object has a document. A null Document or a
            // false result falls through to a direct assignment and CommitChanges.
            if (obj.Document?.Objects.ModifyAttributes(obj, attributes, quiet: true) == true)
            {
                return true;
            }

            obj.Attributes = attributes;
            return obj.CommitChanges();
        }
    }

    private static SerializationOptions CreateSerializationOptions()
    {
        return new SerializationOptions
        {
            WriteUserData = true
        };
    }

    private static string? ResolveLayerFullPath(RhinoDoc doc, int layerIndex)
    {
        // A negative index or an index the table cannot find both yield null.
        return layerIndex < 0 ? null : doc.Layers.FindIndex(layerIndex)?.FullPath;
    }

    private static string? ResolveLinetypeName(RhinoDoc doc, int linetypeIndex)
    {
        return linetypeIndex < 0 ? null : doc.Linetypes.FindIndex(linetypeIndex)?.Name;
    }

    private static string? ResolveMaterialName(RhinoDoc doc, int materialIndex)
    {
        return materialIndex < 0 ? null : doc.Materials.FindIndex(materialIndex)?.Name;
    }

    /// <summary>
    /// Capture result: GeometryJson duplicates the text inside Payload, and Payload is the exact
    /// byte form that gets stored.
    /// </summary>
    public sealed record RhinoCapturedObjectState(
        string IdentityId,
        GeometryBase Geometry,
        string GeometryJson,
        TimelineAttributeState Attributes,
        byte[] Payload);

    /// <summary>
    /// Restore input whose Route is never SkipUnsupported, because such blueprints are filtered out
    /// before construction.
    /// </summary>
    public sealed record RhinoRestorableObjectState(
        string IdentityId,
        GeometryBase Geometry,
        ObjectAttributes Attributes,
        TimelineAttributeState SemanticAttributes,
        TimelineRestoreObjectRoute Route);

    public sealed record RhinoPreviousObjectState(
        string IdentityId,
        string ObjectUuid,
        Guid RhinoObjectId,
        GeometryBase Geometry,
        string GeometryJson,
        TimelineAttributeState Attributes);

}
