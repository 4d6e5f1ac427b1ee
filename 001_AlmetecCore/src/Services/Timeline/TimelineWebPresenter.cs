/*
 * Keeps an in-memory view of the timeline for a web page and turns it into JSON through
 * BuildPayloadJson. That view holds the commits with their graph lanes and per-commit edit counts,
 * the branches, the maintenance status, the selected commit and its diff. RefreshAsync rebuilds
 * the view from one service snapshot and sends along the ids of commits whose edit counts are
 * already cached. The mutating operations return a notice string instead of acting when a turn is
 * active. Most of them call RefreshAsync afterwards, which clears the selection.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public sealed class TimelineWebPresenter
{
    /// <summary>
    /// Passed as the entry count of the log request, so the commit list holds at most the log
    /// entries the service returns for this limit.
    /// </summary>
    private const int LogLimit = 50;
    /// <summary>
    /// These notices are returned to the caller in place of running an operation while turnActive
    /// is true; a null return from those operations means there is no notice.
    /// </summary>
    internal const string TurnActiveCheckoutNotice = "턴 진행 중에는 전환할 수 없습니다.";
    internal const string TurnActiveCreateBranchNotice = "턴 진행 중에는 갈래를 만들 수 없습니다.";
    internal const string TurnActiveClearNotice = "턴 진행 중에는 정리할 수 없습니다.";
    internal const string TurnActiveExportNotice = "턴 진행 중에는 내보낼 수 없습니다.";
    internal const string TurnActiveImportNotice = "턴 진행 중에는 가져올 수 없습니다.";

    private readonly ITimelineService _timelineService;
    /// <summary>
    /// Kept in log-entry order, so index i here must match lanes[i] from
    /// TimelineGraphLayout.ComputeLanes.
    /// </summary>
    private readonly List<TimelineCommitState> _commits = [];
    /// <summary>
    /// Outlives refreshes and is searched linearly by ordinal uuid match; RefreshAsync prunes it to
    /// commits in the latest log.
    /// </summary>
    private readonly List<TimelineCommitEditCounts> _editCountCache = [];

    private IReadOnlyList<TimelineWebBranch> _branches = [];
    private IReadOnlyList<TimelineDiffEntry> _currentChanges = [];
    private TimelineProjectMaintenanceStatus? _maintenanceStatus;
    private string? _selectedCommitId;

    public TimelineWebPresenter(ITimelineService timelineService)
    {
        _timelineService = timelineService ?? throw new ArgumentNullException(nameof(timelineService));
    }

    public string? SelectedCommitId => _selectedCommitId;
    public TimelineProjectMaintenanceStatus? MaintenanceStatus => _maintenanceStatus;

    public async Task RefreshAsync(CancellationToken ct)
    {
        var snapshot = await _timelineService
            .GetRefreshSnapshotAsync(
                new TimelineRefreshSnapshotRequest(
                    new TimelineLogRequest(false, LogLimit),
                    GetCachedCommitUuids()),
                ct)
            .ConfigureAwait(true);

        var log = snapshot.Log;
        _maintenanceStatus = snapshot.MaintenanceStatus;
        _branches = snapshot.Branches.Branches
            .Select(branch => TimelineWebSerializer.ToBranch(branch, log.BranchUuid))
            .ToArray();
        // Every refresh drops the selection and its diff, so a caller that wants to keep a
        // selection must call SelectAsync again.
        _commits.Clear();
        _currentChanges = [];
        _selectedCommitId = null;
        // Counts are cached before stale entries are pruned and before the commit states are
        // built. A new diff is therefore visible to CreateCommitState, but its counts are dropped
        // if its commit is not in the log.
        CacheDiffCounts(snapshot.Diffs);
        RemoveStaleCachedEditCounts(log.Entries);

        foreach (var entry in log.Entries)
        {
            _commits.Add(CreateCommitState(entry));
        }

        // Runs only after the whole list is built, because the layout receives all commits at
        // once.
        ApplyGraphLanes();
    }

    public async Task SelectAsync(string commitId, CancellationToken ct)
    {
        // A blank id falls back to the current selection; an unknown id returns here and leaves
        // the state unchanged.
        var commit = ResolveCommit(commitId);
        if (commit is null)
        {
            return;
        }

        _selectedCommitId = commit.CommitUuid;
        _currentChanges = [];

        // A root commit is selected with an empty change list and no diff request.
        if (commit.ParentUuid is null)
        {
            return;
        }

        var diff = await _timelineService
            .DiffAsync(new TimelineDiffRequest(commit.ParentUuid, commit.CommitUuid), ct)
            .ConfigureAwait(true);

        _currentChanges = diff.Entries;
    }

    public async Task<string?> ClearProjectAsync(string? repositoryUuid, bool turnActive, CancellationToken ct)
    {
        if (turnActive)
        {
            return TurnActiveClearNotice;
        }

        // A null repository uuid is sent as an empty string.
        var cleared = await _timelineService
            .ClearProjectAsync(new TimelineProjectClearRequest(repositoryUuid ?? string.Empty), ct)
            .ConfigureAwait(true);

        _maintenanceStatus = cleared.StatusAfterClear;
        _commits.Clear();
        // The edit-count cache is emptied as well, so the next refresh sends no cached commit ids.
        _editCountCache.Clear();
        _branches = [];
        _currentChanges = [];
        _selectedCommitId = null;
        return null;
    }

    public async Task DeleteLegacyGlobalStoreAsync(CancellationToken ct)
    {
        // The delete runs on the thread pool; the token can only stop it from starting, and no
        // presenter state changes.
        await Task.Run(TimelineFileStoreMaintenance.DeleteLegacyGlobalStore, ct).ConfigureAwait(true);
    }

    public async Task<string?> ExportAsync(string? bundlePath, bool turnActive, CancellationToken ct)
    {
        if (turnActive)
        {
            return TurnActiveExportNotice;
        }

        // A blank path returns null, the same result as a successful export.
        if (string.IsNullOrWhiteSpace(bundlePath))
        {
            return null;
        }

        await _timelineService
            .ExportAsync(new TimelineExportRequest(bundlePath), ct)
            .ConfigureAwait(true);

        return null;
    }

    public async Task<string?> ImportAsync(string? bundlePath, bool turnActive, CancellationToken ct)
    {
        if (turnActive)
        {
            return TurnActiveImportNotice;
        }

        if (string.IsNullOrWhiteSpace(bundlePath))
        {
            return null;
        }

        await _timelineService
            .ImportAsync(new TimelineImportRequest(bundlePath), ct)
            .ConfigureAwait(true);

        await RefreshAsync(ct).ConfigureAwait(true);
        return null;
    }

    public async Task<string?> CheckoutBranchAsync(string? branchUuid, bool turnActive, CancellationToken ct)
    {
        // Blank input is checked before turnActive, so a blank id returns null even during a turn.
        if (string.IsNullOrWhiteSpace(branchUuid))
        {
            return null;
        }

        if (turnActive)
        {
            return TurnActiveCheckoutNotice;
        }

        await _timelineService
            .CheckoutBranchAsync(new TimelineCheckoutRequest(branchUuid.Trim()), ct)
            .ConfigureAwait(true);

        await RefreshAsync(ct).ConfigureAwait(true);
        return null;
    }

    public async Task<string?> CreateBranchAsync(
        string? branchName,
        string? fromCommitUuid,
        bool turnActive,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(branchName))
        {
            return null;
        }

        if (turnActive)
        {
            return TurnActiveCreateBranchNotice;
        }

        // A blank start commit is sent as null and anything else is trimmed.
        var startCommit = string.IsNullOrWhiteSpace(fromCommitUuid) ? null : fromCommitUuid.Trim();
        await _timelineService
            .CreateBranchAsync(new TimelineCreateBranchRequest(branchName.Trim(), startCommit), ct)
            .ConfigureAwait(true);

        await RefreshAsync(ct).ConfigureAwait(true);
        return null;
    }

    public async Task<string?> CreateManualCommitAsync(string? message, bool turnActive, CancellationToken ct)
    {
        // A blank message returns null without calling the service; otherwise the trimmed message
        // is committed and the view refreshed.
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        await _timelineService
            .CreateManualCommitAsync(new TimelineManualCommitRequest(message.Trim()), ct)
            .ConfigureAwait(true);

        await RefreshAsync(ct).ConfigureAwait(true);
        return null;
    }

    public TimelineCommitState? ResolveCommit(string? commitId)
    {
        // For example, with "abc" selected, ResolveCommit(null) returns the commit whose uuid is
        // exactly "abc", because matching is ordinal and case-sensitive.
        var targetId = string.IsNullOrWhiteSpace(commitId) ? _selectedCommitId : commitId;
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        return _commits.FirstOrDefault(commit =>
            string.Equals(commit.CommitUuid, targetId, StringComparison.Ordinal));
    }

    public string BuildPayloadJson(string? noticeOverride = null, bool turnActive = false)
    {
        // A non-null noticeOverride replaces the notice built from the restore contract.
        return TimelineWebSerializer.ToJson(new TimelineWebPayload(
            noticeOverride ?? TimelineWebSerializer.FormatRestoreNotice(_timelineService.RestoreContract),
            _selectedCommitId,
            GetWebMaintenance(),
            _branches,
            turnActive,
            _commits.Select(commit => commit.WebCommit).ToArray(),
            TimelineWebSerializer.ToChanges(_currentChanges)));
    }

    private void ApplyGraphLanes()
    {
        var lanes = TimelineGraphLayout.ComputeLanes(_commits);
        for (var i = 0; i < _commits.Count; i++)
        {
            var commit = _commits[i];
            // Records are replaced with copies through 'with', because the lane lives on the
            // nested WebCommit.
            _commits[i] = commit with { WebCommit = commit.WebCommit with { Lane = lanes[i] } };
        }
    }

    private TimelineWebMaintenance GetWebMaintenance()
    {
        // The legacy store is queried on every payload build, even when a maintenance status is
        // cached.
        var legacyGlobalStore = TimelineFileStoreMaintenance.GetLegacyGlobalStoreStatus();
        if (_maintenanceStatus is { } status)
        {
            return TimelineWebSerializer.ToMaintenance(status, legacyGlobalStore);
        }

        // Placeholder values are used before any refresh or clear has supplied a maintenance
        // status.
        return new TimelineWebMaintenance(
            string.Empty,
            "0 B",
            false,
            0,
            legacyGlobalStore.Exists,
            TimelineMaintenancePolicy.FormatStorageBytes(legacyGlobalStore.StorageBytes));
    }

    private IReadOnlyList<string> GetCachedCommitUuids()
    {
        return _editCountCache.Select(item => item.CommitUuid).ToArray();
    }

    private void CacheDiffCounts(IReadOnlyList<TimelineDiffResult> diffs)
    {
        foreach (var diff in diffs)
        {
            // Each cache entry is keyed by the diff's target commit, not its parent.
            SetCachedEditCounts(diff.Request.ToCommitUuid, TimelineWebSerializer.CountEdits(diff.Entries));
        }
    }

    private void SetCachedEditCounts(string commitUuid, TimelineWebEditCounts counts)
    {
        for (var i = 0; i < _editCountCache.Count; i++)
        {
            if (string.Equals(_editCountCache[i].CommitUuid, commitUuid, StringComparison.Ordinal))
            {
                // An existing entry is overwritten, so each uuid appears in the cache at most
                // once.
                _editCountCache[i] = new TimelineCommitEditCounts(commitUuid, counts);
                return;
            }
        }

        _editCountCache.Add(new TimelineCommitEditCounts(commitUuid, counts));
    }

    private void RemoveStaleCachedEditCounts(IReadOnlyList<TimelineLogEntry> entries)
    {
        // Iterating backwards keeps RemoveAt from shifting unvisited items; each check scans all
        // entries.
        for (var i = _editCountCache.Count - 1; i >= 0; i--)
        {
            var cached = _editCountCache[i];
            if (!entries.Any(entry => string.Equals(
                entry.CommitUuid,
                cached.CommitUuid,
                StringComparison.Ordinal)))
            {
                _editCountCache.RemoveAt(i);
            }
        }
    }

    private TimelineCommitState CreateCommitState(TimelineLogEntry entry)
    {
        var counts = TimelineWebEditCounts.Empty;
        // Root commits always show empty counts, even if a cached entry exists for them.
        if (entry.ParentUuid is not null && TryGetCachedEditCounts(entry.CommitUuid, out var cached))
        {
            counts = cached;
        }

        return new TimelineCommitState(
            entry.CommitUuid,
            entry.ParentUuid,
            TimelineWebSerializer.ToCommit(entry, counts));
    }

    private bool TryGetCachedEditCounts(string commitUuid, out TimelineWebEditCounts counts)
    {
        foreach (var cached in _editCountCache)
        {
            if (string.Equals(cached.CommitUuid, commitUuid, StringComparison.Ordinal))
            {
                counts = cached.Counts;
                return true;
            }
        }

        counts = TimelineWebEditCounts.Empty;
        return false;
    }

    /// <summary>
    /// Pairs a commit uuid with its counts inside the cache list.
    /// </summary>
    private sealed record TimelineCommitEditCounts(string CommitUuid, TimelineWebEditCounts Counts);
}
