/*
 * Keeps at most two Rhino documents read headlessly from disk, keyed by absolute path, and hands
 * storage, recency order and disposal to the generic LRU cache. The probe compares each file's
 * last-write time with the time stored for it, so a file edited on disk is read again.
 */
using Rhino;
using Almetec.Rhino.Services.Loading;

namespace Almetec.Rhino.Services.Caching;

public static class HeadlessDocCache
{
    private const int Capacity = 2;

    private static readonly LruDocCache<RhinoDoc> Cache = new(
        capacity: Capacity,
        reader: ReadHeadless,
        disposer: doc => doc.Dispose(),
        modifiedProbe: GetModifiedUtc);

    public static RhinoDoc? GetOrRead(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Normalising to a full path lets relative and absolute spellings of one file share a
        // single entry.
        var fullPath = Path.GetFullPath(filePath);
        return Cache.GetOrRead(fullPath);
    }

    public static void ClearAll() => Cache.ClearAll();

    private static DateTime GetModifiedUtc(string fullPath)
    {
        if (!File.Exists(fullPath))
            return DateTime.MinValue;

        return File.GetLastWriteTimeUtc(fullPath);
    }

    private static RhinoDoc? ReadHeadless(string fullPath)
    {
        if (!File.Exists(fullPath))
            return null;

        return RhinoModelLoadHost.ReadHeadless(fullPath);
    }
}
