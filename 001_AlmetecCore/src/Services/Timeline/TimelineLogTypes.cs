/*
 * Immutable records for a timeline log: a result holds one branch identifier and its ordered list
 * of commit entries.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// The parent, description, turn, step and conversation fields are nullable, so an entry may
    /// lack any of them.
    /// </summary>
    public sealed record TimelineLogEntry(
        string CommitUuid,
        string? ParentUuid,
        TimelineTier Tier,
        string Message,
        string? Description,
        string? TurnId,
        string? StepId,
        string? ConversationId,
        DateTimeOffset CreatedAt
    );

    public sealed record TimelineLogResult(
        string BranchUuid,
        IReadOnlyList<TimelineLogEntry> Entries
    );
}
