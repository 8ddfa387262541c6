// Stand-in for Civil 3D's feature line (Autodesk.Civil.DatabaseServices.FeatureLine): a 3D line
// through PI points (its vertices) with elevation points on its segments, kept in order. Not the
// real API: only what the add-in and the tests call.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil
{
    public enum FeatureLinePointType
    {
        PIPoint,
        ElevationPoint,
        AllPoints
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class FeatureLine : Curve
    {
        private readonly List<(Point3d Point, bool IsPI)> _points = new List<(Point3d, bool)>();

        /// <summary>
        /// A feature line through the points in order: those at the given indexes are elevation
        /// points, the others PI points. (Civil 3D makes feature lines from polylines and grading.)
        /// </summary>
        public FeatureLine(Point3dCollection points, params int[] elevationPointIndexes)
        {
            for (int i = 0; i < points.Count; i++) _points.Add((points[i], !elevationPointIndexes.Contains(i)));
        }

        internal override string ClassName => "AeccDbFeatureLine";
        internal override string DxfName => "AECC_FEATURE_LINE";

        /// <summary>Closed when the line ends back on its start point.</summary>
        public override bool Closed => _points.Count > 2 && _points[0].Point.IsEqualTo(_points[_points.Count - 1].Point);

        public double Length3D => Segments().Sum(s => s.Start.DistanceTo(s.End));
        public double Length2D => Length;

        internal override List<CurveSegment> Pieces() => Segments().Select(s => new CurveSegment(s.Start, s.End)).ToList();

        /// <summary>The plan length.</summary>
        public override double Length =>
            Segments().Sum(s => new Point2d(s.Start.X, s.Start.Y).GetDistanceTo(new Point2d(s.End.X, s.End.Y)));

        /// <summary>The plan area enclosed by the points.</summary>
        public override double Area =>
            System.Math.Abs(Segments().Concat(new[] { (Start: _points.Last().Point, End: _points[0].Point) })
                .Sum(s => (s.Start.X * s.End.Y - s.End.X * s.Start.Y) / 2));

        private IEnumerable<(Point3d Start, Point3d End)> Segments() =>
            _points.Zip(_points.Skip(1), (a, b) => (a.Point, b.Point));

        public Point3dCollection GetPoints(FeatureLinePointType type) => new Point3dCollection(_points
            .Where(p => type == FeatureLinePointType.AllPoints || p.IsPI == (type == FeatureLinePointType.PIPoint))
            .Select(p => p.Point));

        public void DeletePIPoint(Point3d point) => Delete(point, true);

        public void DeleteElevationPoint(Point3d point) => Delete(point, false);

        private void Delete(Point3d point, bool isPI)
        {
            int index = _points.FindIndex(p => p.IsPI == isPI && p.Point.IsEqualTo(point));
            if (index < 0) throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "No such point on the feature line.");
            _points.RemoveAt(index);
        }
    }
}
