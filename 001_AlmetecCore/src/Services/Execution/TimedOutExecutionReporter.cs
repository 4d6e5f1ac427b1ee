/*
 * Keeps a process-wide, lock-guarded queue of reports about execute_code runs that ended after
 * their caller had already timed out, grouped by conversation. A caller gets a handle from
 * BeginTracking and calls MarkTimedOut when it stops waiting, which registers the handle as an
 * active phantom. When the run really ends, the caller calls Complete, and a report is queued if
 * the run failed or changed objects. Consume and ConsumeMatchingCommitted drain the queue, and
 * HasActivePhantom says whether a timed-out run is still going. Every access first drops entries
 * older than ReportTtl.
 */
using System.Linq;
using Almetec.Core.Models;

namespace Almetec.Core.Services.Execution;

public static class TimedOutExecutionReporter
{
    public static readonly TimeSpan ReportTtl = TimeSpan.FromMinutes(30);
    public const int MaxQueuedReports = 100;
    public const string BusyMessage = "A timed-out execute_code call is still finishing. Wait for its correction report before retrying.";
    /// <summary>
    /// Guards both Reports and ActivePhantoms. The *Locked helpers assume the caller already holds
    /// this lock.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<TimedOutExecutionReport> Reports = new();
    private static readonly List<TimedOutExecutionTrackingHandle> ActivePhantoms = new();

    public static TimedOutExecutionTrackingHandle BeginTracking(TimedOutExecutionContext? context)
    {
        // A null context, or one that can't report, gets the shared NoOp handle, whose methods
        // return at once.
        if (context?.CanReport != true)
            return TimedOutExecutionTrackingHandle.NoOp;

        return new TimedOutExecutionTrackingHandle(context);
    }

    public static void Record(TimedOutExecutionReport report)
    {
        // Reports with no conversation or tool_use_id are dropped, since no call could ever match
        // or cite them.
        if (report.ConversationId == Guid.Empty || string.IsNullOrWhiteSpace(report.OriginalToolUseId))
            return;

        lock (Sync)
        {
            CleanupExpiredLocked(DateTimeOffset.UtcNow);
            Reports.Add(report);
            TrimReportCountLocked();
        }
    }

    public static List<TimedOutExecutionReport> Consume(Guid conversationId)
    {
        if (conversationId == Guid.Empty)
            return new List<TimedOutExecutionReport>();

        lock (Sync)
        {
            CleanupExpiredLocked(DateTimeOffset.UtcNow);
            // Reports come back oldest first. All of the conversation's reports are removed, so an
            // immediate second call returns an empty list.
            var matches = Reports
                .Where(report => report.ConversationId == conversationId)
                .OrderBy(report => report.CompletedAtUtc)
                .ToList();
            if (matches.Count == 0)
                return matches;

            Reports.RemoveAll(report => report.ConversationId == conversationId);
            return matches;
        }
    }

    public static List<TimedOutExecutionReport> ConsumeMatchingCommitted(Guid conversationId, string codeHash)
    {
        if (conversationId == Guid.Empty || string.IsNullOrWhiteSpace(codeHash))
            return new List<TimedOutExecutionReport>();

        lock (Sync)
        {
            CleanupExpiredLocked(DateTimeOffset.UtcNow);
            // Only reports with model changes and an ordinally equal code hash are taken. The
            // conversation's other reports stay queued for Consume.
            var matches = Reports
                .Where(report => report.ConversationId == conversationId
                                 && report.HasModelChanges
                                 && string.Equals(report.CodeHash, codeHash, StringComparison.Ordinal))
                .OrderBy(report => report.CompletedAtUtc)
                .ToList();
            if (matches.Count == 0)
                return matches;

            Reports.RemoveAll(report => matches.Contains(report));
            return matches;
        }
    }

    public static bool HasActivePhantom(Guid conversationId)
    {
        if (conversationId == Guid.Empty)
            return false;

        lock (Sync)
        {
            CleanupExpiredLocked(DateTimeOffset.UtcNow);
            return ActivePhantoms.Any(handle => handle.IsActive && handle.Context.ConversationId == conversationId);
        }
    }

