/*
 * Exposes Grasshopper open, save, new, show and hide as async operations that return
 * `GrasshopperDocumentOpResult`. Open, save and new first await the activator's
 * `EnsureLoadedAsync`, then pass a closure over `GrasshopperDocumentOps` and the runtime to
 * `RhinoUiMarshal.RunAsync`. Show and hide call the activator directly and report the editor
 * visibility they read back afterwards. The public constructor binds the live
 * `RhinoGrasshopperDocumentRuntime`, and the internal one accepts any runtime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Execution;

namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>Live Grasshopper document file services.</summary>
public sealed class RhinoGrasshopperDocumentService : IGrasshopperDocumentService
{
    private readonly IGrasshopperCanvasActivator _canvasActivator;
    private readonly IGrasshopperDocumentRuntime _runtime;

    public RhinoGrasshopperDocumentService(IGrasshopperCanvasActivator canvasActivator)
        : this(canvasActivator, new RhinoGrasshopperDocumentRuntime())
    {
    }

    internal RhinoGrasshopperDocumentService(
        IGrasshopperCanvasActivator canvasActivator,
        IGrasshopperDocumentRuntime runtime)
    {
        _canvasActivator = canvasActivator ?? throw new ArgumentNullException(nameof(canvasActivator));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public Task<GrasshopperDocumentOpResult> OpenAsync(string path, bool force = false, CancellationToken ct = default)
    {
        // Only open checks its path here: a blank path throws instead of producing a failed
        // result, and a valid path is trimmed before use.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("path must be non-empty", nameof(path));
        }

        return RunDocumentOpAsync(() => GrasshopperDocumentOps.Open(_runtime, path.Trim(), force), ct);
    }

    public Task<GrasshopperDocumentOpResult> SaveAsync(string? path = null, bool overwrite = false, CancellationToken ct = default)
    {
        // A null path is passed unchanged to `GrasshopperDocumentOps.Save`.
        return RunDocumentOpAsync(() => GrasshopperDocumentOps.Save(_runtime, path, overwrite), ct);
    }

    public Task<GrasshopperDocumentOpResult> NewAsync(CancellationToken ct = default)
    {
        return RunDocumentOpAsync(() => GrasshopperDocumentOps.New(_runtime), ct);
    }

    public async Task<GrasshopperDocumentOpResult> ShowAsync(CancellationToken ct = default)
    {
        await _canvasActivator.OpenEditorAsync(ct).ConfigureAwait(false);
        // Status is read after opening the editor, so the reported visibility reflects the real
        // state even though the result is always Ok.
        var status = await _canvasActivator.GetStatusAsync(ct).ConfigureAwait(false);
        return GrasshopperDocumentOpResult.Ok(
            "show",
            "Grasshopper editor shown.",
            editorVisible: status.IsEditorVisible);
    }

    public async Task<GrasshopperDocumentOpResult> HideAsync(CancellationToken ct = default)
    {
        await _canvasActivator.CloseEditorAsync(ct).ConfigureAwait(false);
        var status = await _canvasActivator.GetStatusAsync(ct).ConfigureAwait(false);
        return GrasshopperDocumentOpResult.Ok(
            "hide",
            "Grasshopper editor hidden.",
            editorVisible: status.IsEditorVisible);
    }

    private async Task<GrasshopperDocumentOpResult> RunDocumentOpAsync(
        Func<GrasshopperDocumentOpResult> op,
        CancellationToken ct)
    {
        // Grasshopper must be loaded before the operation closure runs, so the two calls stay in
        // this order.
        await _canvasActivator.EnsureLoadedAsync(ct).ConfigureAwait(false);
        return await RhinoUiMarshal.RunAsync(op, ct).ConfigureAwait(false);
    }
}
