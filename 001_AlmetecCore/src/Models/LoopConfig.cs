using Almetec.Core.Constants;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models;

/// <summary>Configuration for an agent loop run.</summary>
public class LoopConfig
{
  /// <summary>Turn context from the platform (optional). Null is valid for platform-agnostic conversations.</summary>
  public TurnContext? Context { get; init; } = null;

  /// <summary>Maximum number of API turns before stopping. Default 500.</summary>
  public int MaxTurns { get; init; } = TurnRunnerConstants.Timing.MaxTurns;

  /// <summary>Agent name to use, or null when none is specified.</summary>
  public string? AgentName { get; init; }

  /// <summary>Scope identifier for per-subagent loop detection counters.</summary>
  public string? SubagentScope { get; init; }
}
