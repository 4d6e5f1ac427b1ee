/*
 * Exposes timeline operations through a service that forwards each call to one injected adapter,
 * and groups the stateless helpers used around those operations. The static policies work out
 * maintenance status and whether a clear is allowed, check that a clear targets the active
 * document's repository, and format storage sizes for display. The planners build the capture
 * request for a manual commit and the parent-to-commit diff requests for log entries that are not
 * cached. The remaining helpers resolve or stamp repository UUIDs, build per-repository store
 * paths under the local application data folder, and choose how a Rhino object is restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Holds no state beyond the adapter, and every member passes its request and token to it
/// unchanged. Fidelity, restore contract, results and exceptions therefore all come from whichever
/// adapter is injected.
/// </summary>
public sealed class TimelineService : ITimelineService
{
    private readonly ITimelineAdapter _adapter;

    public TimelineService(ITimelineAdapter adapter)
    {
        // A null adapter is rejected here, so none of the forwarding members can hit a null
        // reference later.
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public TimelineAdapterFidelity Fidelity => _adapter.Fidelity;

    public TimelineAdapterRestoreContract RestoreContract => _adapter.RestoreContract;

    public Task<TimelineDocumentIdentity> GetDocumentIdentityAsync(CancellationToken ct) =>
        _adapter.GetDocumentIdentityAsync(ct);

    public Task<TimelineIdentityReport> EnsureIdentityAsync(TimelineIdentityRequest request, CancellationToken ct) =>
        _adapter.EnsureIdentityAsync(request, ct);

    public Task<TimelineCaptureResult> CaptureAsync(TimelineCaptureRequest request, CancellationToken ct) =>
        _adapter.CaptureAsync(request, ct);

    public Task<TimelineRestoreResult> RestoreAsync(TimelineRestoreRequest request, CancellationToken ct) =>
        _adapter.RestoreAsync(request, ct);

    public Task<TimelineCreateBranchResult> CreateBranchAsync(TimelineCreateBranchRequest request, CancellationToken ct) =>
        _adapter.CreateBranchAsync(request, ct);

    public Task<TimelineCheckoutResult> CheckoutBranchAsync(TimelineCheckoutRequest request, CancellationToken ct) =>
        _adapter.CheckoutBranchAsync(request, ct);

    public Task<TimelineCaptureResult> CreateManualCommitAsync(TimelineManualCommitRequest request, CancellationToken ct) =>
        _adapter.CreateManualCommitAsync(request, ct);

    public Task<TimelineDiffResult> DiffAsync(TimelineDiffRequest request, CancellationToken ct) =>
        _adapter.DiffAsync(request, ct);

    public Task<TimelineLogResult> LogAsync(TimelineLogRequest request, CancellationToken ct) =>
        _adapter.LogAsync(request, ct);

    public Task<TimelineRefreshSnapshotResult> GetRefreshSnapshotAsync(TimelineRefreshSnapshotRequest request, CancellationToken ct) =>
        _adapter.GetRefreshSnapshotAsync(request, ct);

    public Task<TimelineProjectClearResult> ClearProjectAsync(TimelineProjectClearRequest request, CancellationToken ct) =>
        _adapter.ClearProjectAsync(request, ct);

    public Task<TimelineExportResult> ExportAsync(TimelineExportRequest request, CancellationToken ct) =>
        _adapter.ExportAsync(request, ct);

    public Task<TimelineImportResult> ImportAsync(TimelineImportRequest request, CancellationToken ct) =>
        _adapter.ImportAsync(request, ct);
}

public static class TimelineMaintenancePolicy
{
    /// <summary>
    /// Uses stats.TotalBytes as the reported storage size; stats is checked first because
    /// TotalBytes is read before the other overload runs its own checks.
    /// </summary>
    public static TimelineProjectMaintenanceStatus ToStatus(
        TimelineDocumentIdentity document,
        TimelineRepositoryStats stats)
    {
        ArgumentNullException.ThrowIfNull(stats);

        return ToStatus(document, stats, stats.TotalBytes);
    }

    /// <summary>
    /// The storage figure is taken as given rather than from stats, while the counts and the clear
    /// flag always come from stats.
    /// </summary>
    public static TimelineProjectMaintenanceStatus ToStatus(
        TimelineDocumentIdentity document,
        TimelineRepositoryStats stats,
        ulong storageBytes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(stats);

        return new TimelineProjectMaintenanceStatus(
            document,
            storageBytes,
            stats.Commits,
            stats.Checkpoints,
            stats.Objects,
            stats.Containers,
            CanClear(stats));
    }

    /// <summary>
    /// Only commits or checkpoints make a repository clearable; for example, Commits 0, Checkpoints
    /// 0 and Objects 5 gives false.
    /// </summary>
    public static bool CanClear(TimelineRepositoryStats stats)
    {
        ArgumentNullException.ThrowIfNull(stats);

        return stats.Commits > 0 || stats.Checkpoints > 0;
    }

    /// <summary>
    /// A null or blank target gives MissingTargetRepository before any comparison. The comparison
    /// is ordinal and case-sensitive, so "ABC" against "abc" is RepositoryMismatch.
    /// </summary>
    public static TimelineProjectClearValidation ValidateClearTarget(
        string? targetRepositoryUuid,
        TimelineDocumentIdentity activeDocument)
    {
        ArgumentNullException.ThrowIfNull(activeDocument);

        if (string.IsNullOrWhiteSpace(targetRepositoryUuid))
        {
            return TimelineProjectClearValidation.MissingTargetRepository;
        }

        if (!string.Equals(targetRepositoryUuid, activeDocument.RepositoryUuid, StringComparison.Ordinal))
        {
            return TimelineProjectClearValidation.RepositoryMismatch;
        }

        return TimelineProjectClearValidation.Allowed;
    }

    /// <summary>
    /// Allowed and any other value fall to the default text. The mismatch text shows both UUIDs,
    /// and a null target prints as empty.
    /// </summary>
    public static string FormatClearTargetValidationFailure(
        TimelineProjectClearValidation validation,
        string? targetRepositoryUuid,
        TimelineDocumentIdentity activeDocument)
    {
        ArgumentNullException.ThrowIfNull(activeDocument);

        return validation switch
        {
            TimelineProjectClearValidation.MissingTargetRepository =>
                "Clear failed because the Timeline project identity is missing. Refresh Timeline and try again.",
            TimelineProjectClearValidation.RepositoryMismatch =>
                $"Clear was canceled because the active document changed. Displayed project: {targetRepositoryUuid}; active project: {activeDocument.RepositoryUuid}.",
            _ => "Clear target is valid."
        };
    }

    /// <summary>
    /// Returns silently only for Allowed; any other result becomes an InvalidOperationException
    /// carrying the formatted message.
    /// </summary>
    public static void EnsureClearTargetAllowed(
        string? targetRepositoryUuid,
        TimelineDocumentIdentity activeDocument)
    {
        var validation = ValidateClearTarget(targetRepositoryUuid, activeDocument);
        if (validation == TimelineProjectClearValidation.Allowed)
        {
            return;
        }

        throw new InvalidOperationException(
            FormatClearTargetValidationFailure(validation, targetRepositoryUuid, activeDocument));
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB. Sizes beyond that stay in TB
    /// with a large number. For example, 1023 gives "1023 B", 2047 gives "2 KB" and 1536 gives "1.5
    /// KB".
    /// </summary>
    public static string FormatStorageBytes(ulong bytes)
    {
        string[] units = new[] { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Plain bytes are printed as the exact integer, never with decimals.
        if (unitIndex == 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes} {units[unitIndex]}");
        }

        var rounded = Math.Round(value);
        // A value within 0.05 of a whole number shows no decimals, and one decimal is kept only
        // below 10. For example, 1.5 gives "1.5", 1.999 gives "2", and 12.3 gives "12".
        var decimals = Math.Abs(value - rounded) < 0.05 ? "0" : value < 10 ? "0.0" : "0";
        return string.Create(CultureInfo.InvariantCulture, $"{value.ToString(decimals, CultureInfo.InvariantCulture)} {units[unitIndex]}");
    }
}

/// <summary>
/// Pairs the capture request sent for a manual commit with the tier to record it under.
/// </summary>
public sealed record TimelineManualCommitPlan(
    TimelineCaptureRequest CaptureRequest,
    TimelineTier Tier);

public static class TimelineManualCommitPlanner
{
    /// <summary>
    /// Only the message is validated; branchUuid and expectedHeadUuid are passed through unchecked,
    /// as is the optional description.
    /// </summary>
    public static TimelineManualCommitPlan CreateCapturePlan(
        TimelineManualCommitRequest request,
        string branchUuid,
        string expectedHeadUuid)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new ArgumentException("Manual Timeline commit message is required.", nameof(request));
        }

        // Manual commits are always captured as ManualChange at the Commit tier, with no turn,
        // step or conversation.
        return new TimelineManualCommitPlan(
            new TimelineCaptureRequest(
                TimelineCaptureReason.ManualChange,
                branchUuid,
                expectedHeadUuid,
                request.Message,
                request.Description),
            TimelineTier.Commit);
    }
}

public static class TimelineRefreshSnapshotPlanner
{
    /// <summary>
    /// Produces one parent-to-commit request per log entry whose commit UUID is not cached, in log
    /// order. Root entries with no parent are skipped because there is nothing to diff against.
    /// Each lookup scans the cached list linearly.
    /// </summary>
    public static IReadOnlyList<TimelineDiffRequest> CreateDiffRequests(
        TimelineLogResult log,
        IReadOnlyList<string> cachedCommitUuids)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(cachedCommitUuids);

        var missingRequests = new List<TimelineDiffRequest>();
        foreach (var entry in log.Entries)
        {
            if (entry.ParentUuid is null ||
                cachedCommitUuids.Contains(entry.CommitUuid, StringComparer.Ordinal))
            {
                continue;
            }

            missingRequests.Add(new TimelineDiffRequest(entry.ParentUuid, entry.CommitUuid));
        }

        return missingRequests;
    }

    /// <summary>
    /// Results keep the order of the requests but may be fewer than them, since skipped entries
    /// leave no placeholder. The caller cannot tell which entries were dropped.
    /// </summary>
    public static IReadOnlyList<TimelineDiffResult> CreateDiffs(
        TimelineLogResult log,
        IReadOnlyList<string> cachedCommitUuids,
        Func<TimelineDiffRequest, TimelineDiffResult?> createDiff)
    {
        ArgumentNullException.ThrowIfNull(createDiff);

        var diffs = new List<TimelineDiffResult>();
        foreach (var request in CreateDiffRequests(log, cachedCommitUuids))
        {
            try
            {
                // A null returned by createDiff is skipped like a failed entry.
                var diff = createDiff(request);
                if (diff is not null)
                {
                    diffs.Add(diff);
                }
            }
            catch
            {
                // Entries whose diff cannot be created are skipped.
            }
        }

        return diffs;
    }
}

/// <summary>
/// ReplacesExistingRepository is true exactly when PreviousRepositoryUuid is non-null.
/// </summary>
public sealed record TimelineRepositoryImportStampPlan(
    string NewRepositoryUuid,
    string? PreviousRepositoryUuid,
    bool ReplacesExistingRepository);

public static class TimelineRepositoryIdentityResolver
{
    /// <summary>
    /// A non-blank stored UUID is returned as is, and the callback is not called. Otherwise a new
    /// hyphenated GUID is passed to the callback before it is returned, so if the callback throws,
    /// no identity is returned.
    /// </summary>
    public static string ResolveOrCreateRepositoryUuid(
        string? storedRepositoryUuid,
        Action<string> stampRepositoryUuid)
    {
        ArgumentNullException.ThrowIfNull(stampRepositoryUuid);

        if (!string.IsNullOrWhiteSpace(storedRepositoryUuid))
        {
            return storedRepositoryUuid;
        }

        var identity = Guid.NewGuid().ToString("D");
        stampRepositoryUuid(identity);
        return identity;
    }

    /// <summary>
    /// A blank stored UUID is normalised to null. For example, a stored value of "  " with new
    /// value "x" gives Previous null and Replaces false, while a stored "a" gives Previous "a" and
    /// Replaces true.
    /// </summary>
    public static TimelineRepositoryImportStampPlan CreateImportStampPlan(
        string? storedRepositoryUuid,
        string newRepositoryUuid)
    {
        if (string.IsNullOrWhiteSpace(newRepositoryUuid))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(newRepositoryUuid));
        }

        var previous = string.IsNullOrWhiteSpace(storedRepositoryUuid) ? null : storedRepositoryUuid;
        return new TimelineRepositoryImportStampPlan(
            newRepositoryUuid,
            previous,
            previous is not null);
    }
}

/// <summary>
/// Builds on-disk store locations under the local application data folder; the internal overloads
/// take the data folder explicitly.
/// </summary>
public static class TimelineRepositoryStorePaths
{
    private const string AlmetecDirectoryName = "Almetec";
    private const string TimelinesDirectoryName = "timelines";
    private const string LegacyGlobalStoreFileName = "timeline.db";

    /// <summary>
    /// Delegates entirely to TimelineStore, so this path comes from that class rather than from the
    /// internal overload below.
    /// </summary>
    public static string GetRepositoryStorePath(string repositoryUuid) =>
        TimelineStore.GetRepositoryPath(repositoryUuid);

    /// <summary>
    /// Resolves the single pre-repository store file against the current user's local application
    /// data folder.
    /// </summary>
    public static string GetLegacyGlobalStorePath() =>
        GetLegacyGlobalStorePath(GetDefaultDataLocalDirectory());

    internal static string GetRepositoryStorePath(string dataLocalDirectory, string repositoryUuid)
    {
        EnsureNotWhiteSpace(dataLocalDirectory, nameof(dataLocalDirectory));
        EnsureNotWhiteSpace(repositoryUuid, nameof(repositoryUuid));

        // Layout is <data dir>/Almetec/timelines/<uuid>.db; repositoryUuid is appended as given,
        // so it must already be a valid file name.
        return Path.Combine(dataLocalDirectory, AlmetecDirectoryName, TimelinesDirectoryName, repositoryUuid + ".db");
    }

    /// <summary>
    /// Gives &lt;data dir&gt;/Almetec/timeline.db, alongside the per-repository timelines folder
    /// rather than inside it.
    /// </summary>
    internal static string GetLegacyGlobalStorePath(string dataLocalDirectory)
    {
        EnsureNotWhiteSpace(dataLocalDirectory, nameof(dataLocalDirectory));

        return Path.Combine(dataLocalDirectory, AlmetecDirectoryName, LegacyGlobalStoreFileName);
    }

    private static void EnsureNotWhiteSpace(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", parameterName);
        }
    }

    internal static string GetDefaultDataLocalDirectory() =>
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
}

public static class TimelineRestoreObjectRoutePolicy
{
    /// <summary>
    /// Clipping-plane surfaces get their own add route, detail views are skipped, and standard
    /// geometry is added normally. Any other enum value throws rather than being skipped silently.
    /// </summary>
    public static TimelineRestoreObjectRoute SelectRhinoObjectRoute(TimelineRestoreRhinoGeometryKind geometryKind) =>
        geometryKind switch
        {
            TimelineRestoreRhinoGeometryKind.ClippingPlaneSurface => TimelineRestoreObjectRoute.AddClippingPlaneSurface,
            TimelineRestoreRhinoGeometryKind.DetailView => TimelineRestoreObjectRoute.SkipUnsupported,
            TimelineRestoreRhinoGeometryKind.Standard => TimelineRestoreObjectRoute.AddObject,
            _ => throw new ArgumentOutOfRangeException(nameof(geometryKind), geometryKind, "Unsupported Rhino geometry kind.")
        };
}

/// <summary>
/// Identifies a commit within a repository; the branch fields and message are optional and default
/// to null.
/// </summary>
public sealed record TimelineWebCallback(
    TimelineWebAction Action,
    string CommitId,
    string RepositoryUuid,
    string? BranchUuid = null,
    string? BranchName = null,
    string? Message = null);
