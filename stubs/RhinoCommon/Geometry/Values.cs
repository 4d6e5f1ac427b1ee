// Stand-in for the Rhino host's SDK (RhinoCommon): value types with real math.
namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>
{
    public double X, Y, Z;
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
    public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
    public Point3d(Point3d p) : this(p.X, p.Y, p.Z) { }
    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double DistanceTo(Point3d o) => (this - o).Length;
    public double DistanceToSquared(Point3d o) => (this - o).SquareLength;
    public void Transform(Transform x) => this = x * this;
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
    public static Point3d operator *(double t, Point3d a) => a * t;
    public static Point3d operator /(Point3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
    public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
    public bool Equals(Point3d o) => this == o;
    public override bool Equals(object? o) => o is Point3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point3f
{
    public float X, Y, Z;
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point2d
{
    public double X, Y;
    public Point2d(double x, double y) { X = x; Y = y; }
    public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}

public struct Vector3d : IEquatable<Vector3d>
{
    public double X, Y, Z;
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public double SquareLength => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(SquareLength);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool Unitize()
    {
        var l = Length;
        if (l <= 0 || !IsValid) return false;
        X /= l; Y /= l; Z /= l;
        return true;
    }
    public void Transform(Transform x) => this = new Vector3d(x.M00 * X + x.M01 * Y + x.M02 * Z, x.M10 * X + x.M11 * Y + x.M12 * Z, x.M20 * X + x.M21 * Y + x.M22 * Z);
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
        return Math.Acos(Math.Clamp(a * b, -1, 1));
    }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
    public static Vector3d operator *(double t, Vector3d a) => a * t;
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public bool Equals(Vector3d o) => this == o;
    public override bool Equals(object? o) => o is Vector3d v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Interval
{
    public double T0, T1;
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double Mid => (T0 + T1) / 2;
    public double Length => T1 - T0;
    public double Min => Math.Min(T0, T1);
    public double Max => Math.Max(T0, T1);
    public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
    public bool IncludesParameter(double t) => t >= Min && t <= Max;
    public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
}

public struct Plane
{
    public Point3d Origin;
    public Vector3d XAxis, YAxis, ZAxis;
    public Plane(Point3d origin, Vector3d normal)
    {
        normal.Unitize();
        var x = Math.Abs(normal.Z) > 0.9 ? new Vector3d(normal.Z, 0, -normal.X) : new Vector3d(-normal.Y, normal.X, 0);
        x.Unitize();
        Origin = origin; ZAxis = normal; XAxis = x; YAxis = Vector3d.CrossProduct(normal, x);
    }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var z = Vector3d.CrossProduct(xDirection, yDirection);
        z.Unitize(); xDirection.Unitize();
        Origin = origin; XAxis = xDirection; ZAxis = z; YAxis = Vector3d.CrossProduct(z, xDirection);
    }
    public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
    public static Plane WorldXY => new() { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
    public static Plane WorldYZ => new() { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
    public static Plane WorldZX => new() { Origin = Point3d.Origin, XAxis = Vector3d.ZAxis, YAxis = Vector3d.XAxis, ZAxis = Vector3d.YAxis };
    public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
    public Vector3d Normal => ZAxis;
    public bool IsValid => Origin.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6;
    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
    public bool ClosestParameter(Point3d p, out double s, out double t)
    {
        var d = p - Origin;
        s = d * XAxis; t = d * YAxis;
        return IsValid;
    }
    public Point3d ClosestPoint(Point3d p) => ClosestParameter(p, out var s, out var t) ? PointAt(s, t) : Point3d.Unset;
    public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
    /// <summary>
    /// Always returns true here, whatever the transform, whereas RhinoCommon returns false when the
    /// plane cannot be transformed.
    /// </summary>
    public bool Transform(Transform x)
    {
        var o = x * Origin;
        var px = x * (Origin + XAxis); var py = x * (Origin + YAxis);
        this = new Plane(o, px - o, py - o);
        return true;
    }
    public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
}

public struct Transform
{
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
    public Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }
    public static Transform Identity => new(1);
    public static Transform ZeroTransformation => new(0);
    public bool IsIdentity => this == Identity;
    public double this[int r, int c]
    {
        get => r switch { 0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 }, 1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 }, 2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 }, _ => c switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 } };
        set
        {
            switch (r * 4 + c)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
            }
        }
    }
    public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
    public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t; }
    public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), factor, factor, factor);
    public static Transform Scale(Plane plane, double xScale, double yScale, double zScale)
    {
        var s = Identity; s.M00 = xScale; s.M11 = yScale; s.M22 = zScale;
        var toWorld = PlaneToWorld(plane);
        toWorld.TryGetInverse(out var toPlane);
        return toWorld * s * toPlane;
    }
    public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
    {
        axis.Unitize();
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
        var r = Identity;
        r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
        r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
        r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
        return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
    }
    public static Transform PlaneToPlane(Plane from, Plane to)
    {
        PlaneToWorld(from).TryGetInverse(out var inv);
        return PlaneToWorld(to) * inv;
    }
    static Transform PlaneToWorld(Plane p)
    {
        var t = Identity;
        t.M00 = p.XAxis.X; t.M10 = p.XAxis.Y; t.M20 = p.XAxis.Z;
        t.M01 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M21 = p.YAxis.Z;
        t.M02 = p.ZAxis.X; t.M12 = p.ZAxis.Y; t.M22 = p.ZAxis.Z;
        t.M03 = p.Origin.X; t.M13 = p.Origin.Y; t.M23 = p.Origin.Z;
        return t;
    }
    public bool TryGetInverse(out Transform inverse)
    {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
        inverse = ZeroTransformation;
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-14) return false;
            for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
            var d = a[c, c];
            for (int k = 0; k < 8; k++) a[c, k] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c) { var f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverse[r, c] = a[r, c + 4];
        return true;
    }
    public static Transform operator *(Transform a, Transform b)
    {
        var m = ZeroTransformation;
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { double s = 0; for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c]; m[r, c] = s; }
        return m;
    }
    public static Point3d operator *(Transform m, Point3d p)
    {
        var w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
        if (w == 0) w = 1;
        return new((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w, (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w, (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
    }
    public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
    public static bool operator !=(Transform a, Transform b) => !(a == b);
    public override bool Equals(object? o) => o is Transform t && this == t;
    public override int GetHashCode() => HashCode.Combine(M00, M11, M22, M03, M13, M23);
}

public struct BoundingBox
{
    public Point3d Min, Max;
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new(minX, minY, minZ), new(maxX, maxY, maxZ)) { }
    public BoundingBox(IEnumerable<Point3d> points) : this() { this = Empty; foreach (var p in points) Union(p); }
    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => (Min + Max) / 2;
    public Vector3d Diagonal => Max - Min;
    public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
    public void Union(Point3d p)
    {
        if (!p.IsValid) return;
        if (!IsValid) { Min = Max = p; return; }
        Min = new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }
    public void Union(BoundingBox b) { if (b.IsValid) { Union(b.Min); Union(b.Max); } }
    public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
    public void Inflate(double amount) => Inflate(amount, amount, amount);
    public void Inflate(double x, double y, double z) { if (!IsValid) return; Min -= new Vector3d(x, y, z); Max += new Vector3d(x, y, z); }
    public bool Contains(Point3d p) => Contains(p, false);
    public bool Contains(Point3d p, bool strict) => IsValid && p.IsValid && (strict
        ? p.X > Min.X && p.Y > Min.Y && p.Z > Min.Z && p.X < Max.X && p.Y < Max.Y && p.Z < Max.Z
        : p.X >= Min.X && p.Y >= Min.Y && p.Z >= Min.Z && p.X <= Max.X && p.Y <= Max.Y && p.Z <= Max.Z);
    public bool Contains(BoundingBox b) => Contains(b.Min) && Contains(b.Max);
    public Point3d ClosestPoint(Point3d p) => new(Math.Clamp(p.X, Min.X, Max.X), Math.Clamp(p.Y, Min.Y, Max.Y), Math.Clamp(p.Z, Min.Z, Max.Z));
    public Point3d[] GetCorners() => IsValid ? new[]
    {
        Min, new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
        new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), Max, new(Min.X, Max.Y, Max.Z),
    } : Array.Empty<Point3d>();
    public bool Transform(Transform x) { this = new BoundingBox(GetCorners().Select(c => x * c)); return IsValid; }
    public Brep? ToBrep() => IsValid ? Brep.CreateFromBox(this) : null;
    public override string ToString() => $"{Min} - {Max}";
}
