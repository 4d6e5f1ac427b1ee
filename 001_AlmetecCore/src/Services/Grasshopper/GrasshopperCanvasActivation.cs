using System;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>
/// Pure, testable orchestration for the UI-reachable Grasshopper canvas activation
/// commands: a user-visible OPEN that guarantees the headless Core is loaded BEFORE
/// showing the editor exactly once, and a CLOSE that hides it. Both are idempotent —
/// a second Open never triggers a second load or double-show, and a Close on an
/// already-hidden canvas is a no-op.
/// </summary>
public static class GrasshopperCanvasActivation
{
    /// <summary>
    /// Pure: whether OPEN should reveal the editor given the current status. The
    /// core MUST already be loaded by the time the caller consults this.
    /// An already-visible canvas is left untouched (idempotent, no double-show).
    /// </summary>
    public static bool ShouldShowEditor(GrasshopperCanvasStatus status)
    {
        // The caller must have loaded the core before asking; this check looks only at visibility.
        return !status.IsEditorVisible;
    }

    /// <summary>
    /// Pure: whether CLOSE should hide the editor given the current status. A
    /// Close issued against an already-hidden canvas is a no-op.
    /// </summary>
    public static bool ShouldHideEditor(GrasshopperCanvasStatus status) => status.IsEditorVisible;

    /// <summary>
    /// Guarantees the headless core is loaded, performing the actual load on the UI
    /// thread ONLY when it is not already loaded. "Load Once" — a repeat using an
    /// already-loaded Grasshopper never initializes a second instance.
    /// The injectable delegates keep this unit-testable without Rhino.
    /// </summary>
    public static async Task EnsureLoadedAsync(
        bool isCoreLoaded,
        Func<CancellationToken, Task> loadOnUiAsync,
        CancellationToken ct = default)
    {
        // The delegate is checked before the token, so a null loader fails with
        // ArgumentNullException even when cancellation was already requested.
        ArgumentNullException.ThrowIfNull(loadOnUiAsync);
        ct.ThrowIfCancellationRequested();

        // When the core is already loaded the loader is never called, which is what keeps a second
        // instance from being initialized.
        if (isCoreLoaded)
            return;

        // ConfigureAwait(false) leaves the return off the UI context; the loader itself is
        // responsible for reaching the UI thread.
        await loadOnUiAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Full OPEN flow: ensure-load the core (UI thread, only if not loaded), then
    /// reveal the editor exactly once and only when it is not already visible.
    /// </summary>
    public static async Task OpenEditorAsync(
        Func<CancellationToken, Task> ensureLoadedAsync,
        Func<CancellationToken, Task<GrasshopperCanvasStatus>> getStatusAsync,
        Func<CancellationToken, Task> showEditorAsync,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ensureLoadedAsync);
        ArgumentNullException.ThrowIfNull(getStatusAsync);
        ArgumentNullException.ThrowIfNull(showEditorAsync);

        // Loading runs before the status read, so the visibility check reflects a loaded core and
        // showing never happens against an unloaded one.
        await ensureLoadedAsync(ct).ConfigureAwait(false);

        // The status is read once; a visibility change between this read and the show call is not
        // seen here.
        var status = await getStatusAsync(ct).ConfigureAwait(false);
        if (!ShouldShowEditor(status))
            return; // already visible — idempotent, no double-show

        await showEditorAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Full CLOSE flow: hide the editor, no-op if it is already hidden.
    /// </summary>
    public static async Task CloseEditorAsync(
        Func<CancellationToken, Task<GrasshopperCanvasStatus>> getStatusAsync,
        Func<CancellationToken, Task> hideEditorAsync,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(getStatusAsync);
        ArgumentNullException.ThrowIfNull(hideEditorAsync);
        // Unlike Open, Close checks cancellation itself before the first await; Open leaves that
        // to the delegates it is given.
        ct.ThrowIfCancellationRequested();

        var status = await getStatusAsync(ct).ConfigureAwait(false);
        if (!ShouldHideEditor(status))
            return; // already hidden — no-op

        await hideEditorAsync(ct).ConfigureAwait(false);
    }
}
