/*
 * Reports a background task's status and text for its conversation.
 */
using Almetec.Core.Enums;

namespace Almetec.Core.Services.Execution;

public sealed record BackgroundTaskNotification(
    Guid TaskId,
    Guid ConversationId,
    string Label,
    BackgroundTaskStatus Status,
    string Text
);
