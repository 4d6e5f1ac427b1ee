/*
 * Declares an executor that reports readiness and runs one code request asynchronously, with
 * optional cancellation.
 */
using Almetec.Core.Models;

namespace Almetec.Core.Services.Execution;

public interface ICodeExecutor
{
    bool IsReady { get; }
    Task<CodeExecutionResult> ExecuteAsync(CodeExecutionRequest request, CancellationToken ct = default);
}
