using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline
{
    /// <summary>
    /// A typed Revit parameter filter rule.
    /// </summary>
    public sealed record RevitFilterRule(
        RevitTimelineFilterRuleKind Kind,
        RevitTimelineFilterOperatorKind Operator,
        RevitTimelineElementIdRef? Parameter = null,
        string? StringValue = null,
        double? DoubleValue = null,
        int? IntegerValue = null,
        RevitTimelineElementIdRef? ElementIdValue = null,
        double? Epsilon = null,
        string? SharedParameterName = null,
        IReadOnlyList<RevitTimelineElementIdRef>? Categories = null,
        bool Inverted = false);
}
