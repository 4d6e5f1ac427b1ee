using System;
using System.Collections.Generic;
using System.IO;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Pure extension / overwrite / atomic-save path rules for GH documents.</summary>
public static class GrasshopperDocumentPolicy
{
    public const string UnsavedOpenWarning =
        "Active Grasshopper document has unsaved changes. Pass force=true to discard them and open.";

    public const string OverwriteRefusedMessage =
        "Target file already exists. Pass overwrite=true to replace it.";

    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".gh", ".ghx" };

    /// <summary>
    /// Null or blank paths are rejected before calling Path.GetExtension; the comparison ignores
    /// case, so ".GH" is accepted.
    /// </summary>
    public static bool IsSupportedExtension(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && SupportedExtensions.Contains(Path.GetExtension(path));

    public static string UnsupportedExtensionMessage(string path)
    {
        var ext = Path.GetExtension(path);
        return $"Unsupported Grasshopper file extension '{ext}'. Use .gh or .ghx.";
    }

    /// <summary>Same directory and extension as the target so File.Replace stays atomic.</summary>
    public static string BuildAtomicSaveTempPath(string targetPath, Guid token)
    {
        string? dir = Path.GetDirectoryName(targetPath);
        // A bare file name has no directory part, so fall back to the current directory.
        if (string.IsNullOrEmpty(dir))
            dir = ".";
        // The dot prefix and token keep the temp file distinct per save; keeping the target
        // extension and directory lets the same-volume replace stay atomic.
        return Path.Combine(dir, $".almetec-gh-save-{token:N}{Path.GetExtension(targetPath)}");
    }

    /// <summary>Opens with unsaved changes are refused unless force is set.</summary>
    public static bool TryAllowOpen(bool hasUnsavedChanges, bool force, out string? warning)
    {
        if (hasUnsavedChanges && !force)
        {
            warning = UnsavedOpenWarning;
            return false;
        }

        warning = null;
        return true;
    }

    /// <summary>Existing targets require overwrite unless saving in place to the active document path.</summary>
    public static bool TryAllowSave(bool targetExists, bool overwrite, bool isActiveDocumentPath, out string? error)
    {
        // Saving over the active document's own path is allowed without overwrite because it is a
        // save in place.
        if (targetExists && !overwrite && !isActiveDocumentPath)
        {
            error = OverwriteRefusedMessage;
            return false;
        }

        error = null;
        return true;
    }
}
