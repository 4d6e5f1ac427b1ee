/*
 * Groups curves into one loop; equality compares the list by reference.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitTimelineCurveLoop(IReadOnlyList<RevitTimelineCurve> Curves);
