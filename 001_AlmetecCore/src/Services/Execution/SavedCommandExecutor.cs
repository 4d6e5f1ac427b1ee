/*
 * Runs a stored command's script through the injected code executor, looked up either by ID or by
 * name. By-name lookup resolves the name to an ID and then follows the same path as by-ID. Every
 * lookup failure returns a Failed result of type Runtime instead of throwing.
 */
using System.Net;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Executes saved commands by ID or name.
/// </summary>
public class SavedCommandExecutor
{
    public ICommandStore Store { get; }

    private readonly ICodeExecutor _codeExecutor;

    public SavedCommandExecutor(ICommandStore commandStore, ICodeExecutor codeExecutor)
    {
        Store = commandStore;
        _codeExecutor = codeExecutor;
    }

    /// <summary>
    /// Executes a saved script by command ID.
    /// </summary>
    public async Task<CodeExecutionResult> ExecuteByIdAsync(Guid commandId, CancellationToken ct = default)
    {
        var summary = Store.Load(commandId);
        if (summary == null)
        {
            return CodeExecutionResult.Failed($"Command not found: {commandId}", ExecutionErrorType.Runtime, null, null);
        }

        // The summary and the stored conversation state are separate entries, so a command can
        // exist without a runnable script.
        var stateJson = Store.LoadState(commandId);
        if (stateJson == null)
        {
            return CodeExecutionResult.Failed($"No script found for command '{summary.Name}'", ExecutionErrorType.Runtime, null, null);
        }

        var state = CommandConversationState.Deserialize(stateJson);
        // Only the interactive variant of the code pair is run. A missing or empty one gets the
        // same message as missing state.
        if (string.IsNullOrEmpty(state.CodePair.InteractiveCode))
            return CodeExecutionResult.Failed($"No script found for command '{summary.Name}'", ExecutionErrorType.Runtime, null, null);

        var request = new CodeExecutionRequest
        {
            Code = WebUtility.HtmlDecode(state.CodePair.InteractiveCode),
            Usings = state.CurrentUsings,
            TimeoutMs = ExecutionConstants.UserInputTimeoutMs,
        };

        return await _codeExecutor.ExecuteAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Executes a saved script by name.
    /// </summary>
    public async Task<CodeExecutionResult> ExecuteByNameAsync(string name, CancellationToken ct = default)
    {
        var summaries = Store.LoadAll();
        // Names are compared case-insensitively and List.Find returns the first match. If two
        // commands share a name up to case, only the earlier one in LoadAll's order can be run by
        // name.
        var summary = summaries.Find(s =>
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (summary == null)
        {
            return CodeExecutionResult.Failed($"Command not found: {name}", ExecutionErrorType.Runtime, null, null);
        }

        // Loads the summary again by ID rather than reusing the one just found, so both entry
        // points go through the same checks.
        return await ExecuteByIdAsync(summary.Id, ct).ConfigureAwait(false);
    }
}
