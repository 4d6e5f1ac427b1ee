/*
 * Immutable parameters for reading the timeline log: whether to include checkpoints, and a limit.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineLogRequest(
    bool IncludeCheckpoints,
    int Limit
);
