/*
 * Declares the events a chat UI can subscribe to: messages added, reloaded or cleared, streaming
 * progress, feedback and restore prompts, ask-user requests, subagent blocks, background tasks,
 * context usage, compaction, processing state and status text. Some events are annotated nullable
 * and others not. Implementations should still null-check before raising any of them, because a
 * field-like event with no subscribers is null.
 */
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.ViewModels;

public interface IChatSource
{
    event Action<DisplayMessage> MessageAdded;
    event Action<string, string>? ActionMessageAdded;
    event Action ChatCleared;
    /// <summary>
    /// Streaming start and update pass a string, while finalize and cancel carry no data.
    /// </summary>
    event Action<string> StreamingStarted;
    event Action<string> StreamingUpdated;
    event Action StreamingFinalized;
    event Action StreamingCancelled;
    event Action<IEnumerable<DisplayMessage>> MessagesReloaded;
    event Action<Guid> FeedbackUIRequested;
    event Action<Guid>? TimelineRestoreUIRequested;
    event Action<Guid, Guid>? TimelineRestoreCandidateAdded;
    event Action<AskUserRequest>? AskUserRequested;
    event Action<string, string>? AskUserFreeTextResolved;
    event Action<string>? StarterPromptsRequested;
    event Action<string, string>? SubagentBlockStarted;
    event Action<string, string>? SubagentBlockUpdated;
    event Action<string>? SubagentBlockEnded;
    event Action<IReadOnlyList<BackgroundTaskDisplayItem>>? BackgroundTasksChanged;
    event Action<ContextUsage>? ContextUsageChanged;
    event Action<bool>? CompactionProgressChanged;
    event Action<bool> ProcessingChanged;
    event Action<string> StatusTextChanged;
}
