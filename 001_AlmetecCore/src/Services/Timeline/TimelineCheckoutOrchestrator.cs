/*
 * Performs a branch checkout as a fixed sequence of caller-supplied callbacks. It first captures a
 * safety checkpoint, then restores the target head if there is one, and then records the new
 * branch and head on the document.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public static class TimelineCheckoutOrchestrator
{
    public static TimelineCheckoutResult Checkout(
        TimelineCheckoutTarget target,
        Func<TimelineCaptureResult> captureSafetyCheckpoint,
        Func<string, TimelineRestoreResult> restoreHead,
        Action<string, string?> setDocumentBranchHead)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(captureSafetyCheckpoint);
        ArgumentNullException.ThrowIfNull(restoreHead);
        ArgumentNullException.ThrowIfNull(setDocumentBranchHead);

        var safetyCheckpoint = captureSafetyCheckpoint();

        // A branch with no head skips restoring and only records the branch with a null head, so
        // the result carries no restore result.
        if (target.HeadUuid is null)
        {
            setDocumentBranchHead(target.Branch.Uuid, null);
            return new TimelineCheckoutResult(
                target.Branch.Uuid,
                null,
                safetyCheckpoint,
                null);
        }

        var restore = restoreHead(target.HeadUuid);
        setDocumentBranchHead(target.Branch.Uuid, target.HeadUuid);
        return new TimelineCheckoutResult(
            target.Branch.Uuid,
            target.HeadUuid,
            safetyCheckpoint,
            restore);
    }
}
