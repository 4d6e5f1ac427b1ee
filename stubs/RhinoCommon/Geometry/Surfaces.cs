// Stand-in for the Rhino host's SDK (RhinoCommon): surfaces, polyhedral Breps, extrusions and
// meshes. Faces are planar polygons; NURBS surfaces are bilinear grids of their control points.
using Rhino.DocObjects;
using Rhino.Geometry.Collections;
using Xf = Rhino.Geometry.Transform;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public virtual Vector3d NormalAt(double u, double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            double hu = du.Length * 1e-4, hv = dv.Length * 1e-4;
            double u0 = Math.Clamp(u - hu, du.Min, du.Max), u1 = Math.Clamp(u + hu, du.Min, du.Max);
            double v0 = Math.Clamp(v - hv, dv.Min, dv.Max), v1 = Math.Clamp(v + hv, dv.Min, dv.Max);
            var n = Vector3d.CrossProduct(PointAt(u1, v) - PointAt(u0, v), PointAt(u, v1) - PointAt(u, v0));
            n.Unitize();
            return n;
        }
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            // Samples a 17 by 17 grid of parameters and then refines around the best sample over
            // 40 halving steps, instead of RhinoCommon's closest-point solver, so on curved
            // surfaces the result can differ from what RhinoCommon returns.
            const int n = 16;
            double bu = du.Mid, bv = dv.Mid, best = double.MaxValue, su = du.Length / n, sv = dv.Length / n;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double uu = du.T0 + su * i, vv = dv.T0 + sv * j, d = PointAt(uu, vv).DistanceToSquared(testPoint);
                    if (d < best) { best = d; bu = uu; bv = vv; }
                }
            for (int k = 0; k < 40; k++, su /= 2, sv /= 2)
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                    {
                        double uu = Math.Clamp(bu + su * i, du.Min, du.Max), vv = Math.Clamp(bv + sv * j, dv.Min, dv.Max);
                        var d = PointAt(uu, vv).DistanceToSquared(testPoint);
                        if (d < best) { best = d; bu = uu; bv = vv; }
                    }
            u = bu; v = bv;
            return true;
        }
        public bool IsPlanar() => IsPlanar(RhinoMath.SqrtEpsilon);
        public bool IsPlanar(double tolerance)
        {
            var pts = Facets().SelectMany(f => f).SelectMany(l => l).ToArray();
            if (pts.Length < 3) return false;
            var n = NormalAt(Domain(0).Mid, Domain(1).Mid);
            var pl = new Plane(pts[0], n);
            return pts.All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance);
        }
        /// <summary>
        /// IsCylinder, IsSphere, IsCone and IsTorus always return false in this stub, unlike
        /// RhinoCommon, which tests the surface's shape.
        /// </summary>
        public bool IsCylinder() => false;
        public bool IsSphere() => false;
        public bool IsCone() => false;
        public bool IsTorus() => false;
        /// <summary>
        /// Builds only a bilinear patch through the four domain corners, unlike RhinoCommon, which
        /// returns an exact NURBS form of the surface.
        /// </summary>
        public virtual NurbsSurface? ToNurbsSurface() =>
            new(2, 2, new[] { PointAt(Domain(0).T0, Domain(1).T0), PointAt(Domain(0).T1, Domain(1).T0), PointAt(Domain(0).T0, Domain(1).T1), PointAt(Domain(0).T1, Domain(1).T1) });
        public Brep? ToBrep() => Brep.CreateFromSurface(this);
        public override BoundingBox GetBoundingBox(bool accurate) => new(Facets().SelectMany(f => f).SelectMany(l => l));
    }

    public class PlaneSurface : Surface
    {
        internal Plane Frame;
        internal Interval X, Y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { Frame = plane; X = xExtents; Y = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? X : Y;
        public override Point3d PointAt(double u, double v) => Frame.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Frame.ZAxis;
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Frame.ClosestParameter(testPoint, out u, out v);
            u = Math.Clamp(u, X.Min, X.Max); v = Math.Clamp(v, Y.Min, Y.Max);
            return true;
        }
        public override bool Transform(Xf xform)
        {
            var o = xform * PointAt(X.T0, Y.T0);
            var px = xform * PointAt(X.T1, Y.T0);
            var py = xform * PointAt(X.T0, Y.T1);
            Frame = new Plane(o, px - o, py - o);
            X = new Interval(0, px.DistanceTo(o)); Y = new Interval(0, py.DistanceTo(o));
            return true;
        }
        internal override Point3d[][][] Facets() => new[] { new[] { new[] { PointAt(X.T0, Y.T0), PointAt(X.T1, Y.T0), PointAt(X.T1, Y.T1), PointAt(X.T0, Y.T1) } } };
    }

    public class ClippingPlaneSurface : PlaneSurface
    {
        public ClippingPlaneSurface(Plane plane) : base(plane, new Interval(-1, 1), new Interval(-1, 1)) { }
        public Plane Plane { get => Frame; set => Frame = value; }
        public override ObjectType ObjectType => ObjectType.ClipPlane;
    }

    public class NurbsSurface : Surface
    {
        internal int CountU, CountV;
        internal Point3d[] Grid;
        internal NurbsSurface(int countU, int countV, Point3d[] grid) { CountU = countU; CountV = countV; Grid = grid; }
        public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c, Point3d d) => new(2, 2, new[] { a, b, d, c });
        /// <summary>
        /// Fixed at 1 in both directions, whereas RhinoCommon reports the surface's actual degree;
        /// IsRational and IsPeriodic are likewise fixed to false.
        /// </summary>
        public int Degree(int direction) => 1;
        public bool IsRational => false;
        public bool IsPeriodic(int direction) => false;
        public NurbsSurfacePointList Points => new(this);
        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();
        Point3d G(int i, int j) => Grid[j * CountU + i];
        public override Interval Domain(int direction) => new(0, (direction == 0 ? CountU : CountV) - 1);
        public override Point3d PointAt(double u, double v)
        {
            int i = Math.Clamp((int)u, 0, CountU - 2), j = Math.Clamp((int)v, 0, CountV - 2);
            double s = Math.Clamp(u - i, 0, 1), t = Math.Clamp(v - j, 0, 1);
            var a = G(i, j) + (G(i + 1, j) - G(i, j)) * s;
            var b = G(i, j + 1) + (G(i + 1, j + 1) - G(i, j + 1)) * s;
            return a + (b - a) * t;
        }
        public override bool Transform(Xf xform) { for (int i = 0; i < Grid.Length; i++) Grid[i] = xform * Grid[i]; return true; }
        internal override Point3d[][][] Facets()
        {
            var f = new List<Point3d[][]>();
            for (int i = 0; i < CountU - 1; i++)
                for (int j = 0; j < CountV - 1; j++)
                {
                    f.Add(new[] { new[] { G(i, j), G(i + 1, j), G(i + 1, j + 1) } });
                    f.Add(new[] { new[] { G(i, j), G(i + 1, j + 1), G(i, j + 1) } });
                }
            return f.ToArray();
        }
    }

    public class Extrusion : Surface
    {
        internal Point3d[] Profile;
        internal Vector3d Path;
        internal bool Capped;
        internal Extrusion(Point3d[] profile, Vector3d path, bool cap) { Profile = profile; Path = path; Capped = cap; }
        public static Extrusion? Create(Curve planarCurve, double height, bool cap)
        {
            if (!planarCurve.TryGetPlane(out var plane) || height == 0) return null;
            return new Extrusion((Point3d[])planarCurve.P.Clone(), plane.ZAxis * height, cap && planarCurve.IsClosed);
        }
        public Point3d PathStart => Profile.Length > 0 ? Profile[0] : Point3d.Unset;
        public Point3d PathEnd => PathStart + Path;
        public Vector3d PathTangent { get { var t = Path; t.Unitize(); return t; } }
        public bool IsCappedAtBottom => Capped;
        public bool IsCappedAtTop => Capped;
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public override Interval Domain(int direction) => direction == 0 ? new Interval(0, Profile.Length - 1) : new Interval(0, Path.Length);
        public override Point3d PointAt(double u, double v) => new PolylineCurve(Profile).PointAt(u) + PathTangent * v;
        public override bool Transform(Xf xform)
        {
            var end = xform * PathEnd;
            for (int i = 0; i < Profile.Length; i++) Profile[i] = xform * Profile[i];
            Path = end - PathStart;
            return true;
        }
        internal override Point3d[][][] Facets()
        {
            var closed = Profile.Length > 3 && Profile[0] == Profile[^1];
            var ring = closed ? Profile[..^1] : Profile;
            if (closed && Poly.AreaVector(ring) * Path < 0) ring = Enumerable.Reverse(ring).ToArray();
            var faces = new List<Point3d[][]>();
            for (int i = 0; i < ring.Length - (closed ? 0 : 1); i++)
            {
                Point3d a = ring[i], b = ring[(i + 1) % ring.Length];
                faces.Add(new[] { new[] { a, b, b + Path, a + Path } });
            }
            if (closed && Capped)
            {
                faces.Add(new[] { Enumerable.Reverse(ring).ToArray() });
                faces.Add(new[] { ring.Select(p => p + Path).ToArray() });
            }
            return faces.ToArray();
        }
        public new Brep ToBrep() => new(Facets());
        public override NurbsSurface ToNurbsSurface() => new(Profile.Length, 2, Profile.Concat(Profile.Select(p => p + Path)).ToArray());
    }

    public class Brep : GeometryBase
    {
        internal Point3d[][][] F;
        internal Brep(Point3d[][][] faces)
        {
            // Holes are wound against their outer loop so signed areas subtract.
            foreach (var face in faces)
            {
                var n = Poly.AreaVector(face[0]);
                for (int k = 1; k < face.Length; k++)
                    if (Poly.AreaVector(face[k]) * n > 0) face[k] = Enumerable.Reverse(face[k]).ToArray();
            }
            F = faces;
        }
        public static Brep CreateFromBox(BoundingBox box) => CreateFromBox(box.GetCorners());
        public static Brep CreateFromBox(Box box) => CreateFromBox(box.GetCorners());
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners.ToArray();
            int[][] q = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            return new Brep(q.Select(f => new[] { f.Select(i => c[i]).ToArray() }).ToArray());
        }
        public static Brep? CreateFromSurface(Surface surface) => surface.Facets() is { Length: > 0 } f ? new Brep(f) : null;
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) =>
            inputLoop.IsClosed && inputLoop.IsPlanar(tolerance) ? new[] { new Brep(new[] { new[] { inputLoop.P[..^1] } }) } : Array.Empty<Brep>();

        public override ObjectType ObjectType => ObjectType.Brep;
        public override bool IsValid => F.Length > 0;
        public bool IsSolid => Poly.IsClosed(F);
        public bool IsManifold => Poly.Topology(F).edges.All(e => e.uses <= 2);
        public BrepFaceList Faces => new(this);
        public BrepEdgeList Edges => new(Poly.Topology(F));
        public BrepVertexList Vertices => new(Poly.Topology(F).vertices);
        public double GetArea() => AreaMassProperties.Compute(this)?.Area ?? 0;
        public double GetVolume() => VolumeMassProperties.Compute(this)?.Volume ?? 0;
        public Point3d ClosestPoint(Point3d testPoint) => Poly.Closest(F, testPoint);
        public override BoundingBox GetBoundingBox(bool accurate) => new(F.SelectMany(f => f).SelectMany(l => l));
        public override bool Transform(Xf xform)
        {
            foreach (var loop in F.SelectMany(f => f))
                for (int i = 0; i < loop.Length; i++) loop[i] = xform * loop[i];
            return true;
        }
        internal override Point3d[][][] Facets() => F;
    }

    public class BrepFace : Surface
    {
        readonly Point3d[][] _loops;
        internal BrepFace(Point3d[][] loops) { _loops = loops; }
        public BrepLoopList Loops => new(_loops.Length);
        public bool IsSurface
        {
            get
            {
                if (_loops.Length != 1 || _loops[0].Length != 4) return false;
                var l = _loops[0];
                for (int i = 0; i < 4; i++)
                {
                    Vector3d a = l[(i + 1) % 4] - l[i], b = l[(i + 3) % 4] - l[i];
                    if (Math.Abs(a * b) > RhinoMath.SqrtEpsilon * a.Length * b.Length) return false;
                }
                return true;
            }
        }
        public PlaneSurface UnderlyingSurface()
        {
            var pl = Poly.PlaneOf(_loops[0]);
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            foreach (var p in _loops[0])
            {
                pl.ClosestParameter(p, out var s, out var t);
                x0 = Math.Min(x0, s); x1 = Math.Max(x1, s); y0 = Math.Min(y0, t); y1 = Math.Max(y1, t);
            }
            return new PlaneSurface(pl, new Interval(x0, x1), new Interval(y0, y1));
        }
        public override Interval Domain(int direction) => UnderlyingSurface().Domain(direction);
        public override Point3d PointAt(double u, double v) => UnderlyingSurface().PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => UnderlyingSurface().NormalAt(u, v);
        public override NurbsSurface? ToNurbsSurface() => UnderlyingSurface().ToNurbsSurface();
        public override bool Transform(Xf xform) => false;
        internal override Point3d[][][] Facets() => new[] { _loops };
    }

    public class BrepVertex
    {
        public Point3d Location { get; }
        internal BrepVertex(Point3d location) { Location = location; }
    }

    public class BrepEdge
    {
        public Point3d PointAtStart { get; }
        public Point3d PointAtEnd { get; }
        public int FaceCount { get; }
        internal BrepEdge(Point3d a, Point3d b, int faces) { PointAtStart = a; PointAtEnd = b; FaceCount = faces; }
        public double GetLength() => PointAtStart.DistanceTo(PointAtEnd);
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3f> V = new();
        internal List<MeshFace> Fs = new();
        public MeshVertexList Vertices => new(this);
        public MeshFaceList Faces => new(this);
        public MeshVertexNormalList Normals => new();
        public override ObjectType ObjectType => ObjectType.Mesh;
        public override bool IsValid => Fs.Count > 0 && Fs.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < V.Count));
        public bool IsClosed => Poly.IsClosed(Facets());
        /// <summary>
        /// Does nothing and returns true, unlike RhinoCommon, which removes unreferenced vertices
        /// and faces and reindexes the mesh.
        /// </summary>
        public bool Compact() => true;
        public double Volume() => VolumeMassProperties.Compute(this)?.Volume ?? 0;
        public Point3d ClosestPoint(Point3d testPoint) => Poly.Closest(Facets(), testPoint);
        public override BoundingBox GetBoundingBox(bool accurate) => new(V.Select(p => new Point3d(p)));
        public override bool Transform(Xf xform)
        {
            for (int i = 0; i < V.Count; i++) { var p = xform * new Point3d(V[i]); V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            return true;
        }
        internal override Point3d[][][] Facets() => Fs.Select(f => new[]
        {
            (f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }).Select(i => new Point3d(V[i])).ToArray(),
        }).ToArray();
    }

    public struct Box
    {
        public Plane Plane;
        public Interval X, Y, Z;
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Box(BoundingBox bbox) : this(Plane.WorldXY, new(bbox.Min.X, bbox.Max.X), new(bbox.Min.Y, bbox.Max.Y), new(bbox.Min.Z, bbox.Max.Z)) { }
        public bool IsValid => Plane.IsValid && X.Length > 0 && Y.Length > 0 && Z.Length > 0;
        public double Volume => X.Length * Y.Length * Z.Length;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public Point3d[] GetCorners()
        {
            var p = Plane;
            return new[] { p.PointAt(X.T0, Y.T0, Z.T0), p.PointAt(X.T1, Y.T0, Z.T0), p.PointAt(X.T1, Y.T1, Z.T0), p.PointAt(X.T0, Y.T1, Z.T0),
                p.PointAt(X.T0, Y.T0, Z.T1), p.PointAt(X.T1, Y.T0, Z.T1), p.PointAt(X.T1, Y.T1, Z.T1), p.PointAt(X.T0, Y.T1, Z.T1) };
        }
        public BoundingBox BoundingBox => new(GetCorners());
        public Brep ToBrep() => Brep.CreateFromBox(this);
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _b;
        internal BrepFaceList(Brep b) { _b = b; }
        public int Count => _b.F.Length;
        public BrepFace this[int index] => new(_b.F[index]);
        public IEnumerator<BrepFace> GetEnumerator() => _b.F.Select(f => new BrepFace(f)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> _e;
        internal BrepEdgeList((List<Point3d> vertices, List<(int a, int b, int uses)> edges) t) { _e = t.edges.Select(e => new BrepEdge(t.vertices[e.a], t.vertices[e.b], e.uses)).ToList(); }
        public int Count => _e.Count;
        public BrepEdge this[int index] => _e[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _e.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly List<BrepVertex> _v;
        internal BrepVertexList(List<Point3d> v) { _v = v.Select(p => new BrepVertex(p)).ToList(); }
        public int Count => _v.Count;
        public BrepVertex this[int index] => _v[index];
        public IEnumerator<BrepVertex> GetEnumerator() => _v.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList
    {
        internal BrepLoopList(int count) { Count = count; }
        public int Count { get; }
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }
        public int Count => _m.V.Count;
        public Point3f this[int index] { get => _m.V[index]; set => _m.V[index] = value; }
        public int Add(float x, float y, float z) { _m.V.Add(new Point3f(x, y, z)); return _m.V.Count - 1; }
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
        public void AddVertices(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }
        public IEnumerator<Point3f> GetEnumerator() => _m.V.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }
        public int Count => _m.Fs.Count;
        public MeshFace this[int index] => _m.Fs[index];
        public int AddFace(MeshFace face) { _m.Fs.Add(face); return _m.Fs.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public IEnumerator<MeshFace> GetEnumerator() => _m.Fs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        /// <summary>
        /// Computes and stores nothing and returns true, unlike RhinoCommon, which fills the mesh's
        /// vertex normals.
        /// </summary>
        public bool ComputeNormals() => true;
    }

    public class NurbsCurvePointList
    {
        readonly NurbsCurve _c;
        internal NurbsCurvePointList(NurbsCurve c) { _c = c; }
        public int Count => _c.P.Length;
        public Point3d this[int index] => _c.P[index];
    }

    public class NurbsSurfacePointList
    {
        readonly NurbsSurface _s;
        internal NurbsSurfacePointList(NurbsSurface s) { _s = s; }
        public int CountU => _s.CountU;
        public int CountV => _s.CountV;
    }
}
