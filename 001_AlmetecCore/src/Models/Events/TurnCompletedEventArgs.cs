/*
 * Event data identifying a finished turn by id, with a reason string.
 */
namespace Almetec.Core.Models.Events;

public class TurnCompletedEventArgs : EventArgs
{
    public Guid TurnId { get; set; }
    public string Reason { get; set; } = string.Empty;
}
