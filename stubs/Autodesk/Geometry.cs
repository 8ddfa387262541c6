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

        public double GetDistanceTo(Point2d other) => (other - this).Length;

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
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

        public static Vector2d operator /(Vector2d v, double d) => new Vector2d(v.X / d, v.Y / d);
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);

        /// <summary>The unsigned angle to another vector, from 0 to π.</summary>
        public double GetAngleTo(Vector2d other) => Math.Abs(Math.Atan2(X * other.Y - Y * other.X, X * other.X + Y * other.Y));
        /// <summary>The vector turned a quarter turn counter-clockwise: (−Y, X).</summary>
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public Vector2d GetNormal() => this / Length;
        public Vector2d Negate() => new Vector2d(-X, -Y);
        /// <summary>The vector turned counter-clockwise by angle radians.</summary>
        public Vector2d RotateBy(double angle) =>
            new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d other) => (other - this).Length;
        public Vector3d GetVectorTo(Point3d other) => other - this;

        public bool IsEqualTo(Point3d other) => DistanceTo(other) <= Tolerance.Global.EqualPoint;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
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

        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);

        public Vector3d GetNormal() => new Vector3d(X / Length, Y / Length, Z / Length);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        /// <summary>By the arbitrary axis rule: Z × v, or Y × v when v is near the Z axis.</summary>
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64
            ? new Vector3d(Z, 0, -X)
            : new Vector3d(-Y, X, 0);

    }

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
