/*
 * Loads Grasshopper, shows or hides its editor, and reports its status through the plugin's script
 * interface, fetched from Rhino. The public methods hand their sequencing to
 * GrasshopperCanvasActivation. They supply the private *OnUi helpers wrapped in
 * RhinoUiMarshal.RunAsync, so these helpers run on Rhino's UI thread.
 */
using Grasshopper.Plugin;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class RhinoGrasshopperCanvasActivator : IGrasshopperCanvasActivator
{
    public Task EnsureLoadedAsync(CancellationToken ct = default) =>
        GrasshopperCanvasActivation.EnsureLoadedAsync(
            GrasshopperRuntimeProbe.IsCoreLoaded(),
            c => RhinoUiMarshal.RunAsync(EnsureLoadedOnUi, c),
            ct);

    public Task OpenEditorAsync(CancellationToken ct = default) =>
        GrasshopperCanvasActivation.OpenEditorAsync(
            EnsureLoadedAsync,
            GetStatusAsync,
            c => RhinoUiMarshal.RunAsync(ShowEditorOnUi, c),
            ct);

    public Task CloseEditorAsync(CancellationToken ct = default) =>
        GrasshopperCanvasActivation.CloseEditorAsync(
            GetStatusAsync,
            c => RhinoUiMarshal.RunAsync(HideEditorOnUi, c),
            ct);

    public Task<GrasshopperCanvasStatus> GetStatusAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // If the core is not loaded, the result is Unloaded without a trip to the UI thread.
        if (!GrasshopperRuntimeProbe.IsCoreLoaded())
        {
            return Task.FromResult(GrasshopperCanvasStatus.Unloaded);
        }

        return RhinoUiMarshal.RunAsync(ReadStatusOnUi, ct);
    }

    private static void EnsureLoadedOnUi()
    {
        // Fetching the plugin object is the whole load check here. A missing interface throws, so
        // callers observe the failure.
        if (GetScriptInterface() is null)
        {
            throw new InvalidOperationException(
                "Grasshopper core failed to load — RhinoApp.GetPlugInObject(\"Grasshopper\") returned no GH_RhinoScriptInterface (the Grasshopper plugin is missing or disabled).");
        }
    }

    private static void ShowEditorOnUi()
    {
        var script = GetScriptInterface()
                     ?? throw new InvalidOperationException(
                         "Grasshopper plugin object is unavailable.");

        script.ShowEditor();
    }

    private static void HideEditorOnUi()
    {
        // Hiding silently does nothing when the interface is missing, whereas showing throws in
        // that case.
        GetScriptInterface()?.HideEditor();
    }

    private static GrasshopperCanvasStatus ReadStatusOnUi()
    {
        // Any failure while reading status is reported as Unloaded rather than thrown.
        try
        {
            var script = GetScriptInterface();
            if (script is null)
            {
                return GrasshopperCanvasStatus.Unloaded;
            }

            return ReadStatus(script);
        }
        catch
        {
            return GrasshopperCanvasStatus.Unloaded;
        }
    }

    private static GrasshopperCanvasStatus ReadStatus(GH_RhinoScriptInterface script)
    {
        // A document counts as active if either the canvas has one or Grasshopper reports an
        // active document.
        var hasActiveDocument = global::Grasshopper.Instances.ActiveCanvas?.Document is not null ||
                                global::Grasshopper.Instances.ActiveDocument is not null;

        return GrasshopperCanvasStatus.Create(
            isCoreLoaded: true,
            isEditorVisible: script.IsEditorVisible(),
            hasActiveDocument: hasActiveDocument);
    }

    private static GH_RhinoScriptInterface? GetScriptInterface() =>
        global::Rhino.RhinoApp.GetPlugInObject("Grasshopper") as GH_RhinoScriptInterface;
}
