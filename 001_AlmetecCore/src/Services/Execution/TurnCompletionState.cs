#nullable enable
using System.Threading;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Encapsulates the completion flag for a single turn.
/// Uses Interlocked for thread-safety without explicit locking.
/// </summary>
public class TurnCompletionState
{
    /// <summary>
    /// 0 means not completed, 1 means completed; int because Interlocked lacks bool overloads.
    /// </summary>
    private int _completed;

    public bool IsCompleted => Volatile.Read(ref _completed) == 1;

    /// <summary>
    /// Attempts to mark the turn as completed.
    /// </summary>
    /// <returns>true if this call transitioned the flag from false to true.</returns>
    public bool TryMarkCompleted()
    {
        // Only the caller that sees the old value 0 wins; every later or racing caller sees 1 and
        // gets false until Reset.
        return Interlocked.CompareExchange(ref _completed, 1, 0) == 0;
    }

    /// <summary>
    /// Resets the flag for a new turn.
    /// </summary>
    public void Reset()
    {
        // A racing TryMarkCompleted may land just before or after this reset.
        Interlocked.Exchange(ref _completed, 0);
    }
}
