// Stand-in for AutoCAD's curve queries (points, parameters and distances along a curve, tangents,
// closest point, intersection) and the line entity: computed over the curve's straight and arc
// segments. Not the real API: only what the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect
    {
        OnBothOperands = 0
    }

    public enum SegmentType
    {
        Line = 0,
        Arc = 1
    }

    public class DBObjectCollection : IEnumerable<DBObject>
    {
        private readonly List<DBObject> _objects = new List<DBObject>();

        public int Count => _objects.Count;
        public DBObject this[int index] => _objects[index];
        public int Add(DBObject obj) { _objects.Add(obj); return _objects.Count - 1; }

        public IEnumerator<DBObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// One piece of a curve, its parameter running over [0, ParamLength]: a straight segment, or,
    /// when Bulge is not 0, an arc in plan (Bulge = tan of a quarter of its angle, positive
    /// counter-clockwise) whose Z varies linearly.
    /// </summary>
    internal struct CurveSegment
    {
        internal CurveSegment(Point3d start, Point3d end, double bulge, double paramLength = 1)
        {
            Start = start; End = end; Bulge = bulge; ParamLength = paramLength;
        }

        internal Point3d Start { get; }
        internal Point3d End { get; }
        internal double Bulge { get; }
        internal double ParamLength { get; }

        internal bool IsArc => Bulge != 0 && Chord > 0;
        private double Chord => Math.Sqrt(Sq(End.X - Start.X) + Sq(End.Y - Start.Y));
        internal double Angle => 4 * Math.Atan(Bulge);
        internal double Radius => Chord / 2 / Math.Abs(Math.Sin(Angle / 2));

        internal Point2d Center
        {
            get
            {
                double dx = End.X - Start.X, dy = End.Y - Start.Y, toCenter = Chord / 2 / Math.Tan(Angle / 2) / Chord;
                return new Point2d((Start.X + End.X) / 2 - dy * toCenter, (Start.Y + End.Y) / 2 + dx * toCenter);
            }
        }

        private double StartAngle => Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);

        internal double Length => IsArc ? Radius * Math.Abs(Angle) : Start.DistanceTo(End);

        /// <summary>The point at the fraction t (0 to 1) of the segment.</summary>
        internal Point3d PointAt(double t)
        {
            if (!IsArc) return Start + (End - Start) * t;
            double angle = StartAngle + Angle * t;
            return new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Start.Z + (End.Z - Start.Z) * t);
        }

        /// <summary>The derivative of the point by the segment's own parameter.</summary>
        internal Vector3d DerivativeAt(double t)
        {
            if (!IsArc) return (End - Start) / ParamLength;
            double angle = StartAngle + Angle * t, speed = Radius * Angle;
            return new Vector3d(-Math.Sin(angle) * speed, Math.Cos(angle) * speed, End.Z - Start.Z) / ParamLength;
        }

        /// <summary>The fraction (0 to 1) of the segment's point nearest to the point.</summary>
        internal double ClosestFraction(Point3d point)
        {
            if (!IsArc)
            {
                Vector3d along = End - Start;
                double squared = along.DotProduct(along);
                return squared == 0 ? 0 : Math.Max(0, Math.Min(1, (point - Start).DotProduct(along) / squared));
            }
            double swept = Math.Atan2(point.Y - Center.Y, point.X - Center.X) - StartAngle;
            if (Angle < 0) swept = -swept;
            swept = ((swept % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
            double t = swept / Math.Abs(Angle);
            if (t <= 1) return t;
            return point.DistanceTo(Start) <= point.DistanceTo(End) ? 0 : 1;
        }

        /// <summary>The fractions along this segment where it meets the other, in plan.</summary>
        internal IEnumerable<double> Crossings(CurveSegment other)
        {
            var found = new List<double>();
            if (!IsArc && !other.IsArc)
            {
                double dx = End.X - Start.X, dy = End.Y - Start.Y, ex = other.End.X - other.Start.X, ey = other.End.Y - other.Start.Y;
                double cross = dx * ey - dy * ex;
                if (Math.Abs(cross) < 1e-12) return found;
                double fx = other.Start.X - Start.X, fy = other.Start.Y - Start.Y;
                double t = (fx * ey - fy * ex) / cross, s = (fx * dy - fy * dx) / cross;
                if (Within(t) && Within(s)) found.Add(t);
                return found;
            }
            if (!IsArc)
            {
                // The line's points at distance Radius from the arc's centre, kept where the arc holds them.
                double dx = End.X - Start.X, dy = End.Y - Start.Y, fx = Start.X - other.Center.X, fy = Start.Y - other.Center.Y;
                double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - Sq(other.Radius);
                double discriminant = b * b - 4 * a * c;
                if (discriminant < 0) return found;
                foreach (double t in new[] { (-b - Math.Sqrt(discriminant)) / (2 * a), (-b + Math.Sqrt(discriminant)) / (2 * a) }.Distinct())
                    if (Within(t) && other.Holds(PointAt(t))) found.Add(t);
                return found;
            }
            // An arc against a line or an arc: the points where the two circles meet.
            Point2d center = Center, otherCenter = other.IsArc ? other.Center : default;
            var points = new List<Point3d>();
            if (!other.IsArc)
                points.AddRange(other.Crossings(this).Select(other.PointAt));
            else
            {
                double d = center.GetDistanceTo(otherCenter);
                if (d == 0 || d > Radius + other.Radius || d < Math.Abs(Radius - other.Radius)) return found;
                double along = (Sq(d) - Sq(other.Radius) + Sq(Radius)) / (2 * d), h = Math.Sqrt(Math.Max(0, Sq(Radius) - Sq(along)));
                Vector2d u = (otherCenter - center) / d;
                Point2d foot = center + u * along;
                foreach (Point2d p in new[] { foot + u.GetPerpendicularVector() * h, foot + u.GetPerpendicularVector() * -h }.Distinct())
                    if (other.Holds(new Point3d(p.X, p.Y, 0))) points.Add(new Point3d(p.X, p.Y, 0));
            }
            foreach (Point3d point in points)
                if (Holds(point)) found.Add(ClosestFraction(point));
            return found;
        }

        /// <summary>Whether this arc's span holds the point (taken to lie on its circle).</summary>
        private bool Holds(Point3d point)
        {
            Point3d nearest = PointAt(ClosestFraction(point));
            return Math.Abs(nearest.X - point.X) + Math.Abs(nearest.Y - point.Y) < 1e-7;
        }

        private static bool Within(double t) => t >= -1e-12 && t <= 1 + 1e-12;
        private static double Sq(double x) => x * x;
    }

    public abstract partial class Curve
    {
        /// <summary>The curve as segments, in order; the parameter runs along them.</summary>
        internal virtual List<CurveSegment> Pieces() =>
            throw new Runtime.Exception(ErrorStatus.InvalidInput, GetType().Name + " has no curve geometry here.");

        public double StartParam => 0;
        public double EndParam => Pieces().Sum(s => s.ParamLength);

        /// <summary>The segment holding the parameter and the fraction of it there.</summary>
        private (CurveSegment Segment, double Fraction, double DistanceBefore) Locate(double param)
        {
            List<CurveSegment> pieces = Pieces();
            if (pieces.Count == 0 || param < -1e-9 || param > EndParam + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Parameter off the curve.");
            double before = 0;
            for (int i = 0; ; i++)
            {
                // A vertex's parameter belongs to the segment it starts, the end parameter to the last one.
                if (param < pieces[i].ParamLength || i == pieces.Count - 1)
                    return (pieces[i], Math.Max(0, Math.Min(1, param / pieces[i].ParamLength)), before);
                param -= pieces[i].ParamLength;
                before += pieces[i].Length;
            }
        }

        internal Point3d PointAtParameter(double param)
        {
            var (segment, fraction, _) = Locate(param);
            return segment.PointAt(fraction);
        }

        public double GetDistanceAtParameter(double param)
        {
            var (segment, fraction, before) = Locate(param);
            return before + segment.Length * fraction;
        }

        public double GetParameterAtDistance(double distance)
        {
            List<CurveSegment> pieces = Pieces();
            if (distance < -1e-9 || distance > pieces.Sum(s => s.Length) + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Distance off the curve.");
            double param = 0;
            foreach (CurveSegment segment in pieces)
            {
                if (distance <= segment.Length) return param + (segment.Length == 0 ? 0 : distance / segment.Length) * segment.ParamLength;
                distance -= segment.Length;
                param += segment.ParamLength;
            }
            return param;
        }

        public Point3d GetPointAtDist(double distance) => PointAtParameter(GetParameterAtDistance(distance));

        public Vector3d GetFirstDerivative(double param)
        {
            var (segment, fraction, _) = Locate(param);
            return segment.DerivativeAt(fraction);
        }

        /// <summary>The curve's point nearest to the point (the curve is not extended).</summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) =>
            Pieces().Select(s => s.PointAt(s.ClosestFraction(point))).OrderBy(p => p.DistanceTo(point)).First();

        /// <summary>The parameter of a point on the curve; a point off it is refused, as AutoCAD does.</summary>
        public double GetParameterAtPoint(Point3d point)
        {
            double param = 0, best = double.MaxValue, bestParam = 0;
            foreach (CurveSegment segment in Pieces())
            {
                double fraction = segment.ClosestFraction(point), gap = segment.PointAt(fraction).DistanceTo(point);
                if (gap < best) { best = gap; bestParam = param + fraction * segment.ParamLength; }
                param += segment.ParamLength;
            }
            if (best > 1e-8) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the curve.");
            return bestParam;
        }

        /// <summary>Offsets to the right of the curve's direction for a positive distance; only polylines offset here.</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) =>
            throw new Runtime.Exception(ErrorStatus.InvalidInput, GetType().Name + " does not offset here.");

        /// <summary>Adds the points where the two curves meet in plan, in order along this curve.</summary>
        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!(entity is Curve other)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Only curves intersect here.");
            foreach (CurveSegment segment in Pieces())
                foreach (double t in other.Pieces().SelectMany(segment.Crossings).Distinct().OrderBy(t => t))
                    points.Add(segment.PointAt(t));
        }
    }

    public class Line : Curve
    {
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public override double Length => StartPoint.DistanceTo(EndPoint);
        public override double Area => 0;

        /// <summary>A line's parameter is the distance from its start.</summary>
        internal override List<CurveSegment> Pieces() => new List<CurveSegment> { new CurveSegment(StartPoint, EndPoint, 0, Length) };

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { StartPoint, EndPoint };
    }
}
