/*
 * Builds the chat page HTML from an embedded resource and the script that follows theme changes.
 * The body class is chosen from HostUtils.RunningInDarkMode, once at load time and again on each
 * update.
 */
using Rhino.Runtime;

namespace Almetec.Rhino.UI.Chat;

public static class HtmlTemplateHelper
{
  private const string DarkModeClass = "dark-mode";

  private const string LightModeClass = "light-mode";

  private static string CurrentModeClass()
    => HostUtils.RunningInDarkMode ? DarkModeClass : LightModeClass;

  public static string LoadChatTemplate()
  {
    // The resource is looked up in the assembly that defines ICodeExecutor; a missing name throws
    // instead of returning empty HTML.
    var assembly = typeof(Almetec.Core.Services.Execution.ICodeExecutor).Assembly;
    using var stream = assembly.GetManifestResourceStream("Almetec.Core.Resources.ChatTemplate.html")
      ?? throw new InvalidOperationException("Embedded resource 'Almetec.Core.Resources.ChatTemplate.html' not found.");
    using var reader = new StreamReader(stream);
    return reader.ReadToEnd();
  }

  public static string LoadChatTemplateWithTheme()
  {
    var template = LoadChatTemplate();
    return template.Replace("/*BODY_CLASS*/", CurrentModeClass());
  }

  public static string EscapeForJs(string content)
    => Core.Helpers.JsHelper.EscapeForJs(content);

  public static string GenerateThemeUpdateScript()
  {
    var isDark = HostUtils.RunningInDarkMode;
    // The forced toggles leave exactly one of the two classes on the body.
    return $"document.body.classList.toggle('{DarkModeClass}', {(isDark ? "true" : "false")});\r\ndocument.body.classList.toggle('{LightModeClass}', {(isDark ? "false" : "true")});";
  }
}
