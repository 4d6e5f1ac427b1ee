using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// A node in a structured Revit parameter filter rule list.
    /// </summary>
    public sealed record RevitFilterNode(
        RevitTimelineFilterNodeKind Kind,
        IReadOnlyList<RevitFilterNode> Children,
        IReadOnlyList<RevitFilterRule> Rules,
        bool Inverted = false);
}
