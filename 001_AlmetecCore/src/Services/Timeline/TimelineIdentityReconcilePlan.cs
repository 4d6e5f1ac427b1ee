/*
 * Compares the identity ids that are currently active with those about to be restored and builds a
 * plan. The plan has one restore decision per restored id, marked Add or Modify, and lists the
 * active ids missing from the restore set as orphans. Either list is rejected if it holds a blank
 * or repeated id.
 */
namespace Almetec.Core.Services.Timeline;

/// <summary>
/// 復元対象の identity ごとに、追加か上書きかを表します。
/// </summary>
public sealed record TimelineIdentityRestoreDecision(
    string IdentityId,
    TimelineIdentityRestoreKind Kind);

public sealed record TimelineIdentityReconcilePlan(
    IReadOnlyList<TimelineIdentityRestoreDecision> RestoreDecisions,
    IReadOnlyList<string> OrphanIdentityIds);

public static class TimelineIdentityReconcilePlanner
{
    /// <summary>
    /// 現在の identity 集合と復元対象の identity 集合から、削除対象と保持対象を導出します。
    /// </summary>
    public static TimelineIdentityReconcilePlan CreatePlan(
        IReadOnlyList<string> activeIdentityIds,
        IReadOnlyList<string> restoreIdentityIds)
    {
        ArgumentNullException.ThrowIfNull(activeIdentityIds);
        ArgumentNullException.ThrowIfNull(restoreIdentityIds);

        var active = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in activeIdentityIds)
        {
            EnsureIdentity(id, nameof(activeIdentityIds));
            // Blank or repeated ids throw before any plan is built, so a bad list never yields a
            // partial plan.
            if (!active.Add(id)) throw new InvalidOperationException($"Duplicate active Timeline identity: {id}");
        }

        var restore = new HashSet<string>(StringComparer.Ordinal);
        // Decisions follow restore-list order: ids already active get Modify, and the rest get
        // Add. Example: active {a, b} and restore {b, c} give b Modify, c Add, and orphan a.
        var decisions = new List<TimelineIdentityRestoreDecision>(restoreIdentityIds.Count);
        foreach (var id in restoreIdentityIds)
        {
            EnsureIdentity(id, nameof(restoreIdentityIds));
            if (!restore.Add(id)) throw new InvalidOperationException($"Duplicate Timeline restore identity: {id}");
            decisions.Add(new TimelineIdentityRestoreDecision(
                id,
                active.Contains(id) ? TimelineIdentityRestoreKind.Modify : TimelineIdentityRestoreKind.Add));
        }

        var orphans = new List<string>();
        var orphanSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in activeIdentityIds)
        {
            // Orphans are active ids absent from the restore set, kept in active-list order; with
            // an empty restore list, every active id becomes an orphan.
            if (restore.Contains(id) || !orphanSet.Add(id)) continue;
            orphans.Add(id);
        }

        return new TimelineIdentityReconcilePlan(decisions, orphans);
    }

    private static void EnsureIdentity(string identityId, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(identityId)) throw new ArgumentException("Timeline identity cannot be empty.", parameterName);
    }
}
