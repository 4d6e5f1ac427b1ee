// Stand-in for the Rhino host's SDK (RhinoCommon): geometry base, points, block references,
// detail views, mass properties and the polygon math the polyhedral shapes share.
using Rhino.DocObjects;
using Rhino.Runtime;
using Xf = Rhino.Geometry.Transform;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : CommonObject
    {
        public abstract ObjectType ObjectType { get; }
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Xf xform) { var b = GetBoundingBox(true); b.Transform(xform); return b; }
        public abstract bool Transform(Xf xform);
        public bool Translate(Vector3d v) => Transform(Xf.Translation(v));
        public bool Translate(double x, double y, double z) => Transform(Xf.Translation(x, y, z));
        public bool Rotate(double angleRadians, Vector3d axis, Point3d center) => Transform(Xf.Rotation(angleRadians, axis, center));
        public bool Scale(double factor) => Transform(Xf.Scale(Point3d.Origin, factor));
        public GeometryBase Duplicate() => Ser.Clone(this);
        public static bool GeometryEquals(GeometryBase? a, GeometryBase? b) =>
            ReferenceEquals(a, b) || a is not null && b is not null && a.ToJSON(null) == b.ToJSON(null);
        // Polygon faces (loops, outer first) for shapes that have an area.
        internal virtual Point3d[][][] Facets() => Array.Empty<Point3d[][]>();
    }

    public class Point : GeometryBase
    {
        public Point3d Location;
        public Point(Point3d location) { Location = location; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        public override BoundingBox GetBoundingBox(bool accurate) => new(Location, Location);
        public override bool Transform(Xf xform) { Location = xform * Location; return true; }
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public Guid ParentIdefId { get; private set; }
        public Xf Xform { get; private set; }
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Xf transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool Transform(Xf xform) { Xform = xform * Xform; return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            var def = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId);
            if (def != null)
                foreach (var o in def.GetObjects())
                    box.Union(o.Geometry.GetBoundingBox(Xform));
            return box;
        }
    }

    public class InstanceDefinitionGeometry : ModelComponent
    {
        public string Description = "", Url = "", UrlDescription = "";
        internal Guid[] ObjectIds = Array.Empty<Guid>();
        public Guid[] GetObjectIds() => (Guid[])ObjectIds.Clone();
    }

    public class DetailView : GeometryBase
    {
        internal Point3d Corner0, Corner1;
        public bool IsProjectionLocked { get; set; }
        public double PageToModelRatio { get; private set; } = 1;
        public override ObjectType ObjectType => ObjectType.Detail;
        public override BoundingBox GetBoundingBox(bool accurate) => new(new[] { Corner0, Corner1 });
        public override bool Transform(Xf xform) { Corner0 = xform * Corner0; Corner1 = xform * Corner1; return true; }
        public bool SetScale(double modelLength, UnitSystem modelUnits, double pageLength, UnitSystem pageUnits)
        {
            if (modelLength <= 0 || pageLength <= 0) return false;
            PageToModelRatio = pageLength * RhinoMath.UnitScale(pageUnits, UnitSystem.Meters) / (modelLength * RhinoMath.UnitScale(modelUnits, UnitSystem.Meters));
            return true;
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        static AreaMassProperties? From(Point3d[][][] faces)
        {
            var m = Poly.Mass(faces);
            return m.area > 0 ? new AreaMassProperties { Area = m.area, Centroid = m.areaCentroid } : null;
        }
        public static AreaMassProperties? Compute(Brep brep) => From(brep.Facets());
        public static AreaMassProperties? Compute(Surface surface) => From(surface.Facets());
        public static AreaMassProperties? Compute(Mesh mesh) => From(mesh.Facets());
        public static AreaMassProperties? Compute(Curve closedPlanarCurve) =>
            closedPlanarCurve.IsClosed && closedPlanarCurve.IsPlanar() ? From(new[] { new[] { closedPlanarCurve.P[..^1] } }) : null;
        public static AreaMassProperties? Compute(GeometryBase geometry) => geometry switch
        {
            Curve c => Compute(c),
            _ => From(geometry.Facets()),
        };
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        static VolumeMassProperties? From(Point3d[][][] faces)
        {
            if (!Poly.IsClosed(faces)) return null;
            var m = Poly.Mass(faces);
            return Math.Abs(m.volume) > 0 ? new VolumeMassProperties { Volume = Math.Abs(m.volume), Centroid = m.volumeCentroid } : null;
        }
        public static VolumeMassProperties? Compute(Brep brep) => From(brep.Facets());
        public static VolumeMassProperties? Compute(Mesh mesh) => From(mesh.Facets());
        public static VolumeMassProperties? Compute(Extrusion extrusion) => From(extrusion.Facets());
        public static VolumeMassProperties? Compute(GeometryBase geometry) => From(geometry.Facets());
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }

    internal static class Poly
    {
        public static Vector3d AreaVector(IReadOnlyList<Point3d> loop)
        {
            var a = Vector3d.Zero;
            for (int i = 1; i < loop.Count - 1; i++) a += Vector3d.CrossProduct(loop[i] - loop[0], loop[i + 1] - loop[0]);
            return a / 2;
        }

        public static Plane PlaneOf(Point3d[] loop)
        {
            var n = AreaVector(loop);
            var x = loop.Length > 1 ? loop[1] - loop[0] : Vector3d.XAxis;
            return new Plane(loop[0], x, Vector3d.CrossProduct(n, x));
        }

        public static (double area, Point3d areaCentroid, double volume, Point3d volumeCentroid) Mass(Point3d[][][] faces)
        {
            double area = 0, vol = 0;
            Vector3d ac = Vector3d.Zero, vc = Vector3d.Zero;
            foreach (var face in faces)
            {
                if (face.Length == 0 || face[0].Length < 3) continue;
                var n = AreaVector(face[0]);
                n.Unitize();
                foreach (var loop in face)
                    for (int i = 1; i < loop.Length - 1; i++)
                    {
                        Point3d p0 = loop[0], a = loop[i], b = loop[i + 1];
                        var ta = Vector3d.CrossProduct(a - p0, b - p0) * n / 2;
                        area += ta;
                        ac += new Vector3d(p0 + a + b) * (ta / 3);
                        var tv = new Vector3d(p0) * Vector3d.CrossProduct(new Vector3d(a), new Vector3d(b)) / 6;
                        vol += tv;
                        vc += new Vector3d(p0 + a + b) * (tv / 4);
                    }
            }
            return (area, area != 0 ? new Point3d(ac / area) : Point3d.Unset, vol, vol != 0 ? new Point3d(vc / vol) : Point3d.Unset);
        }

        static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

        // Unique vertices and undirected edges with the number of face sides using each.
        public static (List<Point3d> vertices, List<(int a, int b, int uses)> edges) Topology(Point3d[][][] faces)
        {
            var vi = new Dictionary<(long, long, long), int>();
            var verts = new List<Point3d>();
            var edges = new Dictionary<(int, int), int>();
            int Index(Point3d p)
            {
                if (!vi.TryGetValue(Key(p), out var i)) { vi[Key(p)] = i = verts.Count; verts.Add(p); }
                return i;
            }
            foreach (var face in faces)
                foreach (var loop in face)
                    for (int i = 0; i < loop.Length; i++)
                    {
                        int a = Index(loop[i]), b = Index(loop[(i + 1) % loop.Length]);
                        if (a == b) continue;
                        var k = (Math.Min(a, b), Math.Max(a, b));
                        edges[k] = edges.GetValueOrDefault(k) + 1;
                    }
            return (verts, edges.Select(e => (e.Key.Item1, e.Key.Item2, e.Value)).ToList());
        }

        public static bool IsClosed(Point3d[][][] faces)
        {
            var edges = Topology(faces).edges;
            return edges.Count > 0 && edges.All(e => e.uses == 2);
        }

        public static Point3d ClosestOnSegment(Point3d a, Point3d b, Point3d p, out double t)
        {
            var d = b - a;
            t = d.SquareLength > 0 ? Math.Clamp((p - a) * d / d.SquareLength, 0, 1) : 0;
            return a + d * t;
        }

        // Even-odd test of a point (in the plane's coordinates) against all loops of a face.
        public static bool Inside(Point3d[][] loops, Plane plane, Point3d p)
        {
            plane.ClosestParameter(p, out var px, out var py);
            bool inside = false;
            foreach (var loop in loops)
                for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                {
                    plane.ClosestParameter(loop[i], out var xi, out var yi);
                    plane.ClosestParameter(loop[j], out var xj, out var yj);
                    if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
                }
            return inside;
        }

        public static Point3d Closest(Point3d[][][] faces, Point3d p)
        {
            var best = Point3d.Unset;
            double bd = double.MaxValue;
            void Take(Point3d q) { var d = q.DistanceToSquared(p); if (d < bd) { bd = d; best = q; } }
            foreach (var face in faces)
            {
                if (face.Length == 0 || face[0].Length < 3) continue;
                var pl = PlaneOf(face[0]);
                var q = pl.ClosestPoint(p);
                if (Inside(face, pl, q)) { Take(q); continue; }
                foreach (var loop in face)
                    for (int i = 0; i < loop.Length; i++) Take(ClosestOnSegment(loop[i], loop[(i + 1) % loop.Length], p, out _));
            }
            return best;
        }

        // Closest points between segments a0-a1 and b0-b1.
        public static (Point3d pa, Point3d pb, double s, double t) SegSeg(Point3d a0, Point3d a1, Point3d b0, Point3d b1)
        {
            Vector3d d1 = a1 - a0, d2 = b1 - b0, r = a0 - b0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, s, t;
            if (a <= 1e-24 && e <= 1e-24) return (a0, b0, 0, 0);
            if (a <= 1e-24) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                var c = d1 * r;
                if (e <= 1e-24) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    var b = d1 * d2;
                    var den = a * e - b * b;
                    s = den > 1e-24 ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            return (a0 + d1 * s, b0 + d2 * t, s, t);
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
    }

    public class CurveIntersections : List<IntersectionEvent> { }

    public static class Intersection
    {
        /// <summary>
        /// The overlapTolerance argument is ignored. A collinear overlap between two segments comes
        /// back as a single point event, because each segment pair yields one closest pair;
        /// RhinoCommon instead reports it as an overlap event.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var result = new CurveIntersections();
            var a = curveA.P; var b = curveB.P;
            for (int i = 0; i < a.Length - 1; i++)
                for (int j = 0; j < b.Length - 1; j++)
                {
                    var (pa, pb, s, t) = Poly.SegSeg(a[i], a[i + 1], b[j], b[j + 1]);
                    if (pa.DistanceTo(pb) > tolerance || result.Any(x => x.PointA.DistanceTo(pa) <= tolerance)) continue;
                    result.Add(new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = i + s, ParameterB = j + t });
                }
            return result;
        }
    }
}
