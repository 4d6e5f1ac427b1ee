/*
 * Decides whether the previous object can be reused: at least one geometry flag must be true and
 * the attribute snapshots must be equivalent. Null snapshots throw even when both geometry flags
 * are false.
 */
namespace Almetec.Core.Services.Timeline;

public static class TimelineDedupPolicy
{
    public static bool ShouldReusePreviousObject(
        bool geometryJsonEquals,
        bool geometryEquals,
        TimelineAttributeState currentAttributes,
        TimelineAttributeState previousAttributes)
    {
        ArgumentNullException.ThrowIfNull(currentAttributes);
        ArgumentNullException.ThrowIfNull(previousAttributes);

        return (geometryJsonEquals || geometryEquals)
            && TimelineAttributeComparer.AreEquivalent(currentAttributes, previousAttributes);
    }
}
