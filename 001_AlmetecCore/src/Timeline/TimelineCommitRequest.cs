namespace Almetec.Core.Timeline;

/// <summary>
/// Describes a Timeline commit without assigning its immutable CommitUuid.
/// </summary>
public sealed class TimelineCommitRequest
{
    /// <summary>
    /// Gets or initializes a branch UUID or human-readable branch name.
    /// </summary>
    public required string BranchUuid { get; init; }

    /// <summary>
    /// Gets or initializes an optional expected head used as an optimistic
    /// concurrency check.
    /// </summary>
    public string? ExpectedHead { get; init; }

    /// <summary>
    /// Gets or initializes the commit tier.
    /// </summary>
    public TimelineTier Tier { get; init; }

    /// <summary>
    /// Gets or initializes an optional commit message.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets or initializes an optional commit description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets or initializes an optional turn ID linked during the commit.
    /// </summary>
    public string? TurnId { get; init; }

    /// <summary>
    /// Gets or initializes an optional step ID linked during the commit.
    /// </summary>
    public string? StepId { get; init; }

    /// <summary>
    /// Gets or initializes an optional conversation ID linked during the commit.
    /// </summary>
    public string? ConversationId { get; init; }

    /// <summary>
    /// Gets or initializes store-native objects created by this commit.
    /// </summary>
    public IReadOnlyList<TimelineNewObject> NewObjects { get; init; } =
        Array.Empty<TimelineNewObject>();

    /// <summary>
    /// Gets or initializes existing object IDs reused by this commit.
    /// </summary>
    public IReadOnlyList<string> ReusedObjectUuids { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Gets or initializes an optional immutable container.
    /// </summary>
    public TimelineContainer? Container { get; init; }
}
