/*
 * Adapts Grasshopper's static `Instances` and its document server to
 * `IGrasshopperDocumentRuntime`, and passes documents to callers as `GrasshopperDocumentHandle`
 * wrappers keyed by the document ID. Every method that takes a handle unwraps it first and throws
 * `InvalidOperationException` when the handle holds no `GH_Document`. Loading and saving use a
 * `GH_Archive` that holds one object under the "Definition" key. Saving writes to a temporary file
 * and then moves it onto the target. A document loaded from an archive is neither registered nor
 * shown until `TryRegister` and `TryActivate` are called on its handle.
 */
using System;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace Almetec.Rhino.Services.Grasshopper;

internal sealed class RhinoGrasshopperDocumentRuntime : IGrasshopperDocumentRuntime
{
    public GrasshopperDocumentHandle? GetActiveDocument()
    {
        // Prefers the document on the active canvas and falls back to `Instances.ActiveDocument`;
        // returns null when neither exists.
        var doc = Instances.ActiveCanvas?.Document ?? Instances.ActiveDocument;
        return doc is null ? null : Wrap(doc);
    }

    public GrasshopperDocumentHandle? FindByPath(string path)
    {
        foreach (var doc in Instances.DocumentServer)
        {
            // Matching goes through `PathEquals`, so case and relative forms of the same path
            // match, while a document with a blank `FilePath` never matches.
            if (PathEquals(doc.FilePath, path))
            {
                return Wrap(doc);
            }
        }
        return null;
    }

    public bool HasUnsavedChanges(GrasshopperDocumentHandle document)
    {
        var doc = Unwrap(document);
        // A positive `ModifiedSubsidiaries` count marks the document unsaved even when
        // `IsModified` is false.
        return doc.IsModified || doc.ModifiedSubsidiaries > 0;
    }

    public string? GetFilePath(GrasshopperDocumentHandle document)
    {
        var path = Unwrap(document).FilePath;
        // A document that was never saved reports null instead of an empty or whitespace path.
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public void SetSavedPath(GrasshopperDocumentHandle document, string path)
    {
        var doc = Unwrap(document);
        doc.FilePath = path;
        // Records the path and clears `IsModified` without writing anything to disk.
        doc.IsModified = false;
    }

    public bool PathEquals(string left, string right)
    {
        // A blank path on either side never compares equal, so two blank paths return false.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            // Both paths are trimmed and made absolute before an ordinal case-insensitive compare,
            // so " C:\\a\\..\\x.gh" and "c:\\X.GH" are equal.
            var leftFull = Path.GetFullPath(left.Trim());
            var rightFull = Path.GetFullPath(right.Trim());
            return string.Equals(leftFull, rightFull, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // When `GetFullPath` rejects an input, the trimmed raw strings are compared
            // case-insensitively instead.
            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public void EnsureParentDirectory(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name gives an empty directory, so nothing is created; `CreateDirectory` does
        // nothing when the folder already exists.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public bool TryLoadFromArchive(string path, out GrasshopperDocumentHandle? document, out string? error)
    {
        document = null;
        error = null;

        try
        {
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(path))
            {
                error = "Failed to read Grasshopper archive: " + path;
                return false;
            }

            var doc = new GH_Document();
            // Uses the same "Definition" key that `TryAtomicSave` writes under.
            if (!archive.ExtractObject(doc, "Definition"))
            {
                error = "Failed to extract Grasshopper definition: " + path;
                return false;
            }

            // The loaded document starts out clean at its source path, but it is not yet on the
            // document server.
            doc.FilePath = path;
            doc.IsModified = false;
            document = Wrap(doc);
            return true;
        }
        catch (Exception ex)
        {
            error = "Open failed: " + ex.Message;
            return false;
        }
    }

    public bool TryRegister(GrasshopperDocumentHandle document)
    {
        Instances.DocumentServer.AddDocument(Unwrap(document), out var added);
        return added;
    }

    public bool TryActivate(GrasshopperDocumentHandle document)
    {
        var doc = Unwrap(document);
        // Success is judged by reading back the active document with the same canvas-first
        // preference as `GetActiveDocument`.
        Instances.DocumentServer.PromoteDocument(doc);
        if (Instances.ActiveCanvas is { } canvas)
        {
            canvas.Document = doc;
        }
        return ReferenceEquals(Instances.ActiveCanvas?.Document ?? Instances.ActiveDocument, doc);
    }

    public void RemoveDocument(GrasshopperDocumentHandle document)
    {
        Instances.DocumentServer.RemoveDocument(Unwrap(document));
    }

    public GrasshopperDocumentHandle? CreateNewDocument()
    {
        var doc = Instances.DocumentServer.AddNewDocument();
        return doc is null ? null : Wrap(doc);
    }

    public bool TryAtomicSave(GrasshopperDocumentHandle document, string path, bool allowReplace, out string? error)
    {
        error = null;
        // A fresh Guid makes the temporary path unique for each call.
        var tmp = Almetec.Core.Services.Grasshopper.GrasshopperDocumentPolicy.BuildAtomicSaveTempPath(path, Guid.NewGuid());
        try
        {
            var archive = new GH_Archive();
            if (!archive.AppendObject(Unwrap(document), "Definition"))
            {
                error = "Failed to serialize Grasshopper document for: " + path;
                return false;
            }

            if (!archive.WriteToFile(tmp, true, false))
            {
                error = "Failed to write temporary Grasshopper archive for: " + path;
                return false;
            }

            try
            {
                // With `allowReplace` set, the move replaces an existing target; without it, an
                // existing target raises `IOException`.
                File.Move(tmp, path, allowReplace);
            }
            catch (IOException) when (!allowReplace && File.Exists(path))
            {
                // Only a collision with an existing target gets this message; other IOExceptions
                // fall through to the outer catch.
                error = "Target file already exists. Pass overwrite=true to replace it.";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "Save failed: " + ex.Message;
            return false;
        }
        finally
        {
            // Runs on every path. After a successful move the temporary file is gone, so only
            // failed saves leave one to delete, and an `IOException` during the delete is ignored.
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch (IOException) { }
            }
        }
    }

    private static GrasshopperDocumentHandle Wrap(GH_Document doc)
    {
        // The handle ID is the document Guid in hyphenated "D" form, for example
        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        return new GrasshopperDocumentHandle(doc.DocumentID.ToString("D"), doc);
    }

    private static GH_Document Unwrap(GrasshopperDocumentHandle handle)
    {
        return handle.Native as GH_Document
               ?? throw new InvalidOperationException(
                   "GrasshopperDocumentHandle has no live GH_Document (fake runtime used in production?).");
    }
}
