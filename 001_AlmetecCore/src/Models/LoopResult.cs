/*
 * Holds the outcome of an agent loop run. The four factories each set Outcome plus only the fields
 * that fit it, and fields a factory leaves unset stay null.
 */
namespace Almetec.Core.Models;

/// <summary>Result of running the full agent tool-use loop.</summary>
public class LoopResult
{
  public LoopOutcome Outcome { get; init; }
  public string? Text { get; init; }
  public string? StopReason { get; init; }
  public string? ErrorCode { get; init; }
  public string? ErrorMessage { get; init; }

  public static LoopResult Complete(string text, string stopReason) => new() { Outcome = LoopOutcome.Complete, Text = text, StopReason = stopReason };
  public static LoopResult Error(string errorCode, string errorMessage) => new() { Outcome = LoopOutcome.Error, ErrorCode = errorCode, ErrorMessage = errorMessage };
  public static LoopResult MaxTurns() => new() { Outcome = LoopOutcome.MaxTurns };
  /// <summary>
  /// Cancelled sets StopReason to "cancelled", unlike MaxTurns, which leaves it null.
  /// </summary>
  public static LoopResult Cancelled() => new() { Outcome = LoopOutcome.Cancelled, StopReason = "cancelled" };
}
