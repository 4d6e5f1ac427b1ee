/*
 * Describes a point by its location alone, ignoring both the bounding-box text and the detailed
 * flag.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class PointAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Point>
    {
        protected override string AnalyzeTyped(global::Rhino.Geometry.Point point, string bboxStr, bool detailed)
        {
            var loc = point.Location;
            return $"Point at ({GeometryUtilities.F(loc.X)}, {GeometryUtilities.F(loc.Y)}, {GeometryUtilities.F(loc.Z)})";
        }
    }
}
