/*
 * Four asynchronous turn hooks: begin and abandon take the same turn context, while step
 * checkpoints and promotion take their own step and completion types.
 */
namespace Almetec.Core.Services.Timeline;

public interface ITurnTimelineHook
{
    Task BeginTurnAsync(TurnTimelineContext context, CancellationToken ct);
    Task RecordStepCheckpointAsync(TurnTimelineStep step, CancellationToken ct);
    Task PromoteTurnAsync(TurnTimelineCompletion completion, CancellationToken ct);
    Task AbandonTurnAsync(TurnTimelineContext context, CancellationToken ct);
}
