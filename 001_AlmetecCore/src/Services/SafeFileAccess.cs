/*
 * Lets a caller read files only inside a list of allowed folders. UpdateAllowedFolders swaps in a
 * new normalized list under a lock. TryListDirectory and TryReadAllText each first pass the path
 * through TryResolve, which normalizes it the same way and accepts it only if it equals an allowed
 * folder or lies beneath one. A rejection returns false with a message meant for the agent.
 */
namespace Almetec.Core.Services;

/// <summary>
/// File access for the agent's list_files and read_file tools, limited to the folders the user
/// allowed in the attachments bar (a path inside one of them, sub-folders included).
/// </summary>
public static class SafeFileAccess
{
    private static readonly object Sync = new();
    /// <summary>
    /// The list is replaced whole and never changed in place, so a reader that took the reference
    /// keeps a consistent list.
    /// </summary>
    private static List<string> _allowedFolders = [];

    public static void UpdateAllowedFolders(IEnumerable<string> folders)
    {
        // Blank entries are dropped, and normalizing happens before the lock is taken, so the lock
        // guards only the swap.
        var normalized = folders.Where(f => !string.IsNullOrWhiteSpace(f)).Select(Normalize).ToList();
        lock (Sync)
            _allowedFolders = normalized;
    }

    public static bool TryListDirectory(string path, string? pattern, int maxItems, out string result, out string error)
    {
        result = string.Empty;
        if (!TryResolve(path, out var fullPath, out error))
            return false;
        if (!Directory.Exists(fullPath))
        {
            error = $"Directory not found: {path}";
            return false;
        }

        // A null or empty pattern means every entry; sorting ignores case, so the listing order is
        // stable.
        var entries = Directory.EnumerateFileSystemEntries(fullPath, string.IsNullOrEmpty(pattern) ? "*" : pattern)
            .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A negative maxItems counts as zero. With 12 entries and maxItems 10, the result is 10
        // lines plus "... 2 more".
        var lines = entries.Take(Math.Max(0, maxItems))
            .Select(e => Directory.Exists(e) ? Path.GetFileName(e) + "/" : $"{Path.GetFileName(e)} ({new FileInfo(e).Length} bytes)")
            .ToList();
        if (entries.Count > lines.Count)
            lines.Add($"... {entries.Count - lines.Count} more");
        result = string.Join("\n", lines);
        return true;
    }

    public static bool TryReadAllText(string path, out string content, out string error)
    {
        content = string.Empty;
        if (!TryResolve(path, out var fullPath, out error))
            return false;
        if (!File.Exists(fullPath))
        {
            error = $"File not found: {path}";
            return false;
        }

        content = File.ReadAllText(fullPath);
        return true;
    }

    private static bool TryResolve(string path, out string fullPath, out string error)
    {
        fullPath = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "No path given.";
            return false;
        }

        fullPath = Normalize(path);
        List<string> allowed;
        // Only the reference is read under the lock; the scan below runs on that snapshot.
        lock (Sync)
            allowed = _allowedFolders;
        var candidate = fullPath;
        // The separator suffix keeps a folder from admitting a sibling that shares its prefix: an
        // allowed "C:\Data" does not admit "C:\Database". The comparison is ordinal, so it is
        // case-sensitive.
        if (allowed.Any(folder => candidate == folder || candidate.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            return true;

        error = allowed.Count == 0
            ? "Access denied: no folder is allowed. Ask the user to allow a folder with the Allow button."
            : $"Access denied: {path} is outside the allowed folders.";
        return false;
    }

    /// <summary>
    /// GetFullPath resolves relative parts and "..", so "C:\Data\..\Other" becomes "C:\Other"
    /// before the check. A relative path resolves against the current directory. Trimming the
    /// trailing separator makes "C:\Data\" and "C:\Data" compare equal.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
