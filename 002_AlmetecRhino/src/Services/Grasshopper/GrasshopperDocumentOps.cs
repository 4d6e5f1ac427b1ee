/*
 * Carries out open, save and new for Grasshopper documents, taking the validation rules from
 * GrasshopperDocumentPolicy and doing all host work through IGrasshopperDocumentRuntime. Document
 * identity is compared by handle Id, and activation is confirmed by reading the active document
 * back from the runtime. Every outcome is returned as a GrasshopperDocumentOpResult tagged "open",
 * "save" or "new" rather than thrown. Open replaces the previously active document only after the
 * new one is confirmed active.
 */
namespace Almetec.Rhino.Services.Grasshopper;

using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

/// <summary>
/// Host-free orchestration for open / save / new. Policy lives in core;
/// the runtime performs all SDK calls.
/// </summary>
internal static class GrasshopperDocumentOps
{
    public static GrasshopperDocumentOpResult Open(
        IGrasshopperDocumentRuntime runtime,
        string path,
        bool force)
    {
        // Blank input is rejected before trimming, and the untrimmed value is echoed back in the
        // result.
        if (string.IsNullOrWhiteSpace(path))
            return FailOpen("path must be non-empty", path);

        path = path.Trim();
        // Existence is checked before the extension, so a missing file with an unsupported
        // extension is reported as not found.
        if (!runtime.FileExists(path))
            return FailOpen("File not found: " + path, path);

        if (!GrasshopperDocumentPolicy.IsSupportedExtension(path))
            return FailOpen(GrasshopperDocumentPolicy.UnsupportedExtensionMessage(path), path);

        // Unsaved changes are queried only when a document is active; the policy then decides,
        // given force, whether opening may go ahead.
        var active = runtime.GetActiveDocument();
        if (!GrasshopperDocumentPolicy.TryAllowOpen(
                active is not null && runtime.HasUnsavedChanges(active),
                force,
                out var openDenied))
        {
            return FailOpen(openDenied!, path);
        }

        // A document already registered for this path is activated again instead of being loaded a
        // second time.
        var existing = runtime.FindByPath(path);
        if (existing is not null)
            return ActivateRegistered(runtime, existing, active, path);

        if (!runtime.TryLoadFromArchive(path, out var opened, out var openError) || opened is null)
            return FailOpen(openError ?? "Failed to open Grasshopper document: " + path, path);

        if (!runtime.TryRegister(opened))
            return FailOpen("Document was opened but could not be registered: " + path, path);

        // If activation fails, the just-registered document is removed so that it does not stay
        // registered while inactive.
        if (!runtime.TryActivate(opened) || !IsActive(runtime, opened))
        {
            runtime.RemoveDocument(opened);
            return FailOpen("Document was registered but could not be activated: " + path, path);
        }

        // The previous document is removed only after the new one is confirmed active, and never
        // when both share an Id.
        if (active is not null && active.Id != opened.Id)
            runtime.RemoveDocument(active);

        return GrasshopperDocumentOpResult.Ok("open", "Opened " + path, path: path);
    }

    public static GrasshopperDocumentOpResult Save(
        IGrasshopperDocumentRuntime runtime,
        string path,
        bool overwrite)
    {
        var active = runtime.GetActiveDocument();
        if (active is null)
            return FailSave("No active Grasshopper document to save.", null);

        // A blank path means saving to the active document's current file path; otherwise the
        // trimmed argument is used.
        var target = string.IsNullOrWhiteSpace(path) ? runtime.GetFilePath(active) : path.Trim();
        if (string.IsNullOrWhiteSpace(target))
            return FailSave("No path provided and the active document has no existing file path.", null);

        if (!GrasshopperDocumentPolicy.IsSupportedExtension(target))
            return FailSave(GrasshopperDocumentPolicy.UnsupportedExtensionMessage(target), target);

        var exists = runtime.FileExists(target);
        // Together with exists and overwrite, this tells the policy whether the target is the
        // document's own file.
        var isSamePath = runtime.PathEquals(target, runtime.GetFilePath(active));
        if (!GrasshopperDocumentPolicy.TryAllowSave(exists, overwrite, isSamePath, out var saveDenied))
            return FailSave(saveDenied!, target);

        runtime.EnsureParentDirectory(target);

        if (!runtime.TryAtomicSave(active, target, exists, out var saveError))
            return FailSave(saveError ?? "Failed to save: " + target, target);

        // The path is recorded only after a successful save, so a later blank-path save writes to
        // this target.
        runtime.SetSavedPath(active, target);
        return GrasshopperDocumentOpResult.Ok("save", "Saved " + target, path: target);
    }

    /// <summary>
    /// Unlike Open, nothing is removed here: the previous document stays, and a new document that
    /// fails activation is left in place.
    /// </summary>
    public static GrasshopperDocumentOpResult New(IGrasshopperDocumentRuntime runtime)
    {
        var created = runtime.CreateNewDocument();
        if (created is null)
            return FailNew("Failed to create a new Grasshopper document.");

        if (!runtime.TryActivate(created) || !IsActive(runtime, created))
            return FailNew("Created a new Grasshopper document but it is not active.");

        return GrasshopperDocumentOpResult.Ok("new", "Created a new empty Grasshopper document.");
    }

    private static GrasshopperDocumentOpResult ActivateRegistered(
        IGrasshopperDocumentRuntime runtime,
        GrasshopperDocumentHandle existing,
        GrasshopperDocumentHandle? previous,
        string path)
    {
        if (!runtime.TryActivate(existing) || !IsActive(runtime, existing))
            return FailOpen("Document is already open but could not be activated: " + path, path);

        // Same replacement rule as a fresh open: the previous document is removed only if it is a
        // different document.
        if (previous is not null && previous.Id != existing.Id)
            runtime.RemoveDocument(previous);

        return GrasshopperDocumentOpResult.Ok("open", "Opened " + path, path: path);
    }

    /// <summary>
    /// Returns false when no document is active, because null never equals a handle Id.
    /// </summary>
    private static bool IsActive(
        IGrasshopperDocumentRuntime runtime,
        GrasshopperDocumentHandle document)
        => runtime.GetActiveDocument()?.Id == document.Id;

    /// <summary>
    /// Failure helpers that tag each result with its operation name.
    /// </summary>
    private static GrasshopperDocumentOpResult FailOpen(string message, string? path)
        => GrasshopperDocumentOpResult.Fail("open", message, path);

    private static GrasshopperDocumentOpResult FailSave(string message, string? path)
        => GrasshopperDocumentOpResult.Fail("save", message, path);

    private static GrasshopperDocumentOpResult FailNew(string message)
        => GrasshopperDocumentOpResult.Fail("new", message);
}
