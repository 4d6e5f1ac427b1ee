namespace Almetec.Core.Models.Events;

/// <summary>
/// A sub-agent block in the chat: started with a title, updated with messages, then ended.
/// ConversationId is null for blocks of the request's own turn.
/// </summary>
public class SubagentBlockEventArgs : EventArgs
{
    public string BlockId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public Guid? ConversationId { get; set; }
}
