/*
 * Runs a batch of tool uses for one turn of a conversation and returns their result blocks.
 */
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

public interface IToolExecutor
{
    Task<List<ToolResultBlock>> ExecuteToolsAsync(
        List<ToolUseInfo> toolUses, Guid turnId, Guid conversationId, CancellationToken ct);
}
