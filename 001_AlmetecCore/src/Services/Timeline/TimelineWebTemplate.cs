/*
 * Loads the embedded HTML timeline template and fills in its body-class placeholder with the dark
 * or light class. BuildThemeUpdateScript emits JavaScript that switches an already loaded page,
 * toggling both classes so exactly one remains set.
 */
using System.IO;

namespace Almetec.Core.Services.Timeline;

public static class TimelineWebTemplate
{
    public const string DarkModeClass = "dark-mode";
    public const string LightModeClass = "light-mode";
    private const string TimelineResourceName = "Almetec.Core.Resources.TimelineTemplate.html";
    private const string BodyClassPlaceholder = "/*BODY_CLASS*/";

    public static string Load(bool isDark)
    {
        // A missing resource throws InvalidOperationException; Replace substitutes every
        // occurrence of the placeholder.
        using var stream = typeof(TimelineWebTemplate).Assembly.GetManifestResourceStream(TimelineResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{TimelineResourceName}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Replace(BodyClassPlaceholder, isDark ? DarkModeClass : LightModeClass);
    }

    public static string BuildThemeUpdateScript(bool isDark)
    {
        var darkValue = isDark ? "true" : "false";
        var lightValue = isDark ? "false" : "true";
        return $"""
            document.body.classList.toggle('{DarkModeClass}', {darkValue});
            document.body.classList.toggle('{LightModeClass}', {lightValue});
            """;
    }
}
