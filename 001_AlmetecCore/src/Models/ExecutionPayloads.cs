using Almetec.Core.Enums;

namespace Almetec.Core.Models;

/// <summary>
/// A document object named in an execution result.
/// </summary>
public class ObjectInfo
{
    public string Id { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? Layer { get; init; }
    public string? ObjectType { get; init; }
}

/// <summary>
/// The JSON that execute_code sends back as its tool result (and the local server as its reply).
/// </summary>
public class ExecutionResultPayload
{
    public bool Success { get; init; }
    public string? Stdout { get; init; }
    public string? Error { get; init; }
    public ExecutionErrorType? ErrorType { get; init; }
    public List<ObjectInfo>? ObjectsAdded { get; init; }
    public List<ObjectInfo>? ObjectsModified { get; init; }
    public List<ObjectInfo>? ObjectsDeleted { get; init; }
    public List<string>? Warnings { get; init; }
    public long? ExecutionTimeMs { get; init; }
    public bool? TimedOut { get; init; }
    public string? UserMessage { get; init; }
    public bool? TimedOutAfterCommit { get; init; }
    public string? OriginalToolUseId { get; init; }
    public int? TimeoutMs { get; init; }
    public string? CreatedObjectsAnalysis { get; init; }
}

/// <summary>
/// The JSON that list_files and read_file send back as their tool result.
/// </summary>
public class FileOperationResultPayload
{
    public bool Success { get; init; }
    public string? Result { get; init; }
    public string? Error { get; init; }
}
