using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// Detailed capture of a Revit view template payload, including per-filter override state.
    /// </summary>
    public sealed record RevitViewTemplateDefinition(
        string ViewType,
        IReadOnlyList<RevitTimelineElementIdRef> NonControlledParameterIds,
        IReadOnlyList<RevitViewTemplateFilterOverride> Filters);
}
