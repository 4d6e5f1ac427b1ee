/*
 * Summarizes a Brep as one line of openness, face and edge counts and bounding box. Detailed mode
 * appends the centroid with volume or area, plus one line per face. AnalyzeFaces is shared with
 * ExtrusionAnalyzer and calls SurfaceAnalyzer.GetNurbsInfo on each face's underlying surface.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class BrepAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Brep>
    {
        /// <summary>
        /// Caps the number of face lines so that Breps with many faces keep the output short.
        /// </summary>
        private const int MaxFaces = 6;

        protected override string AnalyzeTyped(global::Rhino.Geometry.Brep brep, string bboxStr, bool detailed)
        {
            var lines = new List<string>();

            // Basic info
            var typeInfo = brep.IsSolid ? "closed solid" : "open";

            var brepInfo = $"Brep ({typeInfo}), {brep.Faces.Count} faces, {brep.Edges.Count} edges, {bboxStr}";

            if (detailed)
            {
                // Closed solids report volume and open Breps report area. If the mass computation
                // returns null, the centroid part is omitted.
                if (brep.IsSolid)
                {
                    var props = global::Rhino.Geometry.VolumeMassProperties.Compute(brep);
                    if (props != null)
                    {
                        var c = props.Centroid;
                        brepInfo += $", centroid ({GeometryUtilities.F(c.X)}, {GeometryUtilities.F(c.Y)}, {GeometryUtilities.F(c.Z)}), volume {GeometryUtilities.F(props.Volume)}";
                    }
                }
                else
                {
                    var props = global::Rhino.Geometry.AreaMassProperties.Compute(brep);
                    if (props != null)
                    {
                        var c = props.Centroid;
                        brepInfo += $", centroid ({GeometryUtilities.F(c.X)}, {GeometryUtilities.F(c.Y)}, {GeometryUtilities.F(c.Z)}), area {GeometryUtilities.F(props.Area)}";
                    }
                }
            }

            lines.Add(brepInfo);

            if (detailed && brep.Faces.Count > 0)
            {
                var faceInfos = AnalyzeFaces(brep.Faces, MaxFaces);
                lines.AddRange(faceInfos);
            }

            return string.Join("\n", lines);
        }

        internal static IEnumerable<string> AnalyzeFaces(
            global::Rhino.Geometry.Collections.BrepFaceList faces,
            int maxFaces)
        {
            var lines = new List<string>();
            var count = 0;

            foreach (var face in faces.Take(maxFaces))
            {
                // The normal is sampled at the middle of the parameter domain, which need not be
                // the face's area centroid or even lie inside its trim.
                var normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                var faceProps = global::Rhino.Geometry.AreaMassProperties.Compute(face);
                // A failed area computation shows as area 0 and leaves out the centroid.
                var faceArea = faceProps?.Area ?? 0;

                var trimmedInfo = "";
                if (!face.IsSurface)
                {
                    // One loop is the outer boundary and the rest are holes. Three loops print
                    // "(trimmed, 2 holes)", and one loop prints "(trimmed)".
                    var holeCount = face.Loops.Count - 1;
                    trimmedInfo = holeCount > 0 ? $" (trimmed, {holeCount} hole{(holeCount > 1 ? "s" : "")})" : " (trimmed)";
                }

                var faceStr = $"    Face {count}{trimmedInfo}: normal ({GeometryUtilities.F(normal.X)}, {GeometryUtilities.F(normal.Y)}, {GeometryUtilities.F(normal.Z)}), area {GeometryUtilities.F(faceArea)}";

                if (faceProps != null)
                {
                    var fc = faceProps.Centroid;
                    faceStr += $", centroid ({GeometryUtilities.F(fc.X)}, {GeometryUtilities.F(fc.Y)}, {GeometryUtilities.F(fc.Z)})";
                }

                var underlyingSurface = face.UnderlyingSurface();
                var nurbsInfo = SurfaceAnalyzer.GetNurbsInfo(underlyingSurface);
                if (!string.IsNullOrEmpty(nurbsInfo))
                {
                    faceStr += $", {nurbsInfo}";
                }

                lines.Add(faceStr);
                count++;
            }

            // With 10 faces and a cap of 6 this adds "... and 4 more faces".
            if (faces.Count > maxFaces)
            {
                lines.Add($"    ... and {faces.Count - maxFaces} more faces");
            }

            return lines;
        }
    }
}
