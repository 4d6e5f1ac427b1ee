// Stand-in for the Rhino host's SDK (RhinoCommon): curves. Every curve is held as its vertex
// polyline (a degree-1 NURBS); arcs and free-form curves are not modelled.
using Rhino.DocObjects;
using Xf = Rhino.Geometry.Transform;

namespace Rhino.Geometry;

public struct Line
{
    public Point3d From, To;
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new(x0, y0, z0), new(x1, y1, z1)) { }
    public double Length => From.DistanceTo(To);
    public Vector3d Direction => To - From;
    public bool IsValid => From.IsValid && To.IsValid && From != To;
    public Point3d PointAt(double t) => From + Direction * t;
    public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment) => limitToFiniteSegment
        ? Poly.ClosestOnSegment(From, To, p, out _)
        : From + Direction * ((p - From) * Direction / Direction.SquareLength);
    public LineCurve ToNurbsCurve() => new(this);
}

public class Polyline : List<Point3d>
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
    public double Length => Enumerable.Range(1, Math.Max(Count - 1, 0)).Sum(i => this[i - 1].DistanceTo(this[i]));
    public bool IsClosed => Count > 3 && this[0] == this[^1];
    public bool IsValid => Count >= 2;
    public PolylineCurve ToPolylineCurve() => new(this);
    public NurbsCurve ToNurbsCurve() => new(this);
}

public class Curve : GeometryBase
{
    internal Point3d[] P = Array.Empty<Point3d>();
    internal Curve() { }
    internal Curve(IEnumerable<Point3d> points) { P = points.ToArray(); }

    public override ObjectType ObjectType => ObjectType.Curve;
    public override bool IsValid => P.Length >= 2 && GetLength() > 0;
    public Interval Domain => new(0, Math.Max(P.Length - 1, 0));
    public bool IsClosed => P.Length > 3 && P[0].DistanceTo(P[^1]) <= RhinoMath.ZeroTolerance;
    public Point3d PointAtStart => P.Length > 0 ? P[0] : Point3d.Unset;
    public Point3d PointAtEnd => P.Length > 0 ? P[^1] : Point3d.Unset;
    public Vector3d TangentAtStart => TangentAt(0);
    public Vector3d TangentAtEnd => TangentAt(P.Length - 1);
    public int SpanCount => Math.Max(P.Length - 1, 0);

    int Span(double t) => Math.Clamp((int)Math.Floor(t), 0, Math.Max(P.Length - 2, 0));
    public Point3d PointAt(double t)
    {
        if (P.Length < 2) return PointAtStart;
        var i = Span(t);
        return P[i] + (P[i + 1] - P[i]) * Math.Clamp(t - i, 0, 1);
    }
    public Vector3d TangentAt(double t)
    {
        if (P.Length < 2) return Vector3d.Unset;
        var i = Span(t);
        var v = P[i + 1] - P[i];
        v.Unitize();
        return v;
    }
    public double GetLength() { double l = 0; for (int i = 1; i < P.Length; i++) l += P[i - 1].DistanceTo(P[i]); return l; }
    public Point3d PointAtLength(double length)
    {
        for (int i = 1; i < P.Length; i++)
        {
            var s = P[i - 1].DistanceTo(P[i]);
            if (length <= s || i == P.Length - 1) return s > 0 ? P[i - 1] + (P[i] - P[i - 1]) * Math.Clamp(length / s, 0, 1) : P[i];
            length -= s;
        }
        return PointAtStart;
    }
    public Point3d PointAtNormalizedLength(double length) => PointAtLength(length * GetLength());
    public bool ClosestPoint(Point3d testPoint, out double t)
    {
        t = 0;
        if (P.Length == 0) return false;
        double best = double.MaxValue;
        for (int i = 0; i < P.Length - 1; i++)
        {
            var d = Poly.ClosestOnSegment(P[i], P[i + 1], testPoint, out var s).DistanceTo(testPoint);
            if (d < best) { best = d; t = i + s; }
        }
        return true;
    }

    public bool IsLinear() => IsLinear(RhinoMath.SqrtEpsilon);
    public bool IsLinear(double tolerance)
    {
        if (P.Length < 2 || P[0] == P[^1]) return false;
        var line = new Line(P[0], P[^1]);
        return P.All(p => line.ClosestPoint(p, false).DistanceTo(p) <= tolerance);
    }
    public bool IsPolyline() => P.Length >= 2;
    public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(P); return P.Length >= 2; }
    /// <summary>
    /// Always false here, since every curve is stored only as its vertex polyline, whereas
    /// RhinoCommon returns true when the curve is an arc, circle or ellipse (within tolerance for
    /// arc and circle).
    /// </summary>
    public bool IsArc() => false;
    public bool IsCircle() => false;
    public bool IsEllipse() => false;
    public bool IsPlanar() => TryGetPlane(out _);
    public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.SqrtEpsilon);
    public bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        if (P.Length < 2) return false;
        var n = Poly.AreaVector(P);
        if (n.Length <= RhinoMath.ZeroTolerance)
        {
            // Collinear points: any plane through the line; take the one closest to world XY.
            var d = P[^1] - P[0];
            if (d.IsZero && P.Length > 2) d = P[1] - P[0];
            if (d.IsZero) return false;
            var side = Math.Abs(d.Z) < 0.9 * d.Length ? Vector3d.CrossProduct(Vector3d.ZAxis, d) : Vector3d.XAxis;
            n = Vector3d.CrossProduct(d, side);
        }
        var pl = new Plane(P[0], n);
        if (P.Any(p => Math.Abs(pl.DistanceTo(p)) > tolerance)) return false;
        plane = pl;
        return true;
    }

    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
        if (!IsClosed) return PointContainment.Unset;
        var q = plane.ClosestPoint(testPoint);
        var flat = P.Select(plane.ClosestPoint).ToArray();
        for (int i = 0; i < flat.Length - 1; i++)
            if (Poly.ClosestOnSegment(flat[i], flat[i + 1], q, out _).DistanceTo(q) <= tolerance) return PointContainment.Coincident;
        return Poly.Inside(new[] { flat[..^1] }, plane, q) ? PointContainment.Inside : PointContainment.Outside;
    }

    public static Curve? ProjectToPlane(Curve curve, Plane plane)
    {
        if (curve.P.Length == 0 || !plane.IsValid) return null;
        var c = (Curve)curve.Duplicate();
        c.P = c.P.Select(plane.ClosestPoint).ToArray();
        return c;
    }

    public bool Reverse() { Array.Reverse(P); return true; }
    public Curve DuplicateCurve() => (Curve)Duplicate();
    public NurbsCurve? ToNurbsCurve() => P.Length >= 2 ? new NurbsCurve(P) : null;
    public override BoundingBox GetBoundingBox(bool accurate) => new(P);
    public override bool Transform(Xf xform) { for (int i = 0; i < P.Length; i++) P[i] = xform * P[i]; return true; }
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    public LineCurve(Line line) : this(line.From, line.To) { }
    public Line Line => new(P[0], P[^1]);
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    public int PointCount => P.Length;
    public Point3d Point(int index) => P[index];
    public Polyline ToPolyline() => new(P);
}

public class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> controlPoints) : base(controlPoints) { }
    /// <summary>
    /// Fixed at 1, whereas RhinoCommon reports the curve's actual degree; IsRational and IsPeriodic
    /// below are likewise fixed to false.
    /// </summary>
    public int Degree => 1;
    public bool IsRational => false;
    public bool IsPeriodic => false;
    public Collections.NurbsCurvePointList Points => new(this);
}
