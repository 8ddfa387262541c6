// Stand-in geometry behind AutoCAD's curves: one straight or circular piece in plan (a polyline
// segment with its bulge; Z runs linearly from start to end). The curve operations (points and
// distances, closest point, offset, split, intersection) are worked out on these pieces. Not the
// real API.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed class CurveSegment
    {
        private const double Eps = 1e-9;

        internal CurveSegment(Point3d start, Point3d end, double bulge = 0)
        {
            Start = start;
            End = end;
            Bulge = bulge;
        }

        internal Point3d Start { get; }
        internal Point3d End { get; }
        internal double Bulge { get; }

        private double Chord => Plan(Start).GetDistanceTo(Plan(End));
        internal bool IsArc => Math.Abs(Bulge) > Eps && Chord > Eps;
        /// <summary>Signed included angle, counter-clockwise positive.</summary>
        internal double Sweep => 4 * Math.Atan(Bulge);
        internal double Radius => Chord / (2 * Math.Sin(Math.Abs(Sweep) / 2));

        internal Point2d Center
        {
            get
            {
                Point2d a = Plan(Start), b = Plan(End);
                Vector2d chord = b - a;
                var left = new Vector2d(-chord.Y, chord.X) / chord.Length;
                double h = chord.Length / 2 * (1 - Bulge * Bulge) / (2 * Bulge);
                return a + chord * 0.5 + left * h;
            }
        }

        internal double StartAngle => (Plan(Start) - Center).Angle;

        internal double Length => IsArc ? Radius * Math.Abs(Sweep) : Start.DistanceTo(End);

        internal static Point2d Plan(Point3d p) => new Point2d(p.X, p.Y);

        /// <summary>The point at a fraction of the piece's length.</summary>
        internal Point3d At(double f)
        {
            double z = Start.Z + (End.Z - Start.Z) * f;
            if (!IsArc) return new Point3d(Start.X + (End.X - Start.X) * f, Start.Y + (End.Y - Start.Y) * f, z);
            double angle = StartAngle + Sweep * f;
            Point2d c = Center;
            return new Point3d(c.X + Radius * Math.Cos(angle), c.Y + Radius * Math.Sin(angle), z);
        }

        /// <summary>The unit direction of travel at a fraction of the length.</summary>
        internal Vector3d Direction(double f)
        {
            if (!IsArc) return (End - Start).GetNormal();
            double angle = StartAngle + Sweep * f;
            double sign = Math.Sign(Sweep);
            return new Vector3d(-Math.Sin(angle) * sign, Math.Cos(angle) * sign, 0);
        }

        /// <summary>The fraction of the closest point; with extend a straight piece runs on past its ends.</summary>
        internal double ClosestFraction(Point3d p, bool extend = false)
        {
            if (!IsArc)
            {
                Vector2d d = Plan(End) - Plan(Start);
                double lengthSquared = d.DotProduct(d);
                if (lengthSquared < Eps) return 0;
                double t = (Plan(p) - Plan(Start)).DotProduct(d) / lengthSquared;
                return extend ? t : Math.Max(0, Math.Min(1, t));
            }
            double sweep = Sweep;
            double rel = ((Plan(p) - Center).Angle - StartAngle) * Math.Sign(sweep);
            rel = ((rel % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
            double span = Math.Abs(sweep);
            if (rel <= span) return rel / span;
            // Outside the arc: the nearer end.
            return Plan(p).GetDistanceTo(Plan(Start)) <= Plan(p).GetDistanceTo(Plan(End)) ? 0 : 1;
        }

        internal CurveSegment Part(double f0, double f1) =>
            new CurveSegment(At(f0), At(f1), IsArc ? Math.Tan(Sweep * (f1 - f0) / 4) : 0);

        /// <summary>The piece moved sideways by the distance, positive to the right of travel; null when it vanishes.</summary>
        internal CurveSegment Offset(double distance)
        {
            if (!IsArc)
            {
                Vector3d d = (End - Start).GetNormal();
                var right = new Vector3d(d.Y, -d.X, 0) * distance;
                return new CurveSegment(Start + right, End + right);
            }
            // The right of a counter-clockwise arc is its outside.
            double radius = Radius + (Sweep > 0 ? distance : -distance);
            if (radius <= Eps) return null;
            Point2d c = Center;
            double k = radius / Radius;
            Point3d Scale(Point3d p) => new Point3d(c.X + (p.X - c.X) * k, c.Y + (p.Y - c.Y) * k, p.Z);
            return new CurveSegment(Scale(Start), Scale(End), Bulge);
        }

        internal CurveSegment Transformed(Matrix3d m)
        {
            Point3d s = m.Apply(Start), e = m.Apply(End);
            // A mirror turns the arc the other way.
            Vector3d z = m.Apply(new Vector3d(1, 0, 0)).CrossProduct(m.Apply(new Vector3d(0, 1, 0)));
            return new CurveSegment(s, e, z.Z < 0 ? -Bulge : Bulge);
        }

        /// <summary>Where the two pieces cross in plan; with extend each is taken as its whole line or circle.</summary>
        internal IEnumerable<Point3d> Intersections(CurveSegment other, bool extendThis = false, bool extendOther = false)
        {
            foreach (Point2d p in SupportIntersections(other))
            {
                var p3 = new Point3d(p.X, p.Y, 0);
                if ((extendThis || Contains(p3)) && (extendOther || other.Contains(p3)))
                {
                    double f = ClosestFraction(p3, true);
                    yield return new Point3d(p.X, p.Y, Start.Z + (End.Z - Start.Z) * f);
                }
            }
        }

        private bool Contains(Point3d p)
        {
            double f = ClosestFraction(p, false);
            return Plan(At(f)).GetDistanceTo(Plan(p)) < 1e-7;
        }

        private IEnumerable<Point2d> SupportIntersections(CurveSegment other)
        {
            if (!IsArc && !other.IsArc)
            {
                Point2d p = Plan(Start), q = Plan(other.Start);
                Vector2d r = Plan(End) - p, s = Plan(other.End) - q;
                double cross = r.X * s.Y - r.Y * s.X;
                if (Math.Abs(cross) < Eps * r.Length * s.Length) yield break;
                double t = ((q.X - p.X) * s.Y - (q.Y - p.Y) * s.X) / cross;
                yield return p + r * t;
            }
            else if (IsArc && other.IsArc)
            {
                Point2d c0 = Center, c1 = other.Center;
                double r0 = Radius, r1 = other.Radius, d = c0.GetDistanceTo(c1);
                if (d < Eps || d > r0 + r1 + Eps || d < Math.Abs(r0 - r1) - Eps) yield break;
                double a = (r0 * r0 - r1 * r1 + d * d) / (2 * d);
                double h = Math.Sqrt(Math.Max(0, r0 * r0 - a * a));
                Vector2d u = (c1 - c0) / d;
                Point2d m = c0 + u * a;
                yield return m + new Vector2d(-u.Y, u.X) * h;
                if (h > Eps) yield return m - new Vector2d(-u.Y, u.X) * h;
            }
            else
            {
                CurveSegment line = IsArc ? other : this, arc = IsArc ? this : other;
                Point2d p = Plan(line.Start), c = arc.Center;
                Vector2d d = (Plan(line.End) - p).GetNormal();
                Vector2d f = p - c;
                double b = f.DotProduct(d), disc = b * b - (f.DotProduct(f) - arc.Radius * arc.Radius);
                if (disc < -Eps) yield break;
                double root = Math.Sqrt(Math.Max(0, disc));
                yield return p + d * (-b - root);
                if (root > Eps) yield return p + d * (-b + root);
            }
        }
    }
}
