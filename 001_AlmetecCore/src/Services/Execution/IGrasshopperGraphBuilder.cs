/*
 * Builds a graph from a normalized graph description and returns a build result.
 */
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Execution;

public interface IGrasshopperGraphBuilder
{
    Task<GraphBuildResult> BuildAsync(NormalizedGraph graph, CancellationToken ct = default);
}
