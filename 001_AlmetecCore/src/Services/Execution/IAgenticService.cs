/*
 * Contract for running agent turns and reaching them while they run. RunAsync takes a request;
 * guidance, cancellation and ask-user answers arrive from outside, and background tasks are listed
 * and cancelled per conversation. Progress goes out through events for status, streamed text,
 * thinking, tool calls, usage, compaction, ask-user requests, background task changes and subagent
 * blocks. HasActiveTurn and HasPendingAskUser let callers check state before using the matching
 * methods.
 */
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models;
using Almetec.Core.Models.Events;

namespace Almetec.Core.Services.Execution;

public interface IAgenticService
{
    void QueueGuidance(string guidance);
    Task CancelAsync();
    Task<bool> CancelBackgroundTaskAsync(Guid taskId);
    Task<bool> CancelActiveBackgroundTasksAsync(Guid conversationId);
    bool HasPendingBackgroundTaskNotifications(Guid conversationId);
    IReadOnlyList<BackgroundTaskSnapshot> GetBackgroundTaskSnapshots(Guid conversationId);
    Task RunAsync(RunRequest request, CancellationToken cancellationToken);
    Task SendUserGuidanceAsync(string message, CancellationToken cancellationToken);
    /// <summary>
    /// A pending question can be answered by a structured selection or by free text; each answer
    /// path reports its outcome as a bool.
    /// </summary>
    bool SubmitAskUserResponse(AskUserSelectionResponse response);
    bool SubmitAskUserFreeText(string freeText);
    string? GetLatestPendingAskUserToolUseId();
    bool HasActiveTurn { get; }
    bool HasPendingAskUser { get; }
    event EventHandler<string> StatusChanged;
    event EventHandler<MessageEventArgs> MessageReceived;
    event EventHandler<string> StreamingMessageReceived;
    event EventHandler StreamingFinalized;
    event EventHandler<ThinkingUpdateEventArgs> ThinkingUpdated;
    event EventHandler<ToolCallEventArgs> ToolCalled;
    event EventHandler UsageUpdated;
    event EventHandler FirstStepCompleted;
    event EventHandler<Guid> TurnStarted;
    event EventHandler<TurnCompletedEventArgs> TurnCompleted;
    event EventHandler<CompactionStartedEventArgs> CompactionStarted;
    event EventHandler<ConversationCompactedEventArgs> ContextCompacted;
    event EventHandler<CodeGeneratedEventArgs> CodeGenerated;
    event EventHandler<AskUserRequestedEventArgs> AskUserRequested;
    event EventHandler<BackgroundTaskNotificationQueuedEventArgs> BackgroundTaskNotificationsQueued;
    event EventHandler<BackgroundTaskSnapshotsChangedEventArgs> BackgroundTasksChanged;
    /// <summary>
    /// These three events share SubagentBlockEventArgs and line up with the subagent start, update
    /// and end tags in ThinkingStages.
    /// </summary>
    event EventHandler<SubagentBlockEventArgs> SubagentBlockStarted;
    event EventHandler<SubagentBlockEventArgs> SubagentBlockUpdated;
    event EventHandler<SubagentBlockEventArgs> SubagentBlockEnded;
}
