/*
 * Hands a URL to the operating system's default handler and silently ignores any failure.
 */
using System.Diagnostics;

namespace Almetec.Core.Helpers;

public static class BrowserHelper
{
    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell resolve a URL instead of treating it as an executable
            // path.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Ignore failures from unsupported platforms/custom shell environments.
        }
    }
}
