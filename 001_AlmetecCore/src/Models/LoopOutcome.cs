/*
 * The four ways a loop run can end, with no JSON converter.
 */
namespace Almetec.Core.Models;

public enum LoopOutcome
{
    Complete,
    Error,
    MaxTurns,
    Cancelled
}
