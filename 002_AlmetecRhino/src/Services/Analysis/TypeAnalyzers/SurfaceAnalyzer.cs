/*
 * Describes a surface by area and bounding box. In detailed mode it adds the area centroid, the
 * normal at the middle of the parameter domain and the NURBS structure. BrepAnalyzer also calls
 * GetNurbsInfo on each face's underlying surface.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class SurfaceAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Surface>
    {
        protected override string AnalyzeTyped(global::Rhino.Geometry.Surface surface, string bboxStr, bool detailed)
        {
            var areaProps = global::Rhino.Geometry.AreaMassProperties.Compute(surface);
            // A failed area computation prints as area 0, and the detailed centroid line is then
            // omitted.
            var area = areaProps?.Area ?? 0;

            var lines = new List<string> { "Surface, area " + GeometryUtilities.F(area) + ", " + bboxStr };

            if (detailed)
            {
                if (areaProps != null)
                {
                    var c = areaProps.Centroid;
                    lines.Add($"  Centroid: ({GeometryUtilities.F(c.X)}, {GeometryUtilities.F(c.Y)}, {GeometryUtilities.F(c.Z)})");
                }

                // The normal is taken at the middle of both parameter ranges, not at the area
                // centroid.
                var normal = surface.NormalAt(surface.Domain(0).Mid, surface.Domain(1).Mid);
                lines.Add($"  Center normal: ({GeometryUtilities.F(normal.X)}, {GeometryUtilities.F(normal.Y)}, {GeometryUtilities.F(normal.Z)})");

                var nurbsInfo = GetNurbsInfo(surface);
                if (!string.IsNullOrEmpty(nurbsInfo))
                {
                    lines.Add($"  {nurbsInfo}");
                }
            }

            return string.Join("\n", lines);
        }

        public static string GetNurbsInfo(global::Rhino.Geometry.Surface? surface)
        {
            if (surface == null) return null;

            var nurbsSurface = surface.ToNurbsSurface();
            if (nurbsSurface == null) return null;

            var parts = new List<string>
            {
                $"degree ({nurbsSurface.Degree(0)}, {nurbsSurface.Degree(1)})",
                $"control points ({nurbsSurface.Points.CountU}x{nurbsSurface.Points.CountV})"
            };

            if (nurbsSurface.IsRational)
            {
                parts.Add("rational");
            }

            var periodicDirs = new List<string>();
            // Index 0 is U and index 1 is V, so a surface periodic in both prints "periodic
            // (U,V)".
            if (nurbsSurface.IsPeriodic(0)) periodicDirs.Add("U");
            if (nurbsSurface.IsPeriodic(1)) periodicDirs.Add("V");
            if (periodicDirs.Count > 0)
            {
                parts.Add("periodic (" + string.Join(",", periodicDirs) + ")");
            }

            // Check for special shapes
            if (surface.IsPlanar())
            {
                // Only the first matching shape label is added, checked from planar through
                // toroidal.
                parts.Add("planar");
            }
            else if (surface.IsCylinder())
            {
                parts.Add("cylindrical");
            }
            else if (surface.IsSphere())
            {
                parts.Add("spherical");
            }
            else if (surface.IsCone())
            {
                parts.Add("conical");
            }
            else if (surface.IsTorus())
            {
                parts.Add("toroidal");
            }

            return string.Join(", ", parts);
        }
    }
}
