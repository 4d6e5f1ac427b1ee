/*
 * Describes a mesh by vertex count, face count and bounding box only, and the detailed flag
 * changes nothing.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class MeshAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.Mesh>
    {
        protected override string AnalyzeTyped(global::Rhino.Geometry.Mesh mesh, string bboxStr, bool detailed)
        {
            return $"Mesh, {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces, {bboxStr}";
        }
    }
}
