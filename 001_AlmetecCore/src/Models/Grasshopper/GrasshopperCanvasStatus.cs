namespace Almetec.Core.Models.Grasshopper;

/// <summary>
/// Whether Grasshopper is loaded, whether its editor is visible and whether
/// it has an active document.
/// </summary>
public sealed class GrasshopperCanvasStatus
{
    public bool IsCoreLoaded { get; init; }
    public bool IsEditorVisible { get; init; }
    public bool HasActiveDocument { get; init; }

    /// <summary>
    /// A shared instance; its properties are init-only, so it cannot be changed through this
    /// reference.
    /// </summary>
    public static GrasshopperCanvasStatus Unloaded { get; } = new()
    {
        IsCoreLoaded = false,
        IsEditorVisible = false,
        HasActiveDocument = false
    };

    /// <summary>
    /// Builds a status from the three flags without further checks, so combinations like a visible
    /// editor with unloaded core are not rejected.
    /// </summary>
    public static GrasshopperCanvasStatus Create(bool isCoreLoaded, bool isEditorVisible, bool hasActiveDocument) =>
        new()
        {
            IsCoreLoaded = isCoreLoaded,
            IsEditorVisible = isEditorVisible,
            HasActiveDocument = hasActiveDocument
        };
}
