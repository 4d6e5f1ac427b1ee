/*
 * Describes a curve by openness, length, NURBS structure and bounding box. Closed planar curves
 * also get their enclosed area and centroid. Detailed mode adds the end points, the start
 * direction and planarity. GetNurbsInfo builds the comma-separated structure text from the curve's
 * NURBS form.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class CurveAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Curve>
    {
        protected override string AnalyzeTyped(global::Rhino.Geometry.Curve curve, string bboxStr, bool detailed)
        {
            var closed = curve.IsClosed ? "closed" : "open";
            var planar = curve.IsPlanar();
            var nurbsInfo = GetNurbsInfo(curve);

            // A line from (0,0,0) to (10,0,0) gives "Curve (open), length 10.0, degree 1, 2
            // control points, linear, BBox: ...", since F prints 10 with one decimal.
            var curveInfo = "Curve (" + closed + "), length " + GeometryUtilities.F(curve.GetLength());

            if (!string.IsNullOrEmpty(nurbsInfo))
            {
                curveInfo = curveInfo + ", " + nurbsInfo;
            }

            curveInfo = curveInfo + ", " + bboxStr;

            var lines = new List<string> { curveInfo };

            // Add centroid for closed boundary curves (most useful for boundaries)
            if (closed == "closed" && planar)
            {
                // This runs in both modes, because a closed planar curve bounds a region whose
                // area and centroid are defined.
                var areaProps = global::Rhino.Geometry.AreaMassProperties.Compute(curve);
                if (areaProps != null)
                {
                    var c = areaProps.Centroid;
                    lines.Add($"  Centroid: ({GeometryUtilities.F(c.X)}, {GeometryUtilities.F(c.Y)}, {GeometryUtilities.F(c.Z)}), Area: {GeometryUtilities.F(areaProps.Area)}");
                }
            }

            if (detailed)
            {
                var start = curve.PointAtStart;
                var end = curve.PointAtEnd;
                lines.Add($"  Start: ({GeometryUtilities.F(start.X)}, {GeometryUtilities.F(start.Y)}, {GeometryUtilities.F(start.Z)})");
                lines.Add($"  End: ({GeometryUtilities.F(end.X)}, {GeometryUtilities.F(end.Y)}, {GeometryUtilities.F(end.Z)})");

                // Direction vector (simplified, no angle calculation)
                var direction = curve.TangentAtStart;
                // The start tangent is unitized so only its direction shows. It describes the
                // first point only, not the heading of a curved path as a whole.
                direction.Unitize();
                lines.Add($"  Direction: ({GeometryUtilities.F(direction.X)}, {GeometryUtilities.F(direction.Y)}, {GeometryUtilities.F(direction.Z)})");

                if (planar)
                {
                    lines.Add("  Planar: yes");
                }
            }

            return string.Join("\n", lines);
        }

        public static string GetNurbsInfo(global::Rhino.Geometry.Curve? curve)
        {
            // A null curve or a failed NURBS conversion gives null, which callers treat as no
            // extra text.
            if (curve == null) return null;

            var nurbsCurve = curve.ToNurbsCurve();
            if (nurbsCurve == null) return null;

            var parts = new List<string>
            {
                $"degree {nurbsCurve.Degree}",
                $"{nurbsCurve.Points.Count} control points"
            };

            if (nurbsCurve.IsRational)
            {
                parts.Add("rational");
            }

            // "seam" marks a closed curve that is not periodic.
            if (nurbsCurve.IsPeriodic)
            {
                parts.Add("periodic");
            }
            else if (curve.IsClosed)
            {
                parts.Add("seam");
            }

            // Check for special shapes
            if (curve.IsLinear())
            {
                // Only the first matching shape label is added, checked in the order linear, arc,
                // circle, ellipse, polyline.
                parts.Add("linear");
            }
            else if (curve.IsArc())
            {
                parts.Add("arc");
            }
            else if (curve.IsCircle())
            {
                parts.Add("circle");
            }
            else if (curve.IsEllipse())
            {
                parts.Add("ellipse");
            }
            else if (curve.IsPolyline())
            {
                parts.Add("polyline");
            }

            return string.Join(", ", parts);
        }
    }
}
