// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry: plain vector math. Not the real API: only
// what the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        private Tolerance(double equalPoint) { EqualPoint = equalPoint; }

        public static Tolerance Global { get; } = new Tolerance(1e-10);
        public double EqualPoint { get; }
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public static Point2d Origin => new Point2d(0, 0);

        public double GetDistanceTo(Point2d other) => (other - this).Length;
        public Vector2d GetAsVector() => new Vector2d(X, Y);

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);

        public bool Equals(Point2d other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector2d XAxis => new Vector2d(1, 0);

        /// <summary>The angle from the X axis, counter-clockwise, in [0, 2π).</summary>
        public double Angle
        {
            get
            {
                double angle = Math.Atan2(Y, X);
                return angle < 0 ? angle + 2 * Math.PI : angle;
            }
        }

        public Vector2d GetNormal() => Length == 0 ? this : this / Length;
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public double DotProduct(Vector2d other) => X * other.X + Y * other.Y;

        public Vector2d RotateBy(double angle) =>
            new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));

        public static Vector2d operator /(Vector2d v, double d) => new Vector2d(v.X / d, v.Y / d);
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d v) => v.Negate();

        /// <summary>The unsigned angle to another vector, from 0 to π.</summary>
        public double GetAngleTo(Vector2d other) => Math.Abs(Math.Atan2(X * other.Y - Y * other.X, X * other.X + Y * other.Y));
        /// <summary>The vector turned a quarter turn counter-clockwise: (−Y, X).</summary>
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
    }

    public struct LineSegment2d
    {
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }

        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d other) => (other - this).Length;
        public Vector3d GetVectorTo(Point3d other) => other - this;

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public bool IsEqualTo(Point3d other) => DistanceTo(other) <= Tolerance.Global.EqualPoint;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public Vector3d GetNormal() => Length == 0 ? this : this * (1 / Length);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public double DotProduct(Vector3d other) => X * other.X + Y * other.Y + Z * other.Z;
        public Vector3d CrossProduct(Vector3d o) => new Vector3d(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>By the arbitrary axis rule: Z × v, or Y × v when v is near the Z axis.</summary>
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64
            ? new Vector3d(Z, 0, -X)
            : new Vector3d(-Y, X, 0);
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal.GetNormal(); }

        public Point3d Origin { get; }
        public Vector3d Normal { get; }
    }

    /// <summary>An affine transform: a 3×3 linear part and a translation.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m; // row-major 3×4

        private Matrix3d(double[] m) { _m = m; }

        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };


        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        /// <summary>Rotation by the angle (right-handed) about the axis through the centre.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0
            };
            return Displacement(center.GetAsVector()) * new Matrix3d(r) * Displacement(center.GetAsVector().Negate());
        }

        /// <summary>Projection onto the plane along the direction.</summary>
        public static Matrix3d Projection(Plane plane, Vector3d direction)
        {
            Vector3d n = plane.Normal, d = direction.GetNormal();
            double dn = d.DotProduct(n);
            double k = n.DotProduct(plane.Origin.GetAsVector());
            // p' = p - d (n·p - k) / (d·n)
            var r = new double[12];
            double[] dv = { d.X, d.Y, d.Z }, nv = { n.X, n.Y, n.Z };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) r[i * 4 + j] = (i == j ? 1 : 0) - dv[i] * nv[j] / dn;
                r[i * 4 + 3] = dv[i] * k / dn;
            }
            return new Matrix3d(r);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[12];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + (j == 3 ? x[i * 4 + 3] : 0);
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            double[] m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }
    }

    public class DoubleCollection : List<double> { }

    public class Int32Collection : List<int> { }

    public class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        public Point3dCollection() { }
        public Point3dCollection(IEnumerable<Point3d> points) { _points.AddRange(points); }

        public int Count => _points.Count;
        public Point3d this[int index] { get => _points[index]; set => _points[index] = value; }
        public int Add(Point3d point) { _points.Add(point); return _points.Count - 1; }

        public IEnumerator<Point3d> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
