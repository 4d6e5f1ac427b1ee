/*
 * Keeps bundle paths ending in the .xtimeline extension, compared case-insensitively, and appends
 * it otherwise.
 */
namespace Almetec.Core.Services.Timeline;

public static class TimelineBundleFormat
{
    public const string Extension = ".xtimeline";

    public static string EnsureExtension(string path) =>
        string.Equals(
            Path.GetExtension(path),
            Extension,
            StringComparison.OrdinalIgnoreCase)
            ? path
            : path + Extension;
}
