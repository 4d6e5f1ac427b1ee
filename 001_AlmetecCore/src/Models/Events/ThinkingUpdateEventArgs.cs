/*
 * Event data for a progress message with an optional stage label.
 */
namespace Almetec.Core.Models.Events;

public class ThinkingUpdateEventArgs : EventArgs
{
    public string Message { get; set; } = string.Empty;
    public string? Stage { get; set; }
}
