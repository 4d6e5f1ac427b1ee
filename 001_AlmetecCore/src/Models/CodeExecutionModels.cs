/*
 * Request and result shapes for running a code snippet. The request holds the code, its usings, a
 * timeout and ids that tie it to a turn and a conversation. The result reports success, output,
 * error kind and the objects added, changed or deleted. Static factories build each outcome so
 * that Success, TimedOut, Error and ErrorType stay consistent.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models;

public class CodeExecutionRequest
{
    public required string Code { get; init; }
    public bool IsTrustedCode { get; init; }
    public List<string> Usings { get; init; } = [];
    public bool SelfManagedTransaction { get; init; }
    /// <summary>
    /// When a caller does not set this, it takes the shared default from ExecutionConstants.
    /// </summary>
    public int TimeoutMs { get; init; } = ExecutionConstants.DefaultTimeoutMs;
    public string ToolUseId { get; init; } = "";
    /// <summary>
    /// Both Guid ids are Guid.Empty when not set, since nothing here assigns them.
    /// </summary>
    public Guid TurnId { get; init; }
    public Guid ConversationId { get; init; }

    /// <summary>
    /// User-specified @mentions forwarded by the source.
    /// Empty when the source did not supply any.
    /// </summary>
    public List<MentionedItem> MentionedItems { get; init; } = [];
}

public class CodeExecutionResult
{
    public bool Success { get; init; }
    public bool TimedOut { get; init; }
    public string? Stdout { get; init; }
    public string? Error { get; init; }
    public ExecutionErrorType? ErrorType { get; init; }
    public List<ObjectInfo> ObjectsAdded { get; init; } = [];
    public List<ObjectInfo> ObjectsModified { get; init; } = [];
    public List<ObjectInfo> ObjectsDeleted { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    /// <summary>
    /// None of the factories below set this, so it is only filled when a result is built directly
    /// with an initializer.
    /// </summary>
    public string? CreatedObjectsAnalysis { get; init; }
    public List<TimedOutExecutionReport> TimedOutExecutionReports { get; init; } = [];

    /// <summary>
    /// Null list arguments become fresh empty lists, so callers never see null collections. Error
    /// and ErrorType stay null on success.
    /// </summary>
    public static CodeExecutionResult Succeeded(string? stdout = null,
        List<ObjectInfo>? objectsAdded = null, List<ObjectInfo>? objectsModified = null,
        List<ObjectInfo>? objectsDeleted = null, List<string>? warnings = null)
    {
        return new CodeExecutionResult
        {
            Success = true,
            Stdout = stdout,
            ObjectsAdded = objectsAdded ?? [],
            ObjectsModified = objectsModified ?? [],
            ObjectsDeleted = objectsDeleted ?? [],
            Warnings = warnings ?? []
        };
    }

    /// <summary>
    /// ErrorType defaults to Runtime. The object-change lists are left empty because a failed run
    /// reports no object changes here.
    /// </summary>
    public static CodeExecutionResult Failed(string error, ExecutionErrorType errorType = ExecutionErrorType.Runtime,
        string? stdout = null, List<string>? warnings = null)
    {
        return new CodeExecutionResult
        {
            Success = false,
            Stdout = stdout,
            Error = error,
            ErrorType = errorType,
            Warnings = warnings ?? []
        };
    }

    public static CodeExecutionResult CompilationFailed(string error)
    {
        return new CodeExecutionResult
        {
            Success = false,
            Error = error,
            ErrorType = ExecutionErrorType.Compilation
        };
    }

    /// <summary>
    /// Timeout(5000) yields Error "Execution timed out after 5000ms" with TimedOut true and
    /// ErrorType Timeout.
    /// </summary>
    public static CodeExecutionResult Timeout(int timeoutMs)
    {
        return new CodeExecutionResult
        {
            Success = false,
            TimedOut = true,
            Error = $"Execution timed out after {timeoutMs}ms",
            ErrorType = ExecutionErrorType.Timeout
        };
    }

    /// <summary>
    /// Success is true only when every report succeeded. An empty list gives true because All is
    /// true on no elements. TimedOut stays false, and the list is stored by reference, not copied.
    /// </summary>
    public static CodeExecutionResult TimedOutReports(List<TimedOutExecutionReport> reports)
    {
        return new CodeExecutionResult
        {
            Success = reports.All(report => report.Success),
            TimedOutExecutionReports = reports
        };
    }

    public static CodeExecutionResult NoCode()
    {
        return new CodeExecutionResult
        {
            Success = false,
            Error = "No code supplied",
            ErrorType = ExecutionErrorType.NoCode
        };
    }

    public static CodeExecutionResult Cancelled()
    {
        return new CodeExecutionResult
        {
            Success = false,
            Error = "Execution was cancelled",
            ErrorType = ExecutionErrorType.Cancelled
        };
    }
}
