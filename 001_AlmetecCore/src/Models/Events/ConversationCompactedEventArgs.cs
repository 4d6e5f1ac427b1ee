/*
 * Event data reporting a finished compaction, its reason and the context usage before it.
 */
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models.Events;

public class ConversationCompactedEventArgs : EventArgs
{
    public CompactionReason Reason { get; set; }
    public ContextUsage? ContextBefore { get; set; }
}
