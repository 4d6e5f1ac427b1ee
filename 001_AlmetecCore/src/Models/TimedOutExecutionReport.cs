/*
 * Late result of an execution that had timed out, tying the context's turn, conversation, tool-use
 * id, timeout and code hash to the eventual outcome. FromResult joins a TimedOutExecutionContext
 * with a CodeExecutionResult. It takes success, output, error and the added, modified and deleted
 * objects from the result, and stamps a completion time. The computed counts tell whether the
 * model changed.
 */
using Almetec.Core.Enums;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models;

public sealed class TimedOutExecutionReport
{
    public Guid TurnId { get; init; }
    public Guid ConversationId { get; init; }
    public string OriginalToolUseId { get; init; } = "";
    public int TimeoutMs { get; init; }
    public string CodeHash { get; init; } = "";
    /// <summary>
    /// FromResult does not set this, so it holds the UTC time at which the report object was
    /// created.
    /// </summary>
    public DateTimeOffset CompletedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool Success { get; init; }
    public string? Stdout { get; init; }
    public string? Error { get; init; }
    public ExecutionErrorType? ErrorType { get; init; }
    public List<ObjectInfo> ObjectsAdded { get; init; } = new();
    public List<ObjectInfo> ObjectsModified { get; init; } = new();
    public List<ObjectInfo> ObjectsDeleted { get; init; } = new();
    public string? CreatedObjectsAnalysis { get; init; }

    /// <summary>
    /// Sum of the three lists, e.g. 2 added, 1 modified and 0 deleted gives 3 and HasModelChanges
    /// true.
    /// </summary>
    public int ChangedObjectCount => ObjectsAdded.Count + ObjectsModified.Count + ObjectsDeleted.Count;
    public bool HasModelChanges => ChangedObjectCount > 0;

    /// <summary>
    /// ToList copies each object list into a new list, so later changes to the result's collections
    /// do not alter the report, though the ObjectInfo items are shared.
    /// </summary>
    public static TimedOutExecutionReport FromResult(TimedOutExecutionContext context, CodeExecutionResult result)
    {
        return new TimedOutExecutionReport
        {
            TurnId = context.TurnId,
            ConversationId = context.ConversationId,
            OriginalToolUseId = context.OriginalToolUseId,
            TimeoutMs = context.TimeoutMs,
            CodeHash = context.CodeHash,
            Success = result.Success,
            Stdout = result.Stdout,
            Error = result.Error,
            ErrorType = result.ErrorType,
            ObjectsAdded = result.ObjectsAdded.ToList(),
            ObjectsModified = result.ObjectsModified.ToList(),
            ObjectsDeleted = result.ObjectsDeleted.ToList(),
            CreatedObjectsAnalysis = result.CreatedObjectsAnalysis
        };
    }
}
