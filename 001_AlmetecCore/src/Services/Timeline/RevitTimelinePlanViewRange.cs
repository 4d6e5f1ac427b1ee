/*
 * Wraps a read-only list of planes; record equality compares that list by reference, not by its
 * items.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelinePlanViewRange(IReadOnlyList<RevitTimelinePlanViewRangePlane> Planes);
}
