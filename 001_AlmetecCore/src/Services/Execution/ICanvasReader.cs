using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Reads the definition of the active Grasshopper document on demand.
/// </summary>
public interface ICanvasReader
{
    /// <summary>
    /// Returns a snapshot of the active Grasshopper canvas.
    /// </summary>
    Task<CanvasSnapshot> ReadActiveCanvasAsync(CancellationToken ct = default);
}