    internal static void RegisterActive(TimedOutExecutionTrackingHandle handle)
    {
        lock (Sync)
        {
            CleanupExpiredLocked(DateTimeOffset.UtcNow);
            if (!ActivePhantoms.Contains(handle))
                ActivePhantoms.Add(handle);
        }
    }

    internal static void Complete(TimedOutExecutionTrackingHandle handle, CodeExecutionResult result)
    {
        lock (Sync)
        {
            var now = DateTimeOffset.UtcNow;
            CleanupExpiredLocked(now);
            // A handle older than ReportTtl is dropped without a report. For example, if it was
            // created at 10:00 and completes at 10:31, the cutoff is 10:01, so nothing is queued.
            if (handle.CreatedAtUtc < now - ReportTtl)
            {
                ActivePhantoms.Remove(handle);
                return;
            }

            if (ShouldReport(result))
            {
                Reports.Add(TimedOutExecutionReport.FromResult(handle.Context, result));
                TrimReportCountLocked();
            }

            ActivePhantoms.Remove(handle);
        }
    }

    /// <summary>
    /// A successful run that changed nothing produces no report.
    /// </summary>
    private static bool ShouldReport(CodeExecutionResult result)
        => !result.Success
           || result.ObjectsAdded.Count > 0
           || result.ObjectsModified.Count > 0
           || result.ObjectsDeleted.Count > 0;

    private static void CleanupExpiredLocked(DateTimeOffset now)
    {
        var cutoff = now - ReportTtl;
        Reports.RemoveAll(report => report.CompletedAtUtc < cutoff);
        // Phantoms are also removed once they are completed or were never marked timed out,
        // because IsActive is then false.
        ActivePhantoms.RemoveAll(handle => !handle.IsActive || handle.CreatedAtUtc < cutoff);
    }

    private static void TrimReportCountLocked()
    {
        // With 103 queued and a cap of 100, excess is 3, so the three earliest by CompletedAtUtc
        // are removed.
        var excess = Reports.Count - MaxQueuedReports;
        if (excess <= 0)
            return;

        var toRemove = Reports
            .OrderBy(report => report.CompletedAtUtc)
            .Take(excess)
            .ToList();
        Reports.RemoveAll(report => toRemove.Contains(report));
    }
}

/// <summary>
/// Tracks one execution with two flags set through Interlocked.Exchange. This makes MarkTimedOut
/// register at most once and Complete report at most once, even when threads race.
/// </summary>
public sealed class TimedOutExecutionTrackingHandle
{
    internal static readonly TimedOutExecutionTrackingHandle NoOp = new();

    private readonly TimedOutExecutionContext? _context;
    private int _timedOut;
    private int _completed;

    private TimedOutExecutionTrackingHandle()
    {
        CreatedAtUtc = DateTimeOffset.UtcNow;
    }

    internal TimedOutExecutionTrackingHandle(TimedOutExecutionContext context)
    {
        _context = context;
        CreatedAtUtc = DateTimeOffset.UtcNow;
    }

    internal TimedOutExecutionContext Context
        => _context ?? throw new InvalidOperationException("No timed-out execution context is attached.");

    internal DateTimeOffset CreatedAtUtc { get; }

    internal bool IsActive
        => _context != null && Volatile.Read(ref _timedOut) == 1 && Volatile.Read(ref _completed) == 0;

    public void MarkTimedOut()
    {
        if (_context == null)
            return;

        if (Interlocked.Exchange(ref _timedOut, 1) == 0)
            TimedOutExecutionReporter.RegisterActive(this);
    }

    public void Complete(CodeExecutionResult result)
    {
        if (_context == null)
            return;

        if (Interlocked.Exchange(ref _completed, 1) != 0)
            return;

        // A completion that arrives before MarkTimedOut is not reported. A later MarkTimedOut
        // still registers the handle, but IsActive is already false, so cleanup removes it.
        if (Volatile.Read(ref _timedOut) != 1)
            return;

        TimedOutExecutionReporter.Complete(this, result);
    }
}
