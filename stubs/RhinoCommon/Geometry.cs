// Stand-in for Rhino's RhinoCommon (Rhino.Geometry value types, RhinoMath, UnitSystem):
// only the members the suite calls, computing for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    /// <summary>
    /// Point, vector, box, plane and polyline value types with unit conversion, all computed
    /// directly from coordinates. UnitScale divides the metres per unit of the source by those of
    /// the target, so Feet to Inches gives 0.3048 / 0.0254 = 12. Every Transform method here moves
    /// points through Transform.Apply and rebuilds any derived frame or box from the results.
    /// UnitSystem declares only a subset of RhinoCommon's members.
    /// </summary>
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5,
        Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, Decimeters = 12, Yards = 19,
    }

    public static class RhinoMath
    {
        internal const double UnsetValue = -1.23432101234321e+308;

        static double MetersPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Decimeters: return 0.1;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Kilometers: return 1000.0;
                case UnitSystem.Microinches: return 0.0254e-6;
                case UnitSystem.Mils: return 0.0254e-3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                default: return 0.0; // None: no scaling
            }
        }

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            double a = MetersPerUnit(from), b = MetersPerUnit(to);
            if (from == to || a == 0.0 || b == 0.0) return 1.0;
            return a / b;
        }
    }
}

namespace Rhino.Geometry
{
    [Serializable]
    public struct Point3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => X != RhinoMath.UnsetValue && Y != RhinoMath.UnsetValue && Z != RhinoMath.UnsetValue
            && !double.IsNaN(X + Y + Z) && !double.IsInfinity(X + Y + Z);

        public void Transform(Transform xform) { this = xform.Apply(this); }
        public double DistanceToSquared(Point3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    [Serializable]
    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new IndexOutOfRangeException();
            set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new IndexOutOfRangeException(); }
        }

        public bool Unitize()
        {
            var l = Length;
            if (l <= 0 || double.IsNaN(l) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public bool EpsilonEquals(Vector3d other, double epsilon)
            => Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        internal static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    [Serializable]
    public struct Point3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    [Serializable]
    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Unitize()
        {
            var l = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (l <= 0 || double.IsNaN(l) || double.IsInfinity(l)) return false;
            X = (float)(X / l); Y = (float)(Y / l); Z = (float)(Z / l);
            return true;
        }
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    [Serializable]
    public struct Point2f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public Point2f(float x, float y) { X = x; Y = y; }
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    /// <summary>An orthonormal frame.</summary>
    [Serializable]
    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        /// <summary>Frame through origin with X along xDirection and Y in the plane of both directions.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var y = yDirection - x * (yDirection * x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        internal Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>Moves the frame; the images of the axes are re-orthonormalised (Gram-Schmidt).</summary>
        public bool Transform(Transform xform)
        {
            var o = xform.Apply(Origin);
            var x = xform.Apply(Origin + XAxis) - o;
            var y = xform.Apply(Origin + YAxis) - o;
            if (!x.Unitize()) return false;
            y = y - x * (y * x);
            if (!y.Unitize()) return false;
            Origin = o; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
            return true;
        }
    }

    [Serializable]
    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
        { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }
        /// <summary>Both ends valid and apart.</summary>
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public bool Transform(Transform xform) { From = xform.Apply(From); To = xform.Apply(To); return true; }
        public override string ToString() => $"{From} -> {To}";
    }

    [Serializable]
    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        { Min = new Point3d(minX, minY, minZ); Max = new Point3d(maxX, maxY, maxZ); }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = Point3d.Unset; Max = Point3d.Unset;
            bool any = false;
            double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
            foreach (var p in points ?? Enumerable.Empty<Point3d>())
            {
                if (!any) { x0 = x1 = p.X; y0 = y1 = p.Y; z0 = z1 = p.Z; any = true; continue; }
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            if (any) { Min = new Point3d(x0, y0, z0); Max = new Point3d(x1, y1, z1); }
        }

        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        /// <summary>
        /// Corner i takes Max on each axis whose bit is set (bit 0 x, bit 1 y, bit 2 z), so index 2
        /// is (Min.X, Max.Y, Min.Z). RhinoCommon's GetCorners instead runs counter-clockwise round
        /// the bottom face and then the top face.
        /// </summary>
        internal Point3d[] GetCorners()
        {
            var r = new Point3d[8];
            for (int i = 0; i < 8; i++)
                r[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            return r;
        }

        /// <summary>Box around the eight transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(xform.Apply));
            return true;
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            this = new BoundingBox(new[] { Min, Max, other.Min, other.Max });
        }

        public override string ToString() => $"{Min} to {Max}";
    }

    [Serializable]
    public struct Quaternion
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }
        public Quaternion(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }

        /// <summary>Angle (radians) and unit axis of the rotation this quaternion describes; false for a zero quaternion.</summary>
        public bool GetRotation(out double angle, out Vector3d axis)
        {
            var len = Math.Sqrt(A * A + B * B + C * C + D * D);
            angle = 0; axis = Vector3d.ZAxis;
            if (len <= 1e-12 || double.IsNaN(len)) return false;
            double a = A / len, b = B / len, c = C / len, d = D / len;
            var s = Math.Sqrt(b * b + c * c + d * d);
            if (s <= 1e-12) return true; // identity rotation
            angle = 2.0 * Math.Atan2(s, a);
            axis = new Vector3d(b / s, c / s, d / s);
            return true;
        }
    }

    /// <summary>A rectangle kept as its four corners (so any affine transform stays exact).</summary>
    [Serializable]
    public struct Rectangle3d
    {
        Point3d c0, c1, c2, c3;

        public Rectangle3d(Plane plane, double width, double height)
        {
            c0 = plane.PointAt(0, 0); c1 = plane.PointAt(width, 0);
            c2 = plane.PointAt(width, height); c3 = plane.PointAt(0, height);
        }

        public bool Transform(Transform xform)
        {
            c0 = xform.Apply(c0); c1 = xform.Apply(c1); c2 = xform.Apply(c2); c3 = xform.Apply(c3);
            return true;
        }

        public BoundingBox BoundingBox => new BoundingBox(new[] { c0, c1, c2, c3 });
        public Polyline ToPolyline() => new Polyline(new[] { c0, c1, c2, c3, c0 });
    }

    [Serializable]
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        internal bool IsClosed => Count > 2 && this[0] == this[Count - 1];
        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform.Apply(this[i]);
            return true;
        }
    }
}

namespace Rhino.Geometry
{
    [Serializable]
    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Length => T1 - T0;
    }
}
