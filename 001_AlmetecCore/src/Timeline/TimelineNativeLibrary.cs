/*
 * Registers a DllImport resolver for this assembly that loads the almetec_timeline native library
 * from candidate paths. It tries the application base directory first. If an ancestor directory
 * contains timeline/Cargo.toml, it then tries that tree's debug build output, then its release
 * build output. The first file that exists and loads wins, and returning IntPtr.Zero hands the
 * import back to the runtime's default probing.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

internal static class TimelineNativeLibrary
{
    private static int _initialized;

    public static void EnsureResolverRegistered()
    {
        // Exchange lets only the first caller register, since SetDllImportResolver throws if the
        // assembly already has a resolver.
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
        {
            return;
        }

        NativeLibrary.SetDllImportResolver(
            typeof(TimelineNativeLibrary).Assembly,
            ResolveImport);
    }

    private static IntPtr ResolveImport(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, "almetec_timeline", StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        foreach (string candidate in GetCandidatePaths())
        {
            // A file that exists but fails to load is skipped in favour of the next candidate.
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out IntPtr handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        string fileName = GetNativeFileName();
        yield return Path.Combine(AppContext.BaseDirectory, fileName);

        string? repoRoot = FindRepoRoot(AppContext.BaseDirectory);
        if (repoRoot is null)
        {
            yield break;
        }

        yield return Path.Combine(repoRoot, "timeline", "target", "debug", fileName);
        yield return Path.Combine(repoRoot, "timeline", "target", "release", fileName);
    }

    private static string GetNativeFileName()
    {
        if (OperatingSystem.IsWindows())
        {
            return "almetec_timeline.dll";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "libxtrude_timeline.dylib";
        }

        return "libxtrude_timeline.so";
    }

    private static string? FindRepoRoot(string startDirectory)
    {
        // Walks from the start directory up through each parent to the filesystem root, where
        // Parent becomes null and the loop ends.
        DirectoryInfo? directory = new(startDirectory);
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "timeline", "Cargo.toml")))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return null;
    }
}
