/*
 * Decides whether two timeline attribute snapshots describe the same attributes, checking each
 * field in turn. Strings are compared ordinally and case-sensitively, and scalars are compared
 * directly. The two list fields are treated as unordered: each side is first sorted into a
 * normalized array, then the arrays are compared position by position. User strings whose keys
 * TimelineIdentityKeys flags are removed before sorting, so they never affect the result.
 */
using System.Linq;

namespace Almetec.Core.Services.Timeline;

public static class TimelineAttributeComparer
{
    /// <summary>
    /// Both arguments must be non-null, or ArgumentNullException is thrown. The chain
    /// short-circuits, so the first field that differs ends the comparison.
    /// </summary>
    public static bool AreEquivalent(TimelineAttributeState left, TimelineAttributeState right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // The doubles are compared with Equals rather than ==, so two NaN plot weights or pattern
        // scales count as equal.
        return string.Equals(left.LayerFullPath, right.LayerFullPath, StringComparison.Ordinal)
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            && string.Equals(left.Url, right.Url, StringComparison.Ordinal)
            && left.Visible == right.Visible
            && left.CastsShadows == right.CastsShadows
            && left.ReceivesShadows == right.ReceivesShadows
            && string.Equals(left.Mode, right.Mode, StringComparison.Ordinal)
            && string.Equals(left.ColorSource, right.ColorSource, StringComparison.Ordinal)
            && left.ObjectColorArgb == right.ObjectColorArgb
            && string.Equals(left.PlotColorSource, right.PlotColorSource, StringComparison.Ordinal)
            && left.PlotColorArgb == right.PlotColorArgb
            && string.Equals(left.PlotWeightSource, right.PlotWeightSource, StringComparison.Ordinal)
            && left.PlotWeight.Equals(right.PlotWeight)
            && string.Equals(left.LinetypeSource, right.LinetypeSource, StringComparison.Ordinal)
            && string.Equals(left.LinetypeName, right.LinetypeName, StringComparison.Ordinal)
            && left.LinetypePatternScale.Equals(right.LinetypePatternScale)
            && string.Equals(left.MaterialSource, right.MaterialSource, StringComparison.Ordinal)
            && string.Equals(left.MaterialName, right.MaterialName, StringComparison.Ordinal)
            && left.DisplayOrder == right.DisplayOrder
            && left.WireDensity == right.WireDensity
            && string.Equals(left.ObjectDecoration, right.ObjectDecoration, StringComparison.Ordinal)
            && string.Equals(left.Space, right.Space, StringComparison.Ordinal)
            && StringListEqual(left.GroupNames, right.GroupNames)
            && UserStringsEqual(left.UserStrings, right.UserStrings);
    }

    /// <summary>
    /// Treats the lists as multisets: order is ignored but duplicates count. So ["b","a"] equals
    /// ["a","b"], while ["a","a"] differs from ["a"] at the length check.
    /// </summary>
    private static bool StringListEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        var normalizedLeft = NormalizeStrings(left);
        var normalizedRight = NormalizeStrings(right);

        // Checking the lengths first lets the loop index both arrays with a single bound.
        if (normalizedLeft.Length != normalizedRight.Length)
        {
            return false;
        }

        for (var index = 0; index < normalizedLeft.Length; index++)
        {
            if (!string.Equals(normalizedLeft[index], normalizedRight[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// After filtering, entries are sorted by key and then by value and matched by position.
    /// Entries sharing a key but holding different values therefore still pair up the same way
    /// whatever the input order.
    /// </summary>
    private static bool UserStringsEqual(
        IReadOnlyList<TimelineAttributeUserString> left,
        IReadOnlyList<TimelineAttributeUserString> right)
    {
        var normalizedLeft = NormalizeUserStrings(left);
        var normalizedRight = NormalizeUserStrings(right);

        if (normalizedLeft.Length != normalizedRight.Length)
        {
            return false;
        }

        for (var index = 0; index < normalizedLeft.Length; index++)
        {
            if (!string.Equals(normalizedLeft[index].Key, normalizedRight[index].Key, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(normalizedLeft[index].Value, normalizedRight[index].Value, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A null list becomes an empty array, so null and empty lists compare equal.
    /// </summary>
    private static string[] NormalizeStrings(IReadOnlyList<string>? values)
        => values?.OrderBy(value => value, StringComparer.Ordinal).ToArray() ?? [];

    /// <summary>
    /// Entries whose keys TimelineIdentityKeys.IsTimelineAttributeUserString accepts are dropped,
    /// so differences only in those entries never make snapshots unequal. Using the value as a
    /// tiebreak makes duplicate keys order-independent.
    /// </summary>
    private static TimelineAttributeUserString[] NormalizeUserStrings(IReadOnlyList<TimelineAttributeUserString>? userStrings)
        => userStrings?
            .Where(item => !TimelineIdentityKeys.IsTimelineAttributeUserString(item.Key))
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ThenBy(item => item.Value, StringComparer.Ordinal)
            .ToArray() ?? [];
}
