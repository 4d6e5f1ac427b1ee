namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// Per-filter override state inside a Revit view template.
    /// </summary>
    public sealed record RevitViewTemplateFilterOverride(
        string FilterRef,
        bool Visible,
        bool Enabled,
        RevitGraphicOverrides? Overrides);
}
