/*
 * Immutable timeline data shapes: stored objects, containers tied to a commit, commits chained by
 * an optional previous UUID, garbage-collection protection options, and count reports from garbage
 * collection and commit deletion.
 */
namespace Almetec.Core.Timeline;

public sealed record TimelineObjectRecord(string ObjectUuid, string IdentityId, string Format, byte[] Payload);

public sealed record TimelineContainerRecord(string ContainerUuid, string CommitUuid, string Format, byte[] Data);

public sealed record TimelineCommitRecord(
    string Uuid,
    string RepositoryUuid,
    string BranchUuid,
    string? PrevUuid,
    TimelineTier Tier,
    string Message,
    string? Description,
    string? TurnId,
    string? StepId,
    string? ConversationId,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// A null Message argument is stored as an empty string, but only at construction; an init or
    /// with assignment writes its value unchanged.
    /// </summary>
    public string Message { get; init; } = Message ?? string.Empty;
}

public sealed class TimelineGcOptions
{
    public IReadOnlyList<string> ProtectConversationIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ProtectTurnIds { get; init; } = Array.Empty<string>();

    public DateTimeOffset? ProtectCreatedAfter { get; init; }
}

public sealed record TimelineGcReport(int DeletedCheckpoints, int DeletedObjects, int RewoundBranches);

public sealed record TimelineDeleteCommitsReport(int DeletedCommits, int DeletedObjects, int DeletedContainers, int Skipped);
