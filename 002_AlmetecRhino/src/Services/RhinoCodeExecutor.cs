/*
 * Runs submitted code against the active Rhino document after a fixed chain of checks: non-empty
 * code, an open document, a namespace and API check unless the request is marked trusted, and
 * successful compilation. It then refuses to run while an earlier timed-out run for the same
 * conversation is still active. When a finished timed-out run matches this code's hash, it returns
 * that run's stored reports instead of executing.
 */
namespace Almetec.Rhino.Services;

using global::Rhino;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Services.Security;
using Almetec.Rhino.Services.CodeExecution;

public class RhinoCodeExecutor : Almetec.Core.Services.Execution.ICodeExecutor
{
    public bool IsReady => RhinoDoc.ActiveDoc != null;

    public async Task<CodeExecutionResult> ExecuteAsync(CodeExecutionRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Code))
            return CodeExecutionResult.NoCode();

        if (!IsReady)
            return CodeExecutionResult.Failed("No active Rhino document", ExecutionErrorType.Runtime);

        if (!request.IsTrustedCode)
        {
            var validation = new CodeSecurityValidator(PlatformNamespaces.GetRhinoNamespaces()).Validate(request.Usings, request.Code);
            if (!validation.IsAllowed)
                return CodeExecutionResult.Failed(validation.Reason!, ExecutionErrorType.Security);
        }

        var (dllBytes, errors) = RhinoCodeCompiler.Compile(request.Code, request.Usings);
        if (dllBytes == null)
            return CodeExecutionResult.CompilationFailed(errors);

        var requestCodeHash = TimedOutExecutionCodeHash.FromCode(request.Code);
        // Compilation comes first, so compile errors are reported even while a timed-out run is
        // pending.
        if (Core.Services.Execution.TimedOutExecutionReporter.HasActivePhantom(request.ConversationId))
        {
            return CodeExecutionResult.Failed(
                "A timed-out execute_code call is still finishing. Wait for its correction report before retrying.",
                ExecutionErrorType.Runtime);
        }

        var correctionReports = Core.Services.Execution.TimedOutExecutionReporter
            .ConsumeMatchingCommitted(request.ConversationId, requestCodeHash);
        if (correctionReports.Count > 0)
            return CodeExecutionResult.TimedOutReports(correctionReports);

        // Only code that passed every check reaches the runner, along with the timeout and the
        // request's conversation context.
        return await RhinoExecutionRunner.ExecuteAsync(
                dllBytes,
                request.TimeoutMs,
                ct,
                TimedOutExecutionContext.FromRequest(request))
            .ConfigureAwait(false);
    }
}
