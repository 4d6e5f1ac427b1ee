/*
 * Reads a DWG or DXF drawing and turns its entities into a schedule of marks, size blobs,
 * dimensions and floor levels. Short lines and lightweight polylines become bounding boxes. Linear
 * dimensions become rounded values placed at the midpoint of their defining points. Texts
 * containing "F.L" become floor-level labels with their Y. The boxes are merged by union-find
 * clustering, and only large, dense clusters survive as blobs. ExtractAsJson runs Extract with the
 * default gap and serializes the result with coordinates rounded to one decimal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp.IO;

namespace Almetec.Core.Dwg
{
    /// Extracts the N-011 elevation “schedule”: for each elevation drawing, its mark, the small
    /// detail-callout blobs, and the dimension values — clustered spatially so each blob against its own
    /// dimensions (the generic extractor pools the whole layout, which blurs which blob a dim measures).
    public static class DwgScheduleExtractor
    {
        /// A linear dimension's measurement and the midpoint of its two defining points.
        public sealed record ScheduleDim(double Value, double X, double Y);

        /// A floor-level / block-level annotation: its trimmed text and Y position in the layout.
        public sealed record FloorLevel(string Label, double Y);

        /// The marks of one elevation drawing, its localized size blobs, its linear dimensions, and
        /// any floor-level annotations found in the layout.
        public sealed record ScheduleResult(
            IReadOnlyList<DwgMarkExtractor.DwgInsert> Marks,
            IReadOnlyList<ElevationBlob> Elevations,
            IReadOnlyList<ScheduleDim> Dimensions,
            IReadOnlyList<FloorLevel> FloorLevels);

        /// A cluster of nearby vector primitives — typically one elevation's outline with its dimension
        /// extension lines (so its extent can reach a metre for a big elevation), or a small detail
        /// callout blob.
        public sealed record ElevationBlob(double MinX, double MinY, double MaxX, double MaxY, int CurveCount)
        {
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
        }

        /// <summary>
        /// Two boxes join a cluster when their extents, each widened by this gap, overlap on both
        /// axes.
        /// </summary>
        private const double DefaultClusterGap = 400d;
        /// <summary>
        /// Lines or polylines whose larger side reaches this length are left out of clustering, so
        /// they never join or bridge clusters.
        /// </summary>
        private const double MaxDetailCurve = 3000d;
        /// <summary>
        /// A cluster is kept only if both its width and its height strictly exceed this size.
        /// </summary>
        private const double MinBlobSize = 700d;
        /// <summary>
        /// A cluster must also hold at least this many primitives, counted one per line or
        /// polyline.
        /// </summary>
        private const int MinBlobCurves = 4;

        public static ScheduleResult Extract(string dwgPath, double clusterGap = DefaultClusterGap)
        {
            // The extension check is case-insensitive, and any path not ending in .dxf, including
            // one with no extension, goes to the DWG reader.
            var doc = Path.GetExtension(dwgPath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)
                ? DxfReader.Read(dwgPath)
                : DwgReader.Read(dwgPath);

            var boxes = new List<(double MinX, double MinY, double MaxX, double MaxY)>();
            var dims = new List<ScheduleDim>();
            var floorLevels = new List<FloorLevel>();
            foreach (var ent in doc.Entities)
            {
                switch (ent)
                {
                    case ACadSharp.Entities.Line line:
						var minX = Math.Min(line.StartPoint.X, line.EndPoint.X);
						var maxX = Math.Max(line.StartPoint.X, line.EndPoint.X);
						var minY = Math.Min(line.StartPoint.Y, line.EndPoint.Y);
						var maxY = Math.Max(line.StartPoint.Y, line.EndPoint.Y);
						// The filter tests the larger side with a strict comparison: a 2500 by 10
						// line is kept, while a 3000 by 0 line is dropped.
						if (Math.Max(maxX - minX, maxY - minY) < MaxDetailCurve)
						    boxes.Add((minX, minY, maxX, maxY));
						break;

                    // Polylines with no vertices are skipped, because Min and Max on an empty list
                    // would throw. The box covers the vertices only, not any bulge arcs between
                    // them.
                    case ACadSharp.Entities.LwPolyline lwp when lwp.Vertices.Count > 0:
						var xs = lwp.Vertices.Select(v => v.Location.X).ToList();
						var ys = lwp.Vertices.Select(v => v.Location.Y).ToList();
						var lx0 = xs.Min(); var lx1 = xs.Max(); var ly0 = ys.Min(); var ly1 = ys.Max();
						if (Math.Max(lx1 - lx0, ly1 - ly0) < MaxDetailCurve)
						    boxes.Add((lx0, ly0, lx1, ly1));
						break;

                    case ACadSharp.Entities.DimensionLinear dim:
						// The measurement is rounded to whole units with Math.Round's default
						// banker's rounding, so 2.5 becomes 2. Defining points (0,0) and (1200,0)
						// place the dimension at (600,0).
						dims.Add(new ScheduleDim(Math.Round(dim.Measurement),
                            (dim.FirstPoint.X + dim.SecondPoint.X) / 2d,
                            (dim.FirstPoint.Y + dim.SecondPoint.Y) / 2d));
						break;

                    // A null value is treated as empty so Contains cannot throw; the match is a
                    // case-sensitive substring test.
                    case ACadSharp.Entities.MText mt when (mt.Value ?? string.Empty).Contains("F.L"):
						floorLevels.Add(new FloorLevel(mt.Value.Trim(), mt.InsertPoint.Y));
						break;

                    case ACadSharp.Entities.TextEntity te when (te.Value ?? string.Empty).Contains("F.L"):
						floorLevels.Add(new FloorLevel(te.Value.Trim(), te.InsertPoint.Y));
						break;
                }
            }

            // Marks are fetched with the same path and are not linked to blobs or dimensions here.
            var marks = DwgMarkExtractor.ExtractInsertsWithAttributes(dwgPath);
            var blobs = ClusterElevations(boxes, clusterGap);
            return new ScheduleResult(marks, blobs, dims, floorLevels);
        }

        /// <summary>
        /// Compares every pair of boxes, so the work grows with the square of the box count.
        /// </summary>
        static List<ElevationBlob> ClusterElevations(List<(double MinX, double MinY, double MaxX, double MaxY)> boxes, double gap)
        {
            var count = boxes.Count;
            var parent = Enumerable.Range(0, count).ToArray();

            int Find(int a)
            {
                while (parent[a] != a)
                {
                    // Path halving points each visited node at its grandparent, which shortens
                    // later Find calls.
                    parent[a] = parent[parent[a]];
                    a = parent[a];
                }
                return a;
            }

            for (var i = 0; i < count; i++)
                for (var j = i + 1; j < count; j++)
                {
                    var a = boxes[i];
                    var b = boxes[j];
                    // Touching counts as overlap. With gap 400, X ranges [0,100] and [450,600]
                    // join because 100 + 400 >= 450.
                    if (a.MinX <= b.MaxX + gap && a.MaxX + gap >= b.MinX &&
                        a.MinY <= b.MaxY + gap && a.MaxY + gap >= b.MinY)
                        parent[Find(i)] = Find(j);
                }

            // Groups are keyed by root index and accumulate the union extent of their members plus
            // a member count.
            var groups = new Dictionary<int, (double MinX, double MinY, double MaxX, double MaxY, int Count)>();
            for (var i = 0; i < count; i++)
            {
                var root = Find(i);
                if (!groups.TryGetValue(root, out var g))
                {
                    groups[root] = (boxes[i].MinX, boxes[i].MinY, boxes[i].MaxX, boxes[i].MaxY, 1);
                    continue;
                }

                // Each later member widens the extent and raises the count by one.
                groups[root] = (
                    Math.Min(g.MinX, boxes[i].MinX), Math.Min(g.MinY, boxes[i].MinY),
                    Math.Max(g.MaxX, boxes[i].MaxX), Math.Max(g.MaxY, boxes[i].MaxY),
                    g.Count + 1);
            }

            // For example, a cluster of 800 by 650 is dropped because its height is not over 700.
            return groups.Values
                .Where(v => v.MaxX - v.MinX > MinBlobSize && v.MaxY - v.MinY > MinBlobSize && v.Count >= MinBlobCurves)
                .Select(v => new ElevationBlob(v.MinX, v.MinY, v.MaxX, v.MaxY, v.Count))
                .ToList();
        }

		/// <summary>
		/// Uses the default cluster gap. Dimension values are already whole numbers, so only their
		/// positions are rounded. Blobs are reported by origin, width and height rather than by max
		/// corner.
		/// </summary>
		public static string ExtractAsJson(string dwgPath)
		{
			var result = Extract(dwgPath);
			return System.Text.Json.JsonSerializer.Serialize(new
			{
				marks = result.Marks.Select(m => new
				{
					type = m.BlockName,
					x = Math.Round(m.X, 1),
					y = Math.Round(m.Y, 1),
					attributes = m.Attributes
				}),
				elevations = result.Elevations.Select(e => new
				{
					minX = Math.Round(e.MinX, 1),
					minY = Math.Round(e.MinY, 1),
					width = Math.Round(e.Width, 1),
					height = Math.Round(e.Height, 1),
					curveCount = e.CurveCount
				}),
				dimensions = result.Dimensions.Select(d => new
				{
					value = d.Value,
					x = Math.Round(d.X, 1),
					y = Math.Round(d.Y, 1)
				}),
				floorLevels = result.FloorLevels.Select(f => new
				{
					label = f.Label,
					y = Math.Round(f.Y, 1)
				})
			});
		}
	}
}
