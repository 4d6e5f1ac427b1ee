/*
 * Common entry point for the per-type analyzers. Analyze checks the runtime type and returns null
 * for any other type. Otherwise it formats the bounding box once and passes the typed object and
 * that text to the subclass's AnalyzeTyped.
 */
using Almetec.Core.Services;

namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public abstract class TypeAnalyzerBase<T> : ITypeAnalyzer where T : global::Rhino.Geometry.GeometryBase
    {
        protected abstract string AnalyzeTyped(T geo, string bboxStr, bool detailed);

        public bool CanAnalyze(global::Rhino.Geometry.GeometryBase geo) => geo is T;

        public string? Analyze(global::Rhino.Geometry.GeometryBase geo, bool detailed)
        {
            if (geo is not T typed) return null;
            var bboxStr = FormatBBox(geo);
            return AnalyzeTyped(typed, bboxStr, detailed);
        }

        protected static string FormatBBox(global::Rhino.Geometry.GeometryBase geo)
        {
            var bbox = geo.GetBoundingBox(accurate: true);
            // An invalid box prints as "BBox: invalid" instead of meaningless coordinates.
            return bbox.IsValid
                ? $"BBox: ({GeometryUtilities.F(bbox.Min.X)}, {GeometryUtilities.F(bbox.Min.Y)}, {GeometryUtilities.F(bbox.Min.Z)}) - ({GeometryUtilities.F(bbox.Max.X)}, {GeometryUtilities.F(bbox.Max.Y)}, {GeometryUtilities.F(bbox.Max.Z)})"
                : "BBox: invalid";
        }
    }
}
