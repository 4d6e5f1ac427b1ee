/*
 * One plane of a view range: its plane kind, level kind, optional level reference and numeric
 * offset.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelinePlanViewRangePlane(
        RevitTimelinePlanViewPlaneKind Plane,
        RevitTimelinePlanViewRangeLevelKind LevelKind,
        string? LevelRef,
        double Offset);
}
