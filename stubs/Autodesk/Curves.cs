// Stand-in for AutoCAD's curve entities (lightweight polyline with arcs, 3D polyline with its
// vertex objects): geometry computed from the vertices. Not the real API: only what the add-in
// and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Curve : Entity
    {
        public virtual bool Closed { get; set; }
        public abstract double Length { get; }
        public abstract double Area { get; }
    }

    public partial class Polyline : Curve
    {
        private readonly List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> _vertices =
            new List<(Point2d, double, double, double)>();

        internal override string DxfName => "LWPOLYLINE";

        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => _vertices.Count;

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            _vertices.Insert(index, (point, bulge, startWidth, endWidth));
        }

        public void RemoveVertexAt(int index)
        {
            CheckIndex(index);
            _vertices.RemoveAt(index);
        }

        public Point3d GetPoint3dAt(int index)
        {
            CheckIndex(index);
            Point2d point = _vertices[index].Point;
            return new Point3d(point.X, point.Y, Elevation);
        }

        public Point2d GetPoint2dAt(int index)
        {
            CheckIndex(index);
            return _vertices[index].Point;
        }

        public double GetBulgeAt(int index)
        {
            CheckIndex(index);
            return _vertices[index].Bulge;
        }

        public SegmentType GetSegmentType(int index)
        {
            CheckIndex(index);
            return _vertices[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= _vertices.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }

        /// <summary>The segments as (start, end, bulge), the closing one included when the polyline is closed.</summary>
        private IEnumerable<(Point2d Start, Point2d End, double Bulge)> Segments()
        {
            int count = Closed ? _vertices.Count : _vertices.Count - 1;
            for (int i = 0; i < count; i++)
                yield return (_vertices[i].Point, _vertices[(i + 1) % _vertices.Count].Point, _vertices[i].Bulge);
        }

        public override double Length => Segments().Sum(s =>
        {
            double chord = s.Start.GetDistanceTo(s.End);
            if (s.Bulge == 0 || chord == 0) return chord;
            double angle = 4 * Math.Atan(Math.Abs(s.Bulge));
            return chord / (2 * Math.Sin(angle / 2)) * angle;
        });

        /// <summary>The area enclosed by the vertices and arcs, closing the polyline if it is open.</summary>
        public override double Area
        {
            get
            {
                if (_vertices.Count < 2) return 0;
                double area = 0;
                for (int i = 0; i < _vertices.Count; i++)
                {
                    Point2d a = _vertices[i].Point, b = _vertices[(i + 1) % _vertices.Count].Point;
                    area += (a.X * b.Y - b.X * a.Y) / 2;
                    double bulge = i < _vertices.Count - 1 || Closed ? _vertices[i].Bulge : 0;
                    if (bulge == 0) continue;
                    double chord = a.GetDistanceTo(b);
                    double angle = 4 * Math.Atan(bulge);
                    double radius = chord / (2 * Math.Sin(Math.Abs(angle) / 2));
                    area += Math.Sign(bulge) * radius * radius / 2 * (Math.Abs(angle) - Math.Sin(Math.Abs(angle)));
                }
                return Math.Abs(area);
            }
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _vertices.Select(v => new Point3d(v.Point.X, v.Point.Y, Elevation));

        /// <summary>One segment per vertex that starts one; the parameter is the vertex index.</summary>
        internal override List<CurveSegment> Pieces() => Segments()
            .Select(s => new CurveSegment(new Point3d(s.Start.X, s.Start.Y, Elevation), new Point3d(s.End.X, s.End.Y, Elevation), s.Bulge)).ToList();

        /// <summary>
        /// One polyline, each segment moved sideways (arcs keep their centre and bulge), the
        /// vertices where the moved segments' tangents meet.
        /// </summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            List<CurveSegment> moved = Pieces().Select(s => Offset(s, offsetDist)).ToList();
            var offset = new Polyline { Elevation = Elevation, Normal = Normal, Closed = Closed };
            for (int i = 0; i < _vertices.Count; i++)
            {
                Point3d point = i == moved.Count ? moved[i - 1].End
                    : i == 0 && !Closed ? moved[0].Start
                    : Join(moved[(i + moved.Count - 1) % moved.Count], moved[i]);
                offset.AddVertexAt(i, new Point2d(point.X, point.Y), _vertices[i].Bulge, 0, 0);
            }
            var curves = new DBObjectCollection();
            curves.Add(offset);
            return curves;
        }

        private static CurveSegment Offset(CurveSegment segment, double distance)
        {
            if (!segment.IsArc)
            {
                Vector3d along = segment.End - segment.Start;
                var right = new Vector3d(along.Y, -along.X, 0) / Math.Sqrt(along.X * along.X + along.Y * along.Y) * distance;
                return new CurveSegment(segment.Start + right, segment.End + right, 0);
            }
            Point2d c = segment.Center;
            double scale = (segment.Radius + (segment.Angle > 0 ? distance : -distance)) / segment.Radius;
            Point3d Scale(Point3d p) => new Point3d(c.X + (p.X - c.X) * scale, c.Y + (p.Y - c.Y) * scale, p.Z);
            return new CurveSegment(Scale(segment.Start), Scale(segment.End), segment.Bulge);
        }

        private static Point3d Join(CurveSegment incoming, CurveSegment outgoing)
        {
            Point3d a = incoming.End, b = outgoing.Start;
            Vector3d u = incoming.DerivativeAt(1), v = outgoing.DerivativeAt(0);
            double cross = u.X * v.Y - u.Y * v.X;
            if (a.DistanceTo(b) < 1e-9 || Math.Abs(cross) < 1e-12) return b;
            double t = ((b.X - a.X) * v.Y - (b.Y - a.Y) * v.X) / cross;
            return a + u * t;
        }
    }

    public enum Poly3dType
    {
        SimplePoly = 0,
        QuadSplinePoly = 1,
        CubicSplinePoly = 2
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position) { Position = position; }

        internal override string ClassName => "AcDb3dPolylineVertex";
        internal override string DxfName => "VERTEX";

        public Point3d Position { get; set; }

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
    }

    public class Polyline3d : Curve, IEnumerable
    {
        private readonly List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();

        public Polyline3d() { }

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            Closed = closed;
            foreach (Point3d point in vertices) _vertices.Add(new PolylineVertex3d(point));
        }

        internal override string ClassName => "AcDb3dPolyline";
        internal override string DxfName => "POLYLINE";

        protected override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            foreach (PolylineVertex3d vertex in _vertices) vertex.AddToDatabase(Database, ObjectId);
        }

        /// <summary>Adds the vertex at the end; once the polyline is in a drawing, the vertex joins it too.</summary>
        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            _vertices.Add(vertex);
            return Database == null ? ObjectId.Null : vertex.AddToDatabase(Database, ObjectId);
        }

        private List<Point3d> Points() => _vertices.Where(v => !v.IsErased).Select(v => v.Position).ToList();

        /// <summary>Straight segments between the vertices; the parameter is the vertex index.</summary>
        internal override List<CurveSegment> Pieces()
        {
            List<Point3d> points = Points();
            int count = Closed && points.Count > 2 ? points.Count : points.Count - 1;
            return Enumerable.Range(0, Math.Max(0, count)).Select(i => new CurveSegment(points[i], points[(i + 1) % points.Count], 0)).ToList();
        }

        public override double Length
        {
            get
            {
                List<Point3d> points = Points();
                double length = 0;
                for (int i = 1; i < points.Count; i++) length += points[i - 1].DistanceTo(points[i]);
                if (Closed && points.Count > 2) length += points[points.Count - 1].DistanceTo(points[0]);
                return length;
            }
        }

        /// <summary>The plan area enclosed by the vertices, closing the polyline if it is open.</summary>
        public override double Area
        {
            get
            {
                List<Point3d> points = Points();
                double area = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    Point3d a = points[i], b = points[(i + 1) % points.Count];
                    area += (a.X * b.Y - b.X * a.Y) / 2;
                }
                return Math.Abs(area);
            }
        }

        /// <summary>The ids of the vertices that are not erased, in order.</summary>
        public IEnumerator GetEnumerator() => _vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();

        protected override IEnumerable<Point3d> ExtentPoints() => Points();
    }
}
