/*
 * Shared static helpers for the analyzers that keep no state. F turns numbers into short text, and
 * GetTypeName and GetCentroid classify a geometry and pick a representative point for it.
 * DistanceToGeometry measures from a point to a shape, and the remaining helpers read a layer path
 * and merge bounding boxes. Failures come back as sentinel values: Point3d.Unset for a point,
 * double.MaxValue for a distance, null for a layer path and an empty box for a merged box.
 */
namespace Almetec.Rhino.Services.Analysis
{
    internal static class GeometryUtilities
    {
        // Format: 0 if near-zero, 2 decimals if < 10, 1 decimal if < 1000, 0 decimals otherwise
        public static string F(double value)
        {
            // Magnitudes below 0.001 print as a bare "0", negatives included. Invariant culture
            // keeps the decimal point a period in every locale, so 3.14159 gives "3.14", 123.456
            // gives "123.5" and 12345.6 gives "12346".
            if (Math.Abs(value) < 0.001) return "0";
            if (Math.Abs(value) < 10) return value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (Math.Abs(value) < 1000) return value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Case order matters because Extrusion derives from Surface in RhinoCommon, so its arm
        /// must come before Surface or extrusions would be reported as "Surface". Unlisted types
        /// fall back to the runtime class name.
        /// </summary>
        public static string GetTypeName(global::Rhino.Geometry.GeometryBase geo) => geo switch
        {
            global::Rhino.Geometry.InstanceReferenceGeometry => "Block",
            global::Rhino.Geometry.Brep => "Brep",
            global::Rhino.Geometry.Extrusion => "Extrusion",
            global::Rhino.Geometry.Curve => "Curve",
            global::Rhino.Geometry.Mesh => "Mesh",
            global::Rhino.Geometry.Surface => "Surface",
            global::Rhino.Geometry.Point => "Point",
            _ => geo.GetType().Name
        };

        /// <summary>
        /// Each type tries its most physical answer first. It drops to the bounding-box center when
        /// a mass computation fails or lands implausibly far from the shape. The box is computed
        /// once here and reused by every plausibility check.
        /// </summary>
        public static global::Rhino.Geometry.Point3d GetCentroid(global::Rhino.Geometry.GeometryBase geo)
        {
            var bbox = geo.GetBoundingBox(accurate: true);

            switch (geo)
            {
                case global::Rhino.Geometry.Brep brep:
                    // Try VolumeMassProperties first (for closed solids)
                    var volumeProps = global::Rhino.Geometry.VolumeMassProperties.Compute(brep);
                    // A null result means no volume could be computed, so the area centroid is
                    // tried next.
                    if (volumeProps != null)
                    {
                        var volumeCentroid = volumeProps.Centroid;
                        if (volumeCentroid.IsValid && IsCentroidValid(volumeCentroid, bbox))
                            return volumeCentroid;
                    }

                    // Fall back to AreaMassProperties (for open polysurfaces or thin shells)
                    var areaProps = global::Rhino.Geometry.AreaMassProperties.Compute(brep);
                    if (areaProps != null)
                    {
                        var areaCentroid = areaProps.Centroid;
                        if (areaCentroid.IsValid && IsCentroidValid(areaCentroid, bbox))
                            return areaCentroid;
                    }

                    // Last resort: bounding box center
                    return GetBBoxCenter(geo);

                case global::Rhino.Geometry.Extrusion extrusion:
                    // Extrusion is a BREP, use same logic
                    var extBrep = extrusion.ToBrep();
                    if (extBrep != null)
                    {
                        var extVolumeProps = global::Rhino.Geometry.VolumeMassProperties.Compute(extBrep);
                        if (extVolumeProps != null)
                        {
                            var centroid = extVolumeProps.Centroid;
                            if (centroid.IsValid && IsCentroidValid(centroid, bbox))
                                return centroid;
                        }
                    }
                    return GetBBoxCenter(geo);

                case global::Rhino.Geometry.Curve curve:
                    // For curves this is the point halfway along the arc length, not a mass
                    // centroid, so it always lies on the curve itself.
                    return curve.PointAtNormalizedLength(0.5);

                case global::Rhino.Geometry.Surface surface:
                    var surfaceProps = global::Rhino.Geometry.AreaMassProperties.Compute(surface);
                    // The area centroid is used as computed, without the plausibility check, and
                    // only a null result falls back to the box center.
                    return surfaceProps?.Centroid ?? GetBBoxCenter(geo);

                case global::Rhino.Geometry.Mesh mesh:
                    // Try volume properties for closed meshes
                    var meshVolumeProps = global::Rhino.Geometry.VolumeMassProperties.Compute(mesh);
                    if (meshVolumeProps != null)
                    {
                        var centroid = meshVolumeProps.Centroid;
                        if (centroid.IsValid && IsCentroidValid(centroid, bbox))
                            return centroid;
                    }
                    return GetBBoxCenter(geo);

                case global::Rhino.Geometry.Point point:
                    return point.Location;

                default:
                    return GetBBoxCenter(geo);
            }
        }

        private static bool IsCentroidValid(global::Rhino.Geometry.Point3d centroid, global::Rhino.Geometry.BoundingBox bbox)
        {
            if (!bbox.IsValid || !centroid.IsValid) return false;

            // The centroid should be near the bounding box (within some tolerance)
            var diagonal = bbox.Diagonal.Length;
            var inflatedBbox = bbox;
            // The box is grown by 10% of its diagonal. For a box from (0,0,0) to (10,10,10) the
            // diagonal is about 17.32, so a coordinate between about -1.73 and 11.73 passes.
            inflatedBbox.Inflate(diagonal * 0.1);

            return inflatedBbox.Contains(centroid);
        }

        public static global::Rhino.Geometry.Point3d GetBBoxCenter(global::Rhino.Geometry.GeometryBase geo)
        {
            var bbox = geo.GetBoundingBox(accurate: true);
            // Returns Point3d.Unset for an invalid box, so callers must check IsValid before using
            // the point.
            return bbox.IsValid ? bbox.Center : global::Rhino.Geometry.Point3d.Unset;
        }

        public static double DistanceToGeometry(global::Rhino.Geometry.Point3d point, global::Rhino.Geometry.GeometryBase geo)
        {
            switch (geo)
            {
                case global::Rhino.Geometry.Brep brep:
                    var brepClosestPoint = brep.ClosestPoint(point);
                    return brepClosestPoint.IsValid ? point.DistanceTo(brepClosestPoint) : double.MaxValue;

                // This must precede Surface for the same derivation reason as in GetTypeName. A
                // failed Brep conversion breaks to the box-center fallback below.
                case global::Rhino.Geometry.Extrusion extrusion:
                    var extBrep = extrusion.ToBrep();
                    if (extBrep != null)
                    {
                        var extClosestPoint = extBrep.ClosestPoint(point);
                        return extClosestPoint.IsValid ? point.DistanceTo(extClosestPoint) : double.MaxValue;
                    }
                    break;

                case global::Rhino.Geometry.Curve curve:
                    if (curve.ClosestPoint(point, out double t))
                        return point.DistanceTo(curve.PointAt(t));
                    break;

                case global::Rhino.Geometry.Surface surface:
                    if (surface.ClosestPoint(point, out double u, out double v))
                        return point.DistanceTo(surface.PointAt(u, v));
                    break;

                case global::Rhino.Geometry.Mesh mesh:
                    var meshClosestPoint = mesh.ClosestPoint(point);
                    return meshClosestPoint.IsValid ? point.DistanceTo(meshClosestPoint) : double.MaxValue;

                case global::Rhino.Geometry.Point pointGeo:
                    return point.DistanceTo(pointGeo.Location);

                case global::Rhino.Geometry.InstanceReferenceGeometry blockRef:
                    // For block instances, use bounding box distance as approximation
                    var blockBBox = geo.GetBoundingBox(accurate: true);
                    if (!blockBBox.IsValid) return double.MaxValue;
                    // The box becomes a box Brep and the distance is measured to its surface, so a
                    // point inside the box gets the distance to the nearest box face, not zero.
                    var blockClosest = blockBBox.ToBrep().ClosestPoint(point);
                    return blockClosest.IsValid ? point.DistanceTo(blockClosest) : double.MaxValue;
            }

            // Fallback: use bounding box distance
            var bbox = geo.GetBoundingBox(accurate: true);
            if (!bbox.IsValid) return double.MaxValue;
            return point.DistanceTo(bbox.Center);
        }

        public static string GetLayerFullPath(global::Rhino.RhinoDoc doc, global::Rhino.DocObjects.RhinoObject obj)
        {
            // Null inputs and a layer index outside the table both give null instead of throwing.
            if (doc == null || obj == null) return null;

            var layerIndex = obj.Attributes.LayerIndex;
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return null;

            return doc.Layers[layerIndex]?.FullPath;
        }

        public static global::Rhino.Geometry.BoundingBox GetCombinedBoundingBox(IEnumerable<global::Rhino.Geometry.GeometryBase> geometries)
        {
            // If every geometry is null, invalid or has no valid box, the result stays
            // BoundingBox.Empty, whose IsValid is false.
            var combinedBBox = global::Rhino.Geometry.BoundingBox.Empty;
            foreach (var geo in geometries)
            {
                if (geo == null || !geo.IsValid) continue;
                // An AccessViolationException skips only that geometry, and the others still
                // contribute.
                try
                {
                    var bbox = geo.GetBoundingBox(accurate: true);
                    if (bbox.IsValid)
                        combinedBBox.Union(bbox);
                }
                catch (AccessViolationException)
                {
                    // Skip geometry with corrupted memory
                    continue;
                }
            }
            return combinedBBox;
        }
    }
}
