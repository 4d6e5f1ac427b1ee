/*
 * Compares two snapshots of Revit Timeline object records and returns an ordered list of diff
 * entries keyed by record identity. Each record's JSON payload is chosen by its format string and
 * decoded into a small semantic object that holds a display label and a flat parameter list. When
 * the format is unknown or the JSON fails to parse, the record falls back to a generic label with
 * no parameters. Objects present only in the later snapshot become Added entries, and objects
 * present only in the earlier one become Deleted entries. Objects whose format or payload differs
 * become one Modified entry per changed parameter, or a single Changed entry when no parameter
 * differs.
 */
using System.Globalization;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Interprets canonical Revit Timeline payloads without exposing Revit API, ArchiCAD API, SQLite, or provider records.
/// </summary>
public static class RevitTimelineSemanticDiff
{
    /// <summary>
    /// Object-level summary texts: Added fills only the after side, Deleted fills only the before
    /// side, and Changed fills both.
    /// </summary>
    private const string AddedSummary = "Added";
    private const string DeletedSummary = "Deleted";
    private const string ChangedSummary = "Changed";

    /// <summary>
    /// Computes provider-neutral semantic diff entries between two Revit Timeline object snapshots.
    /// </summary>
    /// <param name="beforeRecords">Earlier Timeline object snapshot.</param>
    /// <param name="afterRecords">Later Timeline object snapshot.</param>
    /// <returns>Ordered semantic diff entries.</returns>
    public static IReadOnlyList<TimelineDiffEntry> Diff(
        IReadOnlyList<TimelineObjectRecord> beforeRecords,
        IReadOnlyList<TimelineObjectRecord> afterRecords)
    {
        ArgumentNullException.ThrowIfNull(beforeRecords);
        ArgumentNullException.ThrowIfNull(afterRecords);

        // ByIdentity keeps only the first record for each identity, so duplicate identities within
        // one snapshot collapse into one record.
        var before = ByIdentity(beforeRecords);
        var after = ByIdentity(afterRecords);
        var entries = new List<TimelineDiffEntry>();

        // Added and modified entries come first, sorted by label with ordinal comparison. Because
        // the label is read inside the sort key and again in the loop body, each payload is
        // deserialized more than once.
        foreach (var (identityId, afterRecord) in after.OrderBy(pair => ReadSemanticObject(pair.Value).Label, StringComparer.Ordinal))
        {
            var afterObject = ReadSemanticObject(afterRecord);
            if (!before.TryGetValue(identityId, out var beforeRecord))
            {
                entries.Add(new TimelineDiffEntry(
                    TimelineDiffKind.Added,
                    identityId,
                    afterObject.Label,
                    BeforeSummary: null,
                    AfterSummary: AddedSummary));
                continue;
            }

            // Identical format and payload contents skip the object entirely. Any other difference
            // yields at least one entry, even when no parameter changed.
            if (IsSameObject(beforeRecord, afterRecord))
                continue;

            var beforeObject = ReadSemanticObject(beforeRecord);
            AddModifiedEntries(entries, afterRecord, beforeObject, afterObject);
        }

        // Deleted entries are appended only after every added and modified entry, and they are
        // also sorted by label.
        foreach (var (identityId, beforeRecord) in before.OrderBy(pair => ReadSemanticObject(pair.Value).Label, StringComparer.Ordinal))
        {
            if (after.ContainsKey(identityId))
                continue;

            var beforeObject = ReadSemanticObject(beforeRecord);
            entries.Add(new TimelineDiffEntry(
                TimelineDiffKind.Deleted,
                identityId,
                beforeObject.Label,
                DeletedSummary,
                AfterSummary: null));
        }

        return entries;
    }

    /// <summary>
    /// Emits the parameter-level entries, if there are any. Otherwise it emits one Modified entry
    /// with Changed on both sides. The fallback covers a changed label, changes in fields that are
    /// not flattened, and generic objects, which carry no parameters.
    /// </summary>
    private static void AddModifiedEntries(
        List<TimelineDiffEntry> entries,
        TimelineObjectRecord afterRecord,
        RevitSemanticObject beforeObject,
        RevitSemanticObject afterObject)
    {
        var parameterEntries = CreateParameterEntries(beforeObject, afterObject);
        entries.AddRange(parameterEntries);
        if (parameterEntries.Count > 0)
            return;

        entries.Add(new TimelineDiffEntry(
            TimelineDiffKind.Modified,
            afterRecord.IdentityId,
            afterObject.Label,
            ChangedSummary,
            ChangedSummary));
    }

