/*
 * Applies a normalized graph diff and returns the same result type as building.
 */
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Execution;

public interface IGrasshopperGraphEditor
{
    Task<GraphBuildResult> ApplyDiffAsync(NormalizedGraphDiff diff, CancellationToken ct = default);
}
