/*
 * Declares cancellable operations that load the canvas, open or close its editor, and report its
 * current status.
 */
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Execution;

public interface IGrasshopperCanvasActivator
{
    Task EnsureLoadedAsync(CancellationToken ct = default);
    Task OpenEditorAsync(CancellationToken ct = default);
    Task CloseEditorAsync(CancellationToken ct = default);
    Task<GrasshopperCanvasStatus> GetStatusAsync(CancellationToken ct = default);
}