    /// <summary>
    /// Matches parameters by scoped identity, such as "shared:Height". An added parameter gets a
    /// null before value, a removed one gets a null after value, and a changed one carries both
    /// display values. Values are compared after formatting, so the doubles 1.2344 and 1.2341 both
    /// become "1.234" and produce no entry.
    /// </summary>
    private static IReadOnlyList<TimelineDiffEntry> CreateParameterEntries(
        RevitSemanticObject beforeObject,
        RevitSemanticObject afterObject)
    {
        // ToDictionary throws on a duplicate key, so two parameters with the same scoped identity
        // in one object make the diff throw.
        var before = beforeObject.Parameters.ToDictionary(parameter => parameter.Identity, StringComparer.Ordinal);
        var after = afterObject.Parameters.ToDictionary(parameter => parameter.Identity, StringComparer.Ordinal);
        var entries = new List<TimelineDiffEntry>();

        foreach (var (identity, afterParameter) in after.OrderBy(pair => pair.Value.Name, StringComparer.Ordinal))
        {
            if (!before.TryGetValue(identity, out var beforeParameter))
            {
                entries.Add(ParameterEntry(afterObject, afterParameter, before: null, after: afterParameter.DisplayValue));
                continue;
            }

            if (!string.Equals(beforeParameter.DisplayValue, afterParameter.DisplayValue, StringComparison.Ordinal))
                entries.Add(ParameterEntry(afterObject, afterParameter, beforeParameter.DisplayValue, afterParameter.DisplayValue));
        }

        // Removed parameters are labelled with the earlier object's label, while added and changed
        // parameters use the later label.
        foreach (var (identity, beforeParameter) in before.OrderBy(pair => pair.Value.Name, StringComparer.Ordinal))
        {
            if (!after.ContainsKey(identity))
                entries.Add(ParameterEntry(beforeObject, beforeParameter, beforeParameter.DisplayValue, after: null));
        }

        return entries;
    }

    /// <summary>
    /// Builds a Modified entry whose label joins the object label and the parameter name. For
    /// example, "Wall North" and "Height" give "Wall North: Height".
    /// </summary>
    private static TimelineDiffEntry ParameterEntry(
        RevitSemanticObject semanticObject,
        RevitSemanticParameter parameter,
        string? before,
        string? after)
        => new(
            TimelineDiffKind.Modified,
            semanticObject.IdentityId,
            $"{semanticObject.Label}: {parameter.Name}",
            before,
            after);

