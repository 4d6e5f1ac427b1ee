/*
 * Describes a block instance by its definition name and bounding box. In detailed mode it adds the
 * position, rotation and scale read back from the instance's 4x4 transform. DecomposeTransform
 * splits the upper 3x3 part into per-axis scale and an axis-angle rotation, while the translation
 * comes straight from the last column.
 */
namespace Almetec.Rhino.Services.Analysis.TypeAnalyzers
{
    public class BlockInstanceAnalyzer : TypeAnalyzerBase<global::Rhino.Geometry.InstanceReferenceGeometry>
    {
        protected override string AnalyzeTyped(global::Rhino.Geometry.InstanceReferenceGeometry blockRef, string bboxStr, bool detailed)
        {
            // The definition is looked up in whichever document is active, so with no active
            // document only the generic label is returned.
            var doc = global::Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return $"Block Instance, {bboxStr}";

            var idef = doc.InstanceDefinitions.FindId(blockRef.ParentIdefId);
            if (idef == null || idef.IsDeleted)
                return $"Block Instance (definition not found), {bboxStr}";

            var lines = new List<string>
            {
                $"Block Instance \"{idef.Name}\", {bboxStr}"
            };

            if (detailed)
            {
                var xform = blockRef.Xform;

                // M03, M13 and M23 form the translation column, which is where the block's origin
                // lands.
                var position = new global::Rhino.Geometry.Point3d(xform.M03, xform.M13, xform.M23);
                lines.Add($"  Position: ({GeometryUtilities.F(position.X)}, {GeometryUtilities.F(position.Y)}, {GeometryUtilities.F(position.Z)})");

                var (hasRotation, rotateAxis, rotateAngleDeg, hasScale, scaleVec) = DecomposeTransform(xform);

                if (hasRotation)
                {
                    lines.Add($"  Rotation: {GeometryUtilities.F(rotateAngleDeg)}deg around ({GeometryUtilities.F(rotateAxis.X)}, {GeometryUtilities.F(rotateAxis.Y)}, {GeometryUtilities.F(rotateAxis.Z)})");
                }
                if (hasScale)
                {
                    lines.Add($"  Scale: ({GeometryUtilities.F(scaleVec.X)}, {GeometryUtilities.F(scaleVec.Y)}, {GeometryUtilities.F(scaleVec.Z)})");
                }
            }

            return string.Join("\n", lines);
        }

        private static (bool hasRotation, global::Rhino.Geometry.Vector3d rotateAxis, double rotateAngleDeg, bool hasScale, global::Rhino.Geometry.Vector3d scaleVec) DecomposeTransform(global::Rhino.Geometry.Transform xform)
        {
            var col0 = new global::Rhino.Geometry.Vector3d(xform.M00, xform.M10, xform.M20);
            var col1 = new global::Rhino.Geometry.Vector3d(xform.M01, xform.M11, xform.M21);
            var col2 = new global::Rhino.Geometry.Vector3d(xform.M02, xform.M12, xform.M22);

            // Each column's length is the scale along that axis, so a uniform 2x scale gives (2,
            // 2, 2).
            var scaleVec = new global::Rhino.Geometry.Vector3d(col0.Length, col1.Length, col2.Length);

            var hasScale = Math.Abs(scaleVec.X - 1.0) > 0.001 || Math.Abs(scaleVec.Y - 1.0) > 0.001 || Math.Abs(scaleVec.Z - 1.0) > 0.001;

            // Columns shorter than 0.001 are left as they are, which avoids dividing by near zero.
            if (scaleVec.X > 0.001) col0 /= scaleVec.X;
            if (scaleVec.Y > 0.001) col1 /= scaleVec.Y;
            if (scaleVec.Z > 0.001) col2 /= scaleVec.Z;

            // Once normalized, an unrotated transform leaves the identity matrix within 0.001 on
            // every entry.
            var isIdentityRotation = Math.Abs(col0.X - 1.0) < 0.001 && Math.Abs(col0.Y) < 0.001 && Math.Abs(col0.Z) < 0.001
                                  && Math.Abs(col1.X) < 0.001 && Math.Abs(col1.Y - 1.0) < 0.001 && Math.Abs(col1.Z) < 0.001
                                  && Math.Abs(col2.X) < 0.001 && Math.Abs(col2.Y) < 0.001 && Math.Abs(col2.Z - 1.0) < 0.001;

            if (isIdentityRotation)
            {
                return (false, global::Rhino.Geometry.Vector3d.ZAxis, 0, hasScale, scaleVec);
            }

            var trace = col0.X + col1.Y + col2.Z;
            // For a rotation matrix the trace equals 1 + 2cos(angle), and clamping keeps Acos from
            // getting rounding noise outside [-1, 1]. A 90 degree turn about Z leaves columns
            // (0,1,0), (-1,0,0) and (0,0,1), so the trace is 1, the cosine 0 and the angle 90.
            var angle = Math.Acos(Math.Max(-1, Math.Min(1, (trace - 1) / 2)));
            var angleDeg = angle * 180 / Math.PI;

            global::Rhino.Geometry.Vector3d axis;
            if (Math.Abs(angle) < 0.001)
            {
                axis = global::Rhino.Geometry.Vector3d.ZAxis;
            }
            else if (Math.Abs(angle - Math.PI) < 0.001)
            {
                // Near 180 degrees the skew-symmetric differences vanish, so each axis component
                // comes from the diagonal as sqrt((d + 1) / 2) and is always non-negative.
                axis = new global::Rhino.Geometry.Vector3d(
                    Math.Sqrt(Math.Max(0, (col0.X + 1) / 2)),
                    Math.Sqrt(Math.Max(0, (col1.Y + 1) / 2)),
                    Math.Sqrt(Math.Max(0, (col2.Z + 1) / 2))
                );
                axis.Unitize();
            }
            else
            {
                // The axis comes from the skew-symmetric differences. For the 90 degree Z example
                // this is (0, 0, 2), which unitizes to (0, 0, 1).
                axis = new global::Rhino.Geometry.Vector3d(
                    col1.Z - col2.Y,
                    col2.X - col0.Z,
                    col0.Y - col1.X
                );
                axis.Unitize();
            }

            return (true, axis, angleDeg, hasScale, scaleVec);
        }
    }
}
