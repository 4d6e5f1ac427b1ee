using System.Net;
using System.Reflection;

namespace Almetec.Core.Helpers;

/// <summary>
/// Utility for generating syntax-highlighted HTML from C# code.
/// Uses highlight.js bundled as embedded resources.
/// </summary>
public static class CodeHighlighter
{
    /// <summary>
    /// Guards the one-time build of the cached template.
    /// </summary>
    private static readonly object _lock = new();
    private static string? _cachedHtmlTemplate;

    /// <summary>
    /// Gets the HTML template with highlight.js embedded.
    /// Returns null if resources cannot be loaded.
    /// </summary>
    public static string? GetHighlightedHtmlTemplate()
    {
        // Fast path without the lock once the template is cached; the second check inside the lock
        // stops two threads building it twice.
        if (_cachedHtmlTemplate != null)
            return _cachedHtmlTemplate;

        lock (_lock)
        {
            if (_cachedHtmlTemplate != null)
                return _cachedHtmlTemplate;

            try
            {
                var assembly = typeof(CodeHighlighter).Assembly;

                var htmlContent = LoadResource(assembly, "CodeHighlightTemplate.html");
                var highlightJs = LoadResource(assembly, "highlight.min.js");
                var csharpJs = LoadResource(assembly, "csharp.min.js");
                var vs2015Css = LoadResource(assembly, "vs2015.min.css");

                // If any resource is missing, null is returned and nothing is cached, so later
                // calls retry the load.
                if (htmlContent == null || highlightJs == null || csharpJs == null || vs2015Css == null)
                {
                    return null;
                }

                // Replace placeholders in the HTML template
                _cachedHtmlTemplate = htmlContent
                    .Replace("{{HIGHLIGHT_JS}}", highlightJs)
                    .Replace("{{CSHARP_JS}}", csharpJs)
                    .Replace("{{VS2015_CSS}}", vs2015Css);

                return _cachedHtmlTemplate;
            }
            catch (Exception)
            {
                // Load errors are not cached either; each call tries again and returns null.
                return null;
            }
        }
    }

    /// <summary>
    /// Generates highlighted HTML from C# code.
    /// </summary>
    /// <param name="code">The C# code to highlight.</param>
    /// <param name="isDarkMode">Whether to use dark mode (default: true).</param>
    /// <returns>HTML string with syntax highlighting.</returns>
    public static string GenerateHtml(string code, bool isDarkMode = true)
    {
        // Colors for the wrapper
        var bgColor = isDarkMode ? "#1E1E1E" : "#FFFFFF";
        var textColor = isDarkMode ? "#DCDCDC" : "#333333";

        // Try to get highlighted template
        var template = GetHighlightedHtmlTemplate();

        // Without the template the code is shown HTML-encoded and without highlighting, so it
        // still renders.
        if (template == null)
        {
            // Fallback: return HTML-encoded code without highlighting
            var encoded = WebUtility.HtmlEncode(code ?? "");
            // Doubled braces are literal CSS braces inside the interpolated string.
            return $@"<!DOCTYPE html>
<html>
<head>
    <style>
        body {{ margin: 0; padding: 8px; background: {bgColor}; color: {textColor}; font-family: Consolas, monospace; font-size: 12px; }}
        pre {{ margin: 0; white-space: pre-wrap; word-wrap: break-word; }}
    </style>
</head>
<body><pre>{encoded}</pre></body>
</html>";
        }

        // Escape the code for JavaScript
        var escapedCode = EscapeForJavaScript(code ?? "");

        // Add light mode styles if needed
        var lightModeStyles = isDarkMode ? "" : $@"
<style>
    body {{ background: {bgColor} !important; }}
    .hljs {{ background: {bgColor} !important; color: {textColor} !important; }}
    .hljs-keyword {{ color: #0000FF !important; }}
    .hljs-built_in {{ color: #2B91AF !important; }}
    .hljs-type {{ color: #2B91AF !important; }}
    .hljs-string {{ color: #A31515 !important; }}
    .hljs-number {{ color: #098658 !important; }}
    .hljs-comment {{ color: #008000 !important; }}
</style>";

        // Inject styles and set the code
        return template.Replace("</body>", lightModeStyles + $"<script>setCode('{escapedCode}');</script></body>");
    }

    /// <summary>
    /// Escapes a string for use in a JavaScript string literal.
    /// </summary>
    public static string EscapeForJavaScript(string input)
    {
        // Null and empty input both give an empty literal.
        if (string.IsNullOrEmpty(input))
            return "";

        // Backslash must be escaped first, or the backslashes added by the later replacements
        // would be doubled. Escaping < and > keeps a "</script>" in the code from closing the
        // script tag, and U+2028/2029 are escaped because they end a line inside older JavaScript
        // string literals.
        return input
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t")
            .Replace("<", "\\u003C")
            .Replace(">", "\\u003E")
            .Replace("\u2028", "\\u2028")
            .Replace("\u2029", "\\u2029");
    }

    /// <summary>
    /// Matches by name suffix, case-insensitively, because manifest names carry a namespace and
    /// folder prefix; the first match wins, so two resources ending in the same name would be
    /// ambiguous.
    /// </summary>
    private static string? LoadResource(Assembly assembly, string resourceName)
    {
        foreach (var resourcePath in assembly.GetManifestResourceNames())
        {
            if (!resourcePath.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                continue;

            using var stream = assembly.GetManifestResourceStream(resourcePath);
            if (stream == null)
                continue;

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        return null;
    }
}
