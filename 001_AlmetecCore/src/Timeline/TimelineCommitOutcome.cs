namespace Almetec.Core.Timeline;

/// <summary>
/// Identifies the result of a successful Timeline commit.
/// </summary>
/// <param name="CommitUuid">Persisted immutable CommitUuid.</param>
/// <param name="BranchUuid">Branch now pointing to the commit.</param>
/// <param name="Forked">Whether content required a newly created branch.</param>
/// <param name="NewBranchUuid">Created branch UUID, or empty when not forked.</param>
/// <param name="NewBranchName">Created branch name, or empty when not forked.</param>
public sealed record TimelineCommitOutcome(
    string CommitUuid,
    string BranchUuid,
    bool Forked,
    string NewBranchUuid,
    string NewBranchName);
