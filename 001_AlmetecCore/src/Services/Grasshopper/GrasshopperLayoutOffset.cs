using System;
using System.Collections.Generic;
using System.Linq;
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>Pure layout offset math: paste new nodes to the right of existing bounds.</summary>
public static class GrasshopperLayoutOffset
{
    public const double GapX = 200.0;

    /// <summary>
    /// Returns <paramref name="boundsRight"/>, or <paramref name="pivotX"/> when no bounds are known.
    /// </summary>
    public static double ExistingRightX(double pivotX, double? boundsRight) => boundsRight ?? pivotX;

    /// <summary>
    /// Offset to apply so new nodes land starting GapX right of the existing set.
    /// existingRightEdges: (right, y) of each existing node's right edge.
    /// newPositions: (x, y) of each new node before offsetting.
    /// </summary>
    public static (double dx, double dy) Compute(
        IReadOnlyList<(double right, double y)> existingRightEdges,
        IReadOnlyList<(double x, double y)> newPositions)
    {
        // With nothing on either side there is nothing to avoid, so no offset.
        if (existingRightEdges.Count == 0 || newPositions.Count == 0)
            return (0, 0);

        double existingMaxX = existingRightEdges.Max(edge => edge.right);
        double newMinX = newPositions.Min(position => position.x);
        // Example: existing max right 500, new min x 100 gives dx = 500 + 200 - 100 = 600; nodes
        // already far enough right get 0, never a leftward shift.
        return (Math.Max(0.0, existingMaxX + GapX - newMinX), 0.0);
    }

    /// <summary>Mutates each node's Position in-place by (dx, dy).</summary>
    public static void Apply(IEnumerable<NormalizedNode> nodes, double dx, double dy)
    {
        // A zero offset skips the loop, so nodes with short position lists are left unpadded.
        if (dx == 0 && dy == 0)
            return;

        foreach (var node in nodes)
        {
            // Short position lists are padded with zeros so indices 0 and 1 exist before adding.
            EnsurePair(node.Position);
            node.Position[0] += dx;
            node.Position[1] += dy;
        }
    }

    private static void EnsurePair(List<double> position)
    {
        while (position.Count < 2)
            position.Add(0.0);
    }
}
