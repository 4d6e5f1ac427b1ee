/*
 * Maps timeline log entries, branches, diffs and maintenance status into web-facing records,
 * serializes payloads to JSON, and parses callback URIs. Diff entries go through ToChanges and
 * ToChange. These turn technical MIME labels into readable item names or split "Item: Field"
 * labels, and clean up before and after summaries. TryParseCallback checks the scheme and host,
 * requires a named action, then reads optional values through GetQueryValue. Every member is
 * static and keeps no state.
 */
using System.Globalization;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public static class TimelineWebSerializer
{
    private const string TimelineCallbackHost = "timeline";
    private const string ActionQueryKey = "action";
    private const string CommitIdQueryKey = "commitId";
    private const string RepositoryUuidQueryKey = "repositoryUuid";
    private const string BranchUuidQueryKey = "branchUuid";
    private const string BranchNameQueryKey = "branchName";
    private const string MessageQueryKey = "message";
    private const string UntitledCommitSummary = "Untitled commit";
    private const string ManualChangeMessage = "Manual user change";
    private const string CommitAuthorAi = "ai";
    private const string CommitAuthorUser = "user";
    private const string TimelineMimePrefix = "application/vnd.almetec.timeline.";
    private const string TimelineMimeTypeSuffix = "+json;version=";
    private const string RhinoModelMime = "model/vnd.rhino.3dm";

    /// <summary>
    /// Uses the shared JsonDefaults options and throws on a null payload.
    /// </summary>
    public static string ToJson(TimelineWebPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        return JsonSerializer.Serialize(payload, JsonDefaults.Options);
    }

    /// <summary>
    /// Time is converted to local time and shown as "HH:mm", e.g. "14:05". A blank message becomes
    /// the untitled text. A commit with no parent is flagged as root. The manual flag needs an
    /// exact, case-sensitive message match. A non-blank TurnId marks the author as "ai", otherwise
    /// "user". The last argument is always 0.
    /// </summary>
    public static TimelineWebCommit ToCommit(TimelineLogEntry entry, TimelineWebEditCounts counts)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(counts);

        return new TimelineWebCommit(
            entry.CommitUuid,
            entry.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(entry.Message) ? UntitledCommitSummary : entry.Message,
            counts.Added,
            counts.Modified,
            counts.Deleted,
            entry.ParentUuid is null,
            string.Equals(entry.Message, ManualChangeMessage, StringComparison.Ordinal),
            string.IsNullOrWhiteSpace(entry.TurnId) ? CommitAuthorUser : CommitAuthorAi,
            entry.ParentUuid,
            0);
    }

    /// <summary>
    /// The branch counts as current only on an ordinal, case-sensitive id match. currentBranchUuid
    /// is not null-checked.
    /// </summary>
    public static TimelineWebBranch ToBranch(TimelineBranch branch, string currentBranchUuid)
    {
        ArgumentNullException.ThrowIfNull(branch);

        return new TimelineWebBranch(
            branch.Uuid,
            branch.Name,
            branch.HeadUuid,
            string.Equals(branch.Uuid, currentBranchUuid, StringComparison.Ordinal));
    }

    /// <summary>
    /// Makes three passes over the list. Kinds other than these three are not counted, so [Added,
    /// Added, Deleted] gives (2, 0, 1).
    /// </summary>
    public static TimelineWebEditCounts CountEdits(IReadOnlyList<TimelineDiffEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return new TimelineWebEditCounts(
            entries.Count(entry => entry.Kind == TimelineDiffKind.Added),
            entries.Count(entry => entry.Kind == TimelineDiffKind.Modified),
            entries.Count(entry => entry.Kind == TimelineDiffKind.Deleted));
    }

    /// <summary>
    /// Builds an array that keeps the input order.
    /// </summary>
    public static IReadOnlyList<TimelineWebChange> ToChanges(IReadOnlyList<TimelineDiffEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return entries
            .Select(ToChange)
            .ToArray();
    }

    /// <summary>
    /// Both byte sizes are formatted by the same policy helper, so the two storage texts share one
    /// format.
    /// </summary>
    public static TimelineWebMaintenance ToMaintenance(
        TimelineProjectMaintenanceStatus status,
        TimelineLegacyGlobalStoreStatus legacyGlobalStoreStatus)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(legacyGlobalStoreStatus);

        return new TimelineWebMaintenance(
            status.Document.RepositoryUuid,
            TimelineMaintenancePolicy.FormatStorageBytes(status.StorageBytes),
            status.CanClear,
            status.CommitCount,
            legacyGlobalStoreStatus.Exists,
            TimelineMaintenancePolicy.FormatStorageBytes(legacyGlobalStoreStatus.StorageBytes));
    }

    /// <summary>
    /// Only PerObject scope gives "item by item"; any other scope uses the recorded-scope wording.
    /// Fidelity values outside the three cases fall to the default text.
    /// </summary>
    public static string FormatRestoreNotice(TimelineAdapterRestoreContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);

        var scopeText = contract.Scope == TimelineRestoreScope.PerObject
            ? "item by item"
            : "within the recorded scope";

        return contract.Fidelity switch
        {
            TimelineRestoreFidelity.Full =>
                $"Restoring a commit reapplies recorded items and settings to the current document {scopeText}. Almetec updates items in place when possible and uses a recreate fallback when needed.",

            TimelineRestoreFidelity.Partial =>
                $"Restoring a commit reapplies supported items and settings to the current document {scopeText}. Review the Changes list for limits.",

            TimelineRestoreFidelity.Unavailable =>
                "Restore is not available in this environment. Use Compare to review recorded changes.",

            _ =>
                "Restore scope is unavailable. Use Compare to review recorded changes first.",
        };
    }

    public static bool TryParseCallback(Uri uri, out TimelineWebCallback? callback)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Set first so that every false return leaves callback null.
        callback = null;

        // Scheme and host are compared case-insensitively.
        if (!string.Equals(uri.Scheme, "almetec", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, TimelineCallbackHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var actionText = GetQueryValue(uri.Query, ActionQueryKey);
        // Numeric text is rejected up front because Enum.TryParse accepts numbers such as "7".
        // IsDefined then rejects values that parse but match no single member, such as
        // comma-joined names.
        if (string.IsNullOrWhiteSpace(actionText) ||
            int.TryParse(actionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
            !Enum.TryParse<TimelineWebAction>(actionText, ignoreCase: true, out var action) ||
            !Enum.IsDefined(typeof(TimelineWebAction), action))
        {
            return false;
        }

        // Missing keys give null, and a key with no "=" gives an empty string.
        callback = new TimelineWebCallback(
            action,
            GetQueryValue(uri.Query, CommitIdQueryKey),
            GetQueryValue(uri.Query, RepositoryUuidQueryKey),
            GetQueryValue(uri.Query, BranchUuidQueryKey),
            GetQueryValue(uri.Query, BranchNameQueryKey),
            GetQueryValue(uri.Query, MessageQueryKey));
        return true;
    }

    private static TimelineWebChange ToChange(TimelineDiffEntry entry)
    {
        // A technical label becomes one readable item with no field. Only other labels are split
        // into item and field.
        if (TryHumanizeTechnicalLabel(entry.Label, out var technicalLabel))
        {
            return new TimelineWebChange(
                entry.Kind.ToString(),
                technicalLabel,
                Field: null,
                SanitizeTechnicalSummary(entry.BeforeSummary),
                SanitizeTechnicalSummary(entry.AfterSummary));
        }

        var label = SplitLabel(entry.Label);
        return new TimelineWebChange(
            entry.Kind.ToString(),
            label.Item,
            label.Field,
            SanitizeTechnicalSummary(entry.BeforeSummary),
            SanitizeTechnicalSummary(entry.AfterSummary));
    }

    /// <summary>
    /// Accepts labels shaped like
    /// "application/vnd.almetec.timeline.&lt;type&gt;+json;version=&lt;digits&gt;", e.g.
    /// "...timeline.layer-table+json;version=2" becomes "Layer table".
    /// </summary>
    private static bool TryHumanizeTechnicalLabel(string label, out string item)
    {
        // Left empty whenever the method returns false.
        item = string.Empty;
        // The exact model MIME maps straight to a fixed name, with no version check.
        if (string.Equals(label, RhinoModelMime, StringComparison.OrdinalIgnoreCase))
        {
            item = "Rhino model";
            return true;
        }

        if (!label.StartsWith(TimelineMimePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Searching from the prefix end means the type text sits between the prefix and the
        // suffix.
        var suffixIndex = label.IndexOf(
            TimelineMimeTypeSuffix,
            TimelineMimePrefix.Length,
            StringComparison.OrdinalIgnoreCase);
        // "<=" rejects a missing suffix and also an empty type.
        if (suffixIndex <= TimelineMimePrefix.Length)
        {
            return false;
        }

        var versionStart = suffixIndex + TimelineMimeTypeSuffix.Length;
        // The version must be present and all digits. "version=" and "version=2a" both fail.
        if (versionStart >= label.Length || !label[versionStart..].All(char.IsDigit))
        {
            return false;
        }

        item = HumanizeTimelineType(label[TimelineMimePrefix.Length..suffixIndex]);
        return true;
    }

    private static string HumanizeTimelineType(string type)
    {
        // Hyphens become spaces and the text is lower-cased, so "Object-Attributes" becomes
        // "object attributes" before the first letter is capitalized.
        var readableType = type
            .Replace('-', ' ')
            .Trim()
            .ToLowerInvariant();
        // A type made only of hyphens, such as "-", trims to empty and becomes "Item".
        if (string.IsNullOrWhiteSpace(readableType))
        {
            return "Item";
        }

        return char.ToUpperInvariant(readableType[0]) + readableType[1..];
    }

    private static string? SanitizeTechnicalSummary(string? summary)
    {
        // Null, blank, and summaries without either MIME text are returned unchanged.
        if (string.IsNullOrWhiteSpace(summary) || !ContainsTechnicalMime(summary))
        {
            return summary;
        }

        // A trailing " (N bytes)" is kept on its own. For example
        // "application/vnd.almetec.timeline.x+json;version=1 (512 bytes)" gives "512 bytes".
        var openBytes = summary.LastIndexOf(" (", StringComparison.Ordinal);
        if (openBytes >= 0 && summary.EndsWith(")", StringComparison.Ordinal))
        {
            var bytes = summary[(openBytes + 2)..^1];
            if (IsByteSummary(bytes))
            {
                return bytes;
            }
        }

        // Otherwise the whole summary is tried as a label. Text with any extra suffix fails that
        // check and becomes "Recorded data".
        return TryHumanizeTechnicalLabel(summary, out var cleanSummary)
            ? cleanSummary
            : "Recorded data";
    }

    private static bool ContainsTechnicalMime(string value) =>
        value.Contains(TimelineMimePrefix, StringComparison.OrdinalIgnoreCase) ||
        value.Contains(RhinoModelMime, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "512 bytes" passes. " bytes", "1 2 bytes" and "512 Bytes" fail.
    /// </summary>
    private static bool IsByteSummary(string value)
    {
        if (!value.EndsWith(" bytes", StringComparison.Ordinal))
        {
            return false;
        }

        var countText = value[..^" bytes".Length];
        return countText.Length > 0 && countText.All(char.IsDigit);
    }

    /// <summary>
    /// Splits at the last ": ". "Layer: Color" gives ("Layer", "Color"). "Layer: " and ": Color"
    /// stay whole because the item and the field must both be non-empty.
    /// </summary>
    private static TimelineChangeLabel SplitLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return new TimelineChangeLabel("Item", null);
        }

        // LastIndexOf keeps earlier colons in the item, so "A: B: C" gives ("A: B", "C").
        var separatorIndex = label.LastIndexOf(": ", StringComparison.Ordinal);
        return separatorIndex > 0 && separatorIndex < label.Length - 2
            ? new TimelineChangeLabel(label[..separatorIndex], label[(separatorIndex + 2)..])
            : new TimelineChangeLabel(label, null);
    }

    /// <summary>
    /// Reads the raw query without a shared parser. The first pair whose unescaped name matches the
    /// key exactly (case-sensitive) wins. Null means the key is absent or the query is empty.
    /// </summary>
    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Uri.Query includes the leading "?", which must go before splitting.
        var trimmedQuery = query[0] == '?' ? query[1..] : query;
        foreach (var pair in trimmedQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any "=" inside the value.
            var parts = pair.Split('=', 2);
            var name = Uri.UnescapeDataString(parts[0]);
            if (!string.Equals(name, key, StringComparison.Ordinal))
            {
                continue;
            }

            // "+" becomes a space before unescaping, so an encoded "%2B" still yields a literal
            // plus.
            return parts.Length == 1
                ? string.Empty
                : Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }

        return null;
    }

    /// <summary>
    /// Item text and optional field name produced by SplitLabel.
    /// </summary>
    private sealed record TimelineChangeLabel(string Item, string? Field);
}
