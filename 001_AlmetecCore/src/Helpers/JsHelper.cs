namespace Almetec.Core.Helpers;

public static class JsHelper
{
    /// <summary>
    /// Escapes text for a JavaScript template literal: the string-literal escapes of
    /// CodeHighlighter, plus backticks and "${".
    /// </summary>
    public static string EscapeForJs(string? content) =>
        CodeHighlighter.EscapeForJavaScript(content ?? string.Empty)
            .Replace("`", "\\`")
            .Replace("${", "\\${");
}
