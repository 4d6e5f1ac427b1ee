/*
 * Immutable records that carry a turn's ids, each step's added, modified and deleted object ids,
 * and the turn's completion text.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TurnTimelineContext(Guid TurnId, Guid ConversationId);

public sealed record TurnTimelineStep(
    Guid TurnId,
    Guid ConversationId,
    int StepIndex,
    IReadOnlyList<string> AddedObjectIds,
    IReadOnlyList<string> ModifiedObjectIds,
    IReadOnlyList<string> DeletedObjectIds);

public sealed record TurnTimelineCompletion(
    Guid TurnId,
    Guid ConversationId,
    string PromptSummary,
    string? AssistantResponse);
