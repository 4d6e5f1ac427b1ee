using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;
using Almetec.Core.Helpers;

namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    /// <summary>
    /// Registry that dispatches geometry objects to their type-specific analyzers.
    /// Each analyzer returns null if it cannot analyze the given geometry; the first
    /// analyzer that accepts the geometry is used, otherwise a default summary is produced.
    /// </summary>
    public static class TypeAnalyzerRegistry
    {
        /// <summary>
        /// List order is the dispatch priority, since the first analyzer whose CanAnalyze accepts
        /// wins; a more general analyzer placed earlier would shadow the more specific ones after
        /// it.
        /// </summary>
        private static readonly List<ITypeAnalyzer> Analyzers = new()
        {
            new BrepAnalyzer(),
            new ExtrusionAnalyzer(),
            new CurveAnalyzer(),
            new MeshAnalyzer(),
            new SurfaceAnalyzer(),
            new PointAnalyzer(),
            new BlockInstanceAnalyzer()
        };

        /// <summary>
        /// Analyze a geometry object by dispatching to the registered analyzers.
        /// Uses the first analyzer that can handle the geometry,
        /// falling back to a default bounding box summary if none match or it returns null.
        /// </summary>
        /// <param name="geo">The geometry to analyze (must not be null).</param>
        /// <param name="detailed">Whether to produce detailed output.</param>
        /// <returns>A string describing the geometry, its bounding box, and type-specific details.</returns>
        public static string Analyze(GeometryBase geo, bool detailed)
        {
            // Only one analyzer is tried: if the first match returns null, later matching
            // analyzers are not consulted and the default summary is used instead.
            var analyzer = Analyzers.FirstOrDefault(a => a.CanAnalyze(geo));
            if (analyzer != null)
            {
                var result = analyzer.Analyze(geo, detailed);
                if (result != null)
                    return result;
            }

            return DefaultAnalyze(geo);
        }

        private static string DefaultAnalyze(GeometryBase geo)
        {
            // Passing true asks for an accurate (tight) box rather than a fast, possibly loose
            // one.
            BoundingBox bbox = geo.GetBoundingBox(true);

            string bboxText;
            // Empty or degenerate geometry can yield an invalid box, whose min/max are not
            // meaningful to print.
            if (!bbox.IsValid)
            {
                bboxText = "BBox: invalid";
            }
            else
            {
                bboxText =
                    $"BBox: ({GeometryUtilities.F(bbox.Min.X)}, {GeometryUtilities.F(bbox.Min.Y)}, {GeometryUtilities.F(bbox.Min.Z)}) - " +
                    $"({GeometryUtilities.F(bbox.Max.X)}, {GeometryUtilities.F(bbox.Max.Y)}, {GeometryUtilities.F(bbox.Max.Z)})";
            }

            var typeName = GeometryUtilities.GetTypeName(geo);
            return typeName + ", " + bboxText;
        }
    }
}
