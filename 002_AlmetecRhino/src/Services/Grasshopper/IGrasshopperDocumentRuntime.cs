/*
 * Gathers Grasshopper document operations behind one interface: finding, loading, creating,
 * registering, activating, removing and saving documents, plus path and file checks. The Try
 * methods report success as a bool, and some also give an error string.
 */
using Grasshopper;
using Grasshopper.Kernel;

namespace Almetec.Rhino.Services.Grasshopper;

internal interface IGrasshopperDocumentRuntime
{
    GrasshopperDocumentHandle GetActiveDocument();
    /// <summary>
    /// The nullable handle lets a lookup report that no document matched.
    /// </summary>
    GrasshopperDocumentHandle? FindByPath(string path);
    bool HasUnsavedChanges(GrasshopperDocumentHandle document);
    string? GetFilePath(GrasshopperDocumentHandle document);
    void SetSavedPath(GrasshopperDocumentHandle document, string path);
    bool PathEquals(string? left, string? right);
    bool FileExists(string path);
    void EnsureParentDirectory(string path);
    bool TryLoadFromArchive(string path, out GrasshopperDocumentHandle document, out string error);
    bool TryRegister(GrasshopperDocumentHandle document);
    bool TryActivate(GrasshopperDocumentHandle document);
    void RemoveDocument(GrasshopperDocumentHandle document);
    GrasshopperDocumentHandle CreateNewDocument();
    bool TryAtomicSave(GrasshopperDocumentHandle document, string path, bool allowReplace, out string error);
}
