/*
 * Supplies document context as optional JSON and an optional summary; both calls are async and
 * cancellable.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

public interface IDocumentContextProvider
{
    Task<JsonElement?> BuildContextAsync(CancellationToken ct = default);
    Task<DocumentSummary?> GetSummaryAsync(CancellationToken ct = default);
}
