namespace Almetec.Core.Helpers;

public static class JsHelper
{
    /// <summary>
    /// Escapes text for a JavaScript template literal (or a quoted string): backslashes,
    /// backticks, "${", quotes and line breaks.
    /// </summary>
    public static string EscapeForJs(string? content) =>
        (content ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("`", "\\`")
            .Replace("${", "\\${")
            .Replace("'", "\\'")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\u2028", "\\u2028")
            .Replace("\u2029", "\\u2029");
}
