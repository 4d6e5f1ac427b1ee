/*
 * Describes an extrusion by its bounding box and path direction. In detailed mode it converts the
 * extrusion to a Brep and reuses BrepAnalyzer.AnalyzeFaces with a six-face cap.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class ExtrusionAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Extrusion>
    {
        private const int MaxFaces = 6;

        protected override string AnalyzeTyped(global::Rhino.Geometry.Extrusion extrusion, string bboxStr, bool detailed)
        {
            var pathDir = extrusion.PathTangent;

            var lines = new List<string>
            {
                "Extrusion, " + bboxStr,
                $"  Path direction: ({GeometryUtilities.F(pathDir.X)}, {GeometryUtilities.F(pathDir.Y)}, {GeometryUtilities.F(pathDir.Z)})"
            };

            // Face analysis (reuse BrepAnalyzer) in detailed mode
            if (detailed)
            {
                var brep = extrusion.ToBrep();
                // A null Brep makes this comparison false, so the face section is skipped instead
                // of throwing.
                if (brep?.Faces.Count > 0)
                {
                    lines.Add($"  Faces ({brep.Faces.Count} total):");
                    var faceInfos = BrepAnalyzer.AnalyzeFaces(brep.Faces, MaxFaces);
                    lines.AddRange(faceInfos);
                }
            }

            return string.Join("\n", lines);
        }
    }
}
