/*
 * Record tying a commit id and optional parent id to its web commit view.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineCommitState(string CommitUuid, string? ParentUuid, TimelineWebCommit WebCommit);
