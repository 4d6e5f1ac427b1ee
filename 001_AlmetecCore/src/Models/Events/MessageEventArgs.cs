/*
 * Event data for a chat message, its role and an optional error code.
 */
using Almetec.Core.Enums;

namespace Almetec.Core.Models.Events;

public class MessageEventArgs : EventArgs
{
    public string Message { get; set; } = string.Empty;
    public MessageRole Role { get; set; }
    public string? ErrorCode { get; set; }
}
