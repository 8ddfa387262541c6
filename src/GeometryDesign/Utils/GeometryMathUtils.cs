using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace GeometryDesign.Utils
{
    public static class GeometryMathUtils
    {
        /// <summary>
        /// Points of the arc of the given radius tangent to the legs corner→a and corner→b, in plan,
        /// from the a-leg to the b-leg; Z runs along each leg and then evenly along the arc. The
        /// tangent points stay on the legs, so a radius too large for them is reduced. A leg of no
        /// length or legs in one line make no corner, and no points.
        /// </summary>
        public static List<Point3d> CreateFillet(Point3d a, Point3d corner, Point3d b, double radius)
        {
            var fillet = new List<Point3d>();
            var toA = new Vector2d(a.X - corner.X, a.Y - corner.Y);
            var toB = new Vector2d(b.X - corner.X, b.Y - corner.Y);
            if (toA.Length < 1e-6 || toB.Length < 1e-6) return fillet;

            Vector2d uA = toA.GetNormal(), uB = toB.GetNormal();
            double halfAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, uA.X * uB.X + uA.Y * uB.Y))) / 2;
            if (Math.Sin(halfAngle) < 1e-9 || Math.Cos(halfAngle) < 1e-9) return fillet;

            double tangentLength = Math.Min(radius / Math.Tan(halfAngle), Math.Min(toA.Length, toB.Length));
            double arcRadius = tangentLength * Math.Tan(halfAngle);
            Point3d startPt = corner + (a - corner) * (tangentLength / toA.Length);
            Point3d endPt = corner + (b - corner) * (tangentLength / toB.Length);
            Point2d center = new Point2d(corner.X, corner.Y) + (uA + uB).GetNormal() * (arcRadius / Math.Sin(halfAngle));

            double startAngle = Math.Atan2(startPt.Y - center.Y, startPt.X - center.X);
            double sweep = Math.PI - 2 * halfAngle;
            // The arc turns the way the a-leg turns into the b-leg.
            if (uA.X * uB.Y - uA.Y * uB.X > 0) sweep = -sweep;

            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
            for (int i = 0; i <= steps; i++)
            {
                double angle = startAngle + sweep * i / steps;
                fillet.Add(new Point3d(center.X + arcRadius * Math.Cos(angle), center.Y + arcRadius * Math.Sin(angle),
                    startPt.Z + (endPt.Z - startPt.Z) * i / steps));
            }
            return fillet;
        }
    }
}
