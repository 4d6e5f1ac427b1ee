/*
 * Resolves which timeline branch and commit a document points at, matching every UUID ordinally
 * against in-memory branch and commit lists. ResolveCheckoutTarget turns a checkout request into a
 * TimelineCheckoutTarget using FindBranch and the private commit check. ResolveCurrentHead keeps a
 * stored head only while it still names a known commit. Blank or whitespace UUIDs are treated as
 * absent throughout.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineManifestEntry(
    string IdentityId,
    string DomainId,
    TimelineRestoreFidelity Fidelity,
    string? Limitation = null);

public sealed record TimelineManifest(IReadOnlyList<TimelineManifestEntry> Entries);

public static class TimelineBranchSelection
{
    public static bool BranchExists(
        string branchUuid,
        IReadOnlyList<TimelineBranch> branches) =>
        branches.Any(branch => string.Equals(
            branch.Uuid,
            branchUuid,
            StringComparison.Ordinal));

    /// <summary>
    /// Throws ArgumentException instead of returning null when no branch matches, so callers can
    /// rely on a non-null result.
    /// </summary>
    public static TimelineBranch FindBranch(
        IReadOnlyList<TimelineBranch> branches,
        string branchUuid) =>
        branches.FirstOrDefault(branch => string.Equals(
            branch.Uuid,
            branchUuid,
            StringComparison.Ordinal)) ??
        throw new ArgumentException(
            $"Timeline branch does not belong to this document: {branchUuid}",
            nameof(branchUuid));

    public static string? ResolveCurrentHead(
        string? storedHeadUuid,
        string? currentBranchUuid,
        IReadOnlyList<TimelineBranch> branches,
        IReadOnlyList<TimelineCommitRecord> commits)
    {
        var head = NormalizeOptional(storedHeadUuid);
        // A stored head that is blank or no longer names a listed commit falls back to the current
        // branch's head. If that branch is not found either, the result is null.
        if (head is not null && CommitExists(commits, head))
            return head;

        return branches.FirstOrDefault(branch => string.Equals(
            branch.Uuid,
            currentBranchUuid,
            StringComparison.Ordinal))?.HeadUuid;
    }

    public static TimelineCheckoutTarget ResolveCheckoutTarget(
        TimelineCheckoutRequest request,
        IReadOnlyList<TimelineBranch> branches,
        IReadOnlyList<TimelineCommitRecord> commits)
    {
        ArgumentNullException.ThrowIfNull(request);

        var branchUuid = NormalizeOptional(request.BranchUuid)
            ?? throw new ArgumentException(
                "Checkout branch UUID is required.",
                nameof(request));
        var branch = FindBranch(branches, branchUuid);
        // An explicit target head wins. Otherwise the branch's own head is used, which may be null
        // for a branch with no commits.
        var headUuid = NormalizeOptional(request.TargetHeadUuid) ?? branch.HeadUuid;

        // A null head is allowed and passes through, but a non-null head must match some commit in
        // the list.
        if (headUuid is not null && !CommitExists(commits, headUuid))
        {
            throw new ArgumentException(
                "Timeline checkout target commit is not reachable from the selected branch: " +
                headUuid,
                nameof(request));
        }

        return new TimelineCheckoutTarget(branch, headUuid);
    }

    private static bool CommitExists(
        IReadOnlyList<TimelineCommitRecord> commits,
        string commitUuid) =>
        commits.Any(commit => string.Equals(
            commit.Uuid,
            commitUuid,
            StringComparison.Ordinal));

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}

public sealed record TimelineCheckoutTarget(
    TimelineBranch Branch,
    string? HeadUuid);
