// Stand-in for AutoCAD's lightweight polyline: the point of the polyline nearest a point and the
// distance along it to a point on it, over straight and arc segments. Not the real API: only what
// the add-in calls.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline
    {
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => Locate(givenPoint).Point;

        /// <summary>The length along the polyline from its start to the point, which must lie on it.</summary>
        public double GetDistAtPoint(Point3d point)
        {
            var (onCurve, distance) = Locate(point);
            if (Math.Abs(onCurve.X - point.X) + Math.Abs(onCurve.Y - point.Y) > 1e-6)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The point is not on the polyline.");
            return distance;
        }

        /// <summary>The nearest point of the polyline in plan, and its distance along the polyline.</summary>
        private (Point3d Point, double Distance) Locate(Point3d given)
        {
            Point2d best = _vertices[0].Point;
            double bestGap = double.MaxValue, bestDistance = 0, start = 0;
            foreach (var (a, b, bulge) in Segments())
            {
                Point2d point;
                double along, length;
                double chord = a.GetDistanceTo(b);
                if (bulge == 0 || chord == 0)
                {
                    double t = chord == 0 ? 0 : Math.Max(0, Math.Min(1, ((given.X - a.X) * (b.X - a.X) + (given.Y - a.Y) * (b.Y - a.Y)) / (chord * chord)));
                    point = new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                    along = chord * t;
                    length = chord;
                }
                else
                {
                    // The centre is on the chord's left for a positive (counter-clockwise) bulge.
                    double sweep = 4 * Math.Atan(bulge), radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                    double offset = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
                    double cx = (a.X + b.X) / 2 - (b.Y - a.Y) / chord * offset, cy = (a.Y + b.Y) / 2 + (b.X - a.X) / chord * offset;
                    double from = Math.Atan2(a.Y - cy, a.X - cx), turn = Math.Atan2(given.Y - cy, given.X - cx) - from;
                    // The angle from the start, measured in the arc's own direction.
                    turn = Math.Sign(sweep) * turn;
                    turn -= 2 * Math.PI * Math.Floor(turn / (2 * Math.PI));
                    if (turn > Math.Abs(sweep)) turn = turn - Math.Abs(sweep) < 2 * Math.PI - turn ? Math.Abs(sweep) : 0;
                    double angle = from + Math.Sign(sweep) * turn;
                    point = new Point2d(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
                    along = radius * turn;
                    length = radius * Math.Abs(sweep);
                }
                double gap = point.GetDistanceTo(new Point2d(given.X, given.Y));
                if (gap < bestGap) { bestGap = gap; best = point; bestDistance = start + along; }
                start += length;
            }
            return (new Point3d(best.X, best.Y, Elevation), bestDistance);
        }
    }
}
