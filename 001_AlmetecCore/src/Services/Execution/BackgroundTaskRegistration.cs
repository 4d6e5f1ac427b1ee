/*
 * Bundles one background task's ids, sub-state, label and cancellation source; the guidance queue
 * and resume config may be null.
 */
using System.Threading;
using Almetec.Core.Models;

namespace Almetec.Core.Services.Execution;

public sealed record BackgroundTaskRegistration(
    Guid TaskId,
    Guid ConversationId,
    ConversationState SubState,
    string Label,
    CancellationTokenSource CancellationTokenSource,
    BackgroundTaskGuidanceQueue? GuidanceQueue = null,
    LoopConfig? ResumeConfig = null
);
