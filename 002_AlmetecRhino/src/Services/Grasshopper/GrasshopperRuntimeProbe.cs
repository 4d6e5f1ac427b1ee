namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Lightweight runtime probe.
/// Use <see cref="GrasshopperCatalogDumpGate.WaitForSettledLibrariesAsync"/> for readiness.
/// </summary>
internal static class GrasshopperRuntimeProbe
{
    /// <summary>
    /// True iff Grasshopper's Rhino plug-in is currently loaded.
    /// </summary>
    internal static bool IsCoreLoaded()
    {
        // GetPlugInInfo can return null when the plug-in is not installed, which reads as not
        // loaded.
        var info = global::Rhino.PlugIns.PlugIn.GetPlugInInfo(GrasshopperRhinoPlugInId);
        return info is not null && info.IsLoaded;
    }

    /// <summary>
    /// The fixed plug-in GUID for Grasshopper inside Rhino.
    /// </summary>
    private static readonly Guid GrasshopperRhinoPlugInId =
        new("b45a29b1-4343-4035-989e-044e8580d9cf");
}