    private static Dictionary<string, TimelineObjectRecord> ByIdentity(
        IReadOnlyList<TimelineObjectRecord> records)
        => records
            .GroupBy(record => record.IdentityId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

    /// <summary>
    /// Records count as the same only when the format strings match ordinally and the payload
    /// sequences match element by element.
    /// </summary>
    private static bool IsSameObject(TimelineObjectRecord before, TimelineObjectRecord after)
        => string.Equals(before.Format, after.Format, StringComparison.Ordinal)
           && before.Payload.SequenceEqual(after.Payload);

    /// <summary>
    /// Selects the payload type by an exact ordinal match on the format string. Only JsonException
    /// is turned into the generic fallback. Any other exception thrown while deserializing or
    /// building the label propagates to the caller of Diff.
    /// </summary>
    private static RevitSemanticObject ReadSemanticObject(TimelineObjectRecord record)
    {
        try
        {
            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-element+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<ElementBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.ElementKind.ToString(), payload.CreationCore.Name, record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }

            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-view+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<ViewBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.ViewKind.ToString(), payload.Config.Name, record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }

            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-sheet-schedule+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<SheetScheduleBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.Kind.ToString(), GetSheetScheduleName(payload), record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }

            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-annotation+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<RevitAnnotationBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.AnnotationKind.ToString(), GetAnnotationName(payload), record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }

            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-resource-table+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<ResourceTableBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.ResourceKind.ToString(), payload.Name, record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }

            if (string.Equals(record.Format, "application/vnd.almetec.timeline.revit-family-definition+json;version=1", StringComparison.Ordinal))
            {
                var payload = Deserialize<RevitFamilyDefinitionBlueprintPayload>(record);
                return new RevitSemanticObject(
                    record.IdentityId,
                    ComposeLabel(payload.DefinitionKind.ToString(), GetFamilyName(payload), record.IdentityId),
                    FlattenParameters(payload.Parameters));
            }
        }
        catch (JsonException)
        {
            return GenericSemanticObject(record);
        }

        return GenericSemanticObject(record);
    }

    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, is raised as a
    /// JsonException so that ReadSemanticObject falls back to the generic object.
    /// </summary>
    private static TPayload Deserialize<TPayload>(TimelineObjectRecord record)
        => JsonSerializer.Deserialize<TPayload>(record.Payload, JsonDefaults.Options)
           ?? throw new JsonException($"Invalid Revit Timeline payload for identity {record.IdentityId}.");

    /// <summary>
    /// Used for unknown formats and unparseable payloads. The label shows at most the first eight
    /// identity characters, and the empty parameter list makes any payload change report a single
    /// Changed entry.
    /// </summary>
    private static RevitSemanticObject GenericSemanticObject(TimelineObjectRecord record)
        => new(record.IdentityId, $"Revit item {ShortIdentity(record.IdentityId)}", Array.Empty<RevitSemanticParameter>());

    /// <summary>
    /// Concatenates the built-in, shared and custom bags in that order. The scope prefix keeps the
    /// same key in different bags distinct.
    /// </summary>
    private static IReadOnlyList<RevitSemanticParameter> FlattenParameters(ParameterBag bag)
    {
        var parameters = new List<RevitSemanticParameter>();
        AddParameters(parameters, "built-in", bag.BuiltIn);
        AddParameters(parameters, "shared", bag.Shared);
        AddParameters(parameters, "custom", bag.Custom);
        return parameters;
    }

    private static void AddParameters(
        List<RevitSemanticParameter> parameters,
        string scope,
        IReadOnlyList<RevitTimelineParameterValue> values)
    {
        foreach (var value in values)
        {
            // The key is preferred for identity, so a renamed parameter with a stable key compares
            // as a value change. A blank key falls back to the name.
            var identity = string.IsNullOrWhiteSpace(value.Key) ? value.Name : value.Key;
            parameters.Add(new RevitSemanticParameter(
                $"{scope}:{identity}",
                value.Name,
                FormatValue(value)));
        }
    }

    /// <summary>
    /// Doubles use at most three decimals in the invariant culture, so 2.50000 gives "2.5" and
    /// 3.14159 gives "3.142". Element ids are cut to eight characters. Missing values and unlisted
    /// kinds give an empty string, so null and empty compare equal.
    /// </summary>
    private static string FormatValue(RevitTimelineParameterValue value)
        => value.ValueKind switch
        {
            RevitTimelineParameterValueKind.String => value.StringValue ?? string.Empty,
            RevitTimelineParameterValueKind.Double => value.DoubleValue?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            RevitTimelineParameterValueKind.Integer => value.IntegerValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            RevitTimelineParameterValueKind.ElementId => ShortIdentity(value.ElementIdentityValue),
            _ => string.Empty
        };

    /// <summary>
    /// With kind "Wall", the name "  Basic   Wall " becomes "Wall Basic Wall". A blank name falls
    /// back to the kind plus the shortened identity, such as "Wall 1a2b3c4d".
    /// </summary>
    private static string ComposeLabel(string kind, string? name, string identityId)
    {
        var normalized = Normalize(name);
        return normalized is null
            ? $"{kind} {ShortIdentity(identityId)}"
            : $"{kind} {normalized}";
    }

    /// <summary>
    /// Sheets prefer the sheet number and fall back to the sheet name. Every other kind uses the
    /// schedule name.
    /// </summary>
    private static string? GetSheetScheduleName(SheetScheduleBlueprintPayload payload)
        => payload.Kind == RevitTimelineSheetScheduleKind.Sheet
            ? Normalize(payload.Sheet?.SheetNumber) ?? Normalize(payload.Sheet?.Name)
            : Normalize(payload.Schedule?.Name);

    /// <summary>
    /// The text-note text takes priority, and the dimension value override is used only when the
    /// text is blank or absent.
    /// </summary>
    private static string? GetAnnotationName(RevitAnnotationBlueprintPayload payload)
        => Normalize(payload.Definition.TextNote?.Text) ?? Normalize(payload.Definition.Dimension?.ValueOverride);

    /// <summary>
    /// The family name is not normalized. A type name is appended after a colon only when it is not
    /// blank.
    /// </summary>
    private static string GetFamilyName(RevitFamilyDefinitionBlueprintPayload payload)
    {
        var typeName = Normalize(payload.TypeName);
        return typeName is null ? payload.FamilyName : $"{payload.FamilyName}: {typeName}";
    }

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, so runs of spaces, tabs or
    /// newlines collapse into single spaces. Results longer than 80 characters keep the first 79
    /// characters plus an ellipsis, so a 100-character name becomes 80 characters long.
    /// </summary>
    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = string.Join(
            ' ',
            value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length > 80 ? normalized[..79] + "…" : normalized;
    }

    /// <summary>
    /// Returns at most the first eight characters of the identity, and "unknown" for a null or
    /// blank identity.
    /// </summary>
    private static string ShortIdentity(string? identityId)
    {
        if (string.IsNullOrWhiteSpace(identityId))
            return "unknown";

        return identityId.Length <= 8 ? identityId : identityId[..8];
    }

    /// <summary>
    /// Provider-neutral view of one record, holding the identity, the display label and the
    /// flattened parameters used for comparison.
    /// </summary>
    private sealed record RevitSemanticObject(
        string IdentityId,
        string Label,
        IReadOnlyList<RevitSemanticParameter> Parameters);

    /// <summary>
    /// Identity is the scoped key used for matching, Name is shown in entry labels, and
    /// DisplayValue is the formatted text that is compared.
    /// </summary>
    private sealed record RevitSemanticParameter(
        string Identity,
        string Name,
        string DisplayValue);
}
