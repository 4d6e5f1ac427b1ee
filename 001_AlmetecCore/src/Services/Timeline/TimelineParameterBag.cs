/*
 * Groups parameter values into built-in, shared and custom lists, each value a keyed, named record
 * with typed optional slots.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record ParameterBag(
    IReadOnlyList<RevitTimelineParameterValue> BuiltIn,
    IReadOnlyList<RevitTimelineParameterValue> Shared,
    IReadOnlyList<RevitTimelineParameterValue> Custom)
{
    /// <summary>
    /// A single shared instance holding three empty arrays, usable wherever no parameters exist.
    /// </summary>
    public static ParameterBag Empty { get; } = new(Array.Empty<RevitTimelineParameterValue>(), Array.Empty<RevitTimelineParameterValue>(), Array.Empty<RevitTimelineParameterValue>());
}

public sealed record RevitTimelineParameterValue(
    string Key,
    string Name,
    RevitTimelineParameterValueKind ValueKind,
    string? StringValue = null,
    double? DoubleValue = null,
    int? IntegerValue = null,
    string? ElementIdentityValue = null,
    string? UnitTypeId = null);
