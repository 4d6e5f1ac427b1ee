/*
 * Event data reporting why compaction started and the prior context usage.
 */
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models.Events;

public class CompactionStartedEventArgs : EventArgs
{
    public CompactionReason Reason { get; set; }
    public ContextUsage? ContextBefore { get; set; }
}
