namespace Almetec.Core.Services.Execution;

/// <summary>
/// Computes the modified-id set for execution results.
/// </summary>
/// <remarks>
/// The reporter strips every id that is already in <c>addedIds</c>,
/// <c>deletedIds</c>, or <c>timelineStampedIds</c>, leaving only true mutations.
/// </remarks>
public static class ExecutionDiffReporter
{
    /// <summary>
    /// Filters raw modified-shape ids before they are reported, dropping ids that
    /// are already part of the same pass's added or deleted sets, or that were
    /// stamped with timeline data.
    /// </summary>
    /// <typeparam name="TId">The shape-identifier type.</typeparam>
    /// <param name="rawModifiedIds">
    /// Ids reported as modified, possibly containing duplicates.
    /// </param>
    /// <param name="addedIds">
    /// The pass's reported added ids.
    /// </param>
    /// <param name="deletedIds">
    /// The pass's reported deleted ids.
    /// </param>
    /// <param name="timelineStampedIds">
    /// Shape ids whose timeline data was stamped during the pass.
    /// </param>
    /// <returns>
    /// The filtered, deduplicated list. The original insertion order of
    /// <paramref name="rawModifiedIds"/> is preserved for the ids that survive.
    /// </returns>
    public static IReadOnlyList<TId> ComputeReportedModified<TId>(
        IEnumerable<TId> rawModifiedIds,
        ISet<TId> addedIds,
        ISet<TId> deletedIds,
        ISet<TId> timelineStampedIds)
    {
        ArgumentNullException.ThrowIfNull(rawModifiedIds);
        ArgumentNullException.ThrowIfNull(addedIds);
        ArgumentNullException.ThrowIfNull(deletedIds);
        ArgumentNullException.ThrowIfNull(timelineStampedIds);

        var filtered = new List<TId>();
        var seen = new HashSet<TId>();

        foreach (var id in rawModifiedIds)
        {
            // Checking seen first removes duplicates even for ids that are filtered out later, and
            // the first place an id appears keeps its position.
            if (!seen.Add(id))
                continue;
            // Ids added or deleted in the same pass are reported there, so they are not reported
            // as modified too.
            if (addedIds.Contains(id))
                continue;
            if (deletedIds.Contains(id))
                continue;
            // Ids whose timeline data was stamped are dropped, so they do not count as real
            // changes.
            if (timelineStampedIds.Contains(id))
                continue;

            filtered.Add(id);
        }

        return filtered;
    }
}
