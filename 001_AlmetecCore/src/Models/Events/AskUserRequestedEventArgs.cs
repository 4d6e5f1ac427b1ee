/*
 * Event data carrying a request, initialised to a new AskUserRequest.
 */
namespace Almetec.Core.Models.Events;

public class AskUserRequestedEventArgs : EventArgs
{
    public AskUserRequest Request { get; set; } = new();
}
