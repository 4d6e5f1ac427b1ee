/*
 * Searches components by query and category and returns the result as one string.
 */
namespace Almetec.Core.Services.Execution;

public interface IGrasshopperComponentSearch
{
    Task<string> SearchAsync(string query, string category, CancellationToken ct);
}
