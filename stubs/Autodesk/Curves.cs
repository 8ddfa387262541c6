// Stand-in for AutoCAD's curve entities (the curve base with its points, distances, offsets,
// splits and crossings; line, arc, circle, lightweight polyline with arcs, 3D polyline with its
// vertex objects; the ellipse only as a type): geometry computed from the vertices. Not the real
// API: only what the add-in and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect
    {
        OnBothOperands = 0,
        ExtendNone = 0,
        ExtendThis = 1,
        ExtendArgument = 2,
        ExtendBoth = 3
    }

    /// <summary>
    /// A curve as a chain of straight and circular pieces. Its parameter runs piece by piece (piece
    /// index plus fraction) unless the type says otherwise; positive offsets go to the right of the
    /// direction of travel.
    /// </summary>
    public abstract class Curve : Entity
    {
        public virtual bool Closed { get; set; }
        public abstract double Length { get; }
        public abstract double Area { get; }

        /// <summary>The pieces in the order of travel.</summary>
        internal virtual List<CurveSegment> Pieces() => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);

        internal virtual double ParamAt(int piece, double fraction) => piece + fraction;

        internal virtual (int Piece, double Fraction) PieceAt(double param)
        {
            int count = Pieces().Count;
            CheckRange(param, 0, count);
            int piece = Math.Max(0, Math.Min(count - 1, (int)Math.Floor(param)));
            return (piece, Math.Max(0, Math.Min(1, param - piece)));
        }

        internal static void CheckRange(double value, double min, double max)
        {
            double tolerance = 1e-9 * Math.Max(1, Math.Abs(max - min));
            if (double.IsNaN(value) || value < min - tolerance || value > max + tolerance)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Out of the curve's range.");
        }

        /// <summary>The curve of this type through the pieces (a polyline unless the type has its own).</summary>
        internal virtual Curve FromPieces(List<CurveSegment> pieces, bool closed) => Polyline.Through(pieces, closed);

        public virtual double StartParam => ParamAt(0, 0);
        public virtual double EndParam => ParamAt(Pieces().Count - 1, 1);
        public virtual Point3d StartPoint => Pieces()[0].Start;
        public virtual Point3d EndPoint => Pieces()[Pieces().Count - 1].End;

        private double DistanceAt(List<CurveSegment> pieces, int piece, double fraction)
        {
            double distance = 0;
            for (int i = 0; i < piece; i++) distance += pieces[i].Length;
            return distance + pieces[piece].Length * fraction;
        }

        internal (int Piece, double Fraction) PieceAtDistance(double distance)
        {
            List<CurveSegment> pieces = Pieces();
            CheckRange(distance, 0, pieces.Sum(p => p.Length));
            for (int i = 0; i < pieces.Count; i++)
            {
                double length = pieces[i].Length;
                if (distance <= length || i == pieces.Count - 1)
                    return (i, length > 0 ? Math.Max(0, Math.Min(1, distance / length)) : 0);
                distance -= length;
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The curve is empty.");
        }

        public double GetDistanceAtParameter(double param)
        {
            var (piece, fraction) = PieceAt(param);
            return DistanceAt(Pieces(), piece, fraction);
        }

        public double GetParameterAtDistance(double distance)
        {
            var (piece, fraction) = PieceAtDistance(distance);
            return ParamAt(piece, fraction);
        }

        public Point3d GetPointAtParameter(double param)
        {
            var (piece, fraction) = PieceAt(param);
            return Pieces()[piece].At(fraction);
        }

        public Point3d GetPointAtDist(double distance)
        {
            var (piece, fraction) = PieceAtDistance(distance);
            return Pieces()[piece].At(fraction);
        }

        /// <summary>The derivative of the point by the parameter.</summary>
        public Vector3d GetFirstDerivative(double param)
        {
            var (piece, fraction) = PieceAt(param);
            CurveSegment segment = Pieces()[piece];
            double span = ParamAt(piece, 1) - ParamAt(piece, 0);
            return segment.Direction(fraction) * (span == 0 ? 0 : segment.Length / span);
        }

        private (int Piece, double Fraction, Point3d Point) Closest(Point3d point, bool extend)
        {
            List<CurveSegment> pieces = Pieces();
            (int, double, Point3d) best = (0, 0, pieces[0].Start);
            double bestDistance = double.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                bool open = extend && !Closed;
                bool extendHere = open && !pieces[i].IsArc && (i == 0 || i == pieces.Count - 1);
                double fraction = pieces[i].ClosestFraction(point, extendHere);
                if (extendHere && pieces.Count > 1)
                    fraction = i == 0 ? Math.Min(1, fraction) : Math.Max(0, fraction);
                Point3d candidate = pieces[i].At(fraction);
                // Candidates are ranked by plan distance with Z dropped, unlike AutoCAD, which
                // gives the point nearest in space; on a 3D polyline with sloping pieces the two
                // results can differ.
                double distance = CurveSegment.Plan(candidate).GetDistanceTo(CurveSegment.Plan(point));
                if (distance < bestDistance - 1e-12) { bestDistance = distance; best = (i, fraction, candidate); }
            }
            return best;
        }

        public Point3d GetClosestPointTo(Point3d point, bool extend) => Closest(point, extend).Point;

        public double GetDistAtPoint(Point3d point)
        {
            var (piece, fraction, onCurve) = Closest(point, false);
            if (CurveSegment.Plan(onCurve).GetDistanceTo(CurveSegment.Plan(point)) > 1e-6)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The point is not on the curve.");
            return DistanceAt(Pieces(), piece, fraction);
        }

        public double GetParameterAtPoint(Point3d point) => GetParameterAtDistance(GetDistAtPoint(point));

        /// <summary>The curve moved sideways, positive to the right of travel (outward on a counter-clockwise outline).</summary>
        public DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            List<CurveSegment> pieces = OffsetPieces(Pieces(), offsetDist, Closed);
            if (pieces.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The offset leaves nothing.");
            return new DBObjectCollection { FromPieces(pieces, Closed) };
        }

        /// <summary>Offsets each piece and joins neighbours that no longer meet where their lines cross.</summary>
        internal static List<CurveSegment> OffsetPieces(List<CurveSegment> pieces, double distance, bool closed)
        {
            var offset = pieces.Select(p => p.Offset(distance)).Where(p => p != null).ToList();
            int joins = closed ? offset.Count : offset.Count - 1;
            for (int i = 0; i < joins && offset.Count > 1; i++)
            {
                int j = (i + 1) % offset.Count;
                CurveSegment a = offset[i], b = offset[j];
                if (a.End.DistanceTo(b.Start) < 1e-9) continue;
                if (!a.IsArc && !b.IsArc)
                {
                    Point3d[] cross = a.Intersections(b, true, true).ToArray();
                    if (cross.Length == 1)
                    {
                        offset[i] = new CurveSegment(a.Start, cross[0]);
                        offset[j] = new CurveSegment(cross[0], j == 0 && i != 0 ? offset[j].End : b.End);
                        continue;
                    }
                }
                // Pieces that can't be trimmed to each other are joined by a straight piece.
                offset.Insert(i + 1, new CurveSegment(a.End, b.Start));
                i++;
                joins++;
            }
            return offset;
        }

        /// <summary>The pieces between two distances along the curve.</summary>
        internal List<CurveSegment> PiecesBetween(double from, double to)
        {
            List<CurveSegment> pieces = Pieces();
            var result = new List<CurveSegment>();
            double start = 0;
            foreach (CurveSegment piece in pieces)
            {
                double length = piece.Length, end = start + length;
                if (end > from + 1e-12 && start < to - 1e-12 && length > 0)
                    result.Add(piece.Part(Math.Max(0, (from - start) / length), Math.Min(1, (to - start) / length)));
                start = end;
            }
            return result;
        }

        /// <summary>The curve cut at the parameters, in order (a closed curve gives as many pieces as cuts).</summary>
        public DBObjectCollection GetSplitCurves(DoubleCollection parameters) =>
            SplitAtDistances(parameters.Select(GetDistanceAtParameter));

        public DBObjectCollection GetSplitCurves(Point3dCollection points) =>
            SplitAtDistances(points.Cast<Point3d>().Select(p => GetDistAtPoint(GetClosestPointTo(p, false))));

        private DBObjectCollection SplitAtDistances(IEnumerable<double> distances)
        {
            double length = Pieces().Sum(p => p.Length);
            var cuts = distances.OrderBy(d => d).ToList();
            cuts = cuts.Where((d, i) => (Closed || (d > 1e-9 && d < length - 1e-9)) && (i == 0 || d - cuts[i - 1] > 1e-9)).ToList();
            var result = new DBObjectCollection();
            if (!Closed)
            {
                cuts.Insert(0, 0);
                cuts.Add(length);
                for (int i = 0; i + 1 < cuts.Count; i++) result.Add(FromPieces(PiecesBetween(cuts[i], cuts[i + 1]), false));
                return result;
            }
            if (cuts.Count == 0) { result.Add((DBObject)Clone()); return result; }
            for (int i = 0; i < cuts.Count; i++)
            {
                List<CurveSegment> part = i + 1 < cuts.Count
                    ? PiecesBetween(cuts[i], cuts[i + 1])
                    : PiecesBetween(cuts[i], length).Concat(PiecesBetween(0, cuts[0])).ToList();
                if (part.Count > 0) result.Add(FromPieces(part, false));
            }
            return result;
        }

        /// <summary>Adds the plan crossings with the other curve (an extended operand runs on past its ends).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // Only curves are met here, so any other entity adds no points and raises nothing,
            // unlike AutoCAD, where the method belongs to every entity and also finds crossings
            // with, for example, text or block references.
            if (!(entityPointer is Curve other)) return;
            bool extendThis = intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth;
            bool extendOther = intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth;
            var found = new List<Point3d>();
            foreach (CurveSegment a in Pieces())
                foreach (CurveSegment b in other.Pieces())
                    foreach (Point3d point in a.Intersections(b, extendThis, extendOther))
                        if (!found.Any(f => CurveSegment.Plan(f).GetDistanceTo(CurveSegment.Plan(point)) < 1e-7)) found.Add(point);
            foreach (Point3d point in found) points.Add(point);
        }

        /// <summary>A line or arc for each piece.</summary>
        internal void ExplodePieces(DBObjectCollection entitySet)
        {
            foreach (CurveSegment piece in Pieces())
                entitySet.Add(piece.IsArc ? (DBObject)Arc.FromPiece(piece) : new Line(piece.Start, piece.End));
        }
    }

    public class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();

        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public void Dispose() { }
    }

    public class Line : Curve
    {
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }

        private Point3d _start;
        private Point3d _end;

        public override Point3d StartPoint => _start;
        public override Point3d EndPoint => _end;
        public override double Length => _start.DistanceTo(_end);
        public override double Area => 0;

        internal override List<CurveSegment> Pieces() => new List<CurveSegment> { new CurveSegment(_start, _end) };
        internal override double ParamAt(int piece, double fraction) => fraction * Length;
        internal override (int Piece, double Fraction) PieceAt(double param)
        {
            CheckRange(param, 0, Length);
            return (0, Length > 0 ? param / Length : 0);
        }
        internal override Curve FromPieces(List<CurveSegment> pieces, bool closed) =>
            pieces.Count == 1 && !pieces[0].IsArc ? new Line(pieces[0].Start, pieces[0].End) : base.FromPieces(pieces, closed);

        public override void TransformBy(Matrix3d transform) { _start = transform.Apply(_start); _end = transform.Apply(_end); }

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { _start, _end };
    }

    /// <summary>A counter-clockwise arc about the Z axis; its parameter is the angle.</summary>
    public class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        internal static Arc FromPiece(CurveSegment piece)
        {
            Point2d c = piece.Center;
            double start = piece.StartAngle, end = start + piece.Sweep;
            if (piece.Sweep < 0) { double t = start; start = end; end = t; }
            return new Arc(new Point3d(c.X, c.Y, piece.Start.Z), piece.Radius, Normalize(start), Normalize(end));
        }

        private static double Normalize(double angle) => ((angle % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        /// <summary>
        /// The normal is kept but never read, so the arc always lies parallel to XY at the centre's
        /// Z, unlike AutoCAD, where the normal sets the arc's plane and the direction its angles
        /// run.
        /// </summary>
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>The included angle, from start to end counter-clockwise.</summary>
        public double TotalAngle
        {
            get
            {
                double sweep = Normalize(EndAngle - StartAngle);
                return sweep == 0 ? 2 * Math.PI : sweep;
            }
        }

        public override double Length => Radius * TotalAngle;
        public override double Area => Radius * Radius / 2 * (TotalAngle - Math.Sin(TotalAngle));

        private Point3d PointAtAngle(double angle) => new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

        internal override List<CurveSegment> Pieces() =>
            new List<CurveSegment> { new CurveSegment(PointAtAngle(StartAngle), PointAtAngle(StartAngle + TotalAngle), Math.Tan(TotalAngle / 4)) };
        internal override double ParamAt(int piece, double fraction) => StartAngle + fraction * TotalAngle;
        internal override (int Piece, double Fraction) PieceAt(double param)
        {
            CheckRange(param, StartAngle, StartAngle + TotalAngle);
            return (0, (param - StartAngle) / TotalAngle);
        }
        internal override Curve FromPieces(List<CurveSegment> pieces, bool closed) =>
            pieces.Count == 1 && pieces[0].IsArc ? FromPiece(pieces[0]) : base.FromPieces(pieces, closed);

        public override void TransformBy(Matrix3d transform)
        {
            CurveSegment piece = Pieces()[0].Transformed(transform);
            Arc moved = FromPiece(piece);
            Center = moved.Center; Radius = moved.Radius; StartAngle = moved.StartAngle; EndAngle = moved.EndAngle;
        }

        protected override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, 33).Select(i => Pieces()[0].At(i / 32.0));
    }

    /// <summary>A circle about the Z axis, travelled counter-clockwise from angle 0; its parameter is the angle.</summary>
    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }

        public Point3d Center { get; set; }
        /// <summary>
        /// As with Arc, the normal is stored only and the circle always lies parallel to XY, unlike
        /// AutoCAD, where it lies in the plane the normal defines.
        /// </summary>
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Circumference => 2 * Math.PI * Radius;
        public override bool Closed => true;
        public override double Length => Circumference;
        public override double Area => Math.PI * Radius * Radius;

        internal override List<CurveSegment> Pieces()
        {
            Point3d east = Center + new Vector3d(Radius, 0, 0), west = Center - new Vector3d(Radius, 0, 0);
            return new List<CurveSegment> { new CurveSegment(east, west, 1), new CurveSegment(west, east, 1) };
        }
        internal override double ParamAt(int piece, double fraction) => Math.PI * (piece + fraction);
        internal override (int Piece, double Fraction) PieceAt(double param)
        {
            CheckRange(param, 0, 2 * Math.PI);
            int piece = param >= Math.PI ? 1 : 0;
            return (piece, Math.Min(1, param / Math.PI - piece));
        }
        internal override Curve FromPieces(List<CurveSegment> pieces, bool closed) =>
            closed ? new Circle(pieces.Count > 0 && pieces[0].IsArc ? new Point3d(pieces[0].Center.X, pieces[0].Center.Y, Center.Z) : Center, Normal, pieces.Count > 0 && pieces[0].IsArc ? pieces[0].Radius : Radius)
            : pieces.Count == 1 && pieces[0].IsArc ? Arc.FromPiece(pieces[0]) : base.FromPieces(pieces, false);

        /// <summary>
        /// Only the centre is moved, so a scaling or mirroring matrix leaves the radius and normal
        /// unchanged, unlike AutoCAD, which applies the whole matrix to the circle.
        /// </summary>
        public override void TransformBy(Matrix3d transform) => Center = transform.Apply(Center);

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
    }

    /// <summary>An ellipse: the add-in only asks whether a curve is one and reads its area; nothing here draws one.</summary>
    public abstract class Ellipse : Curve { }

    public partial class Polyline : Curve
    {
        private readonly List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> _vertices =
            new List<(Point2d, double, double, double)>();

        internal override string DxfName => "LWPOLYLINE";

        public double Elevation { get; set; }
        /// <summary>
        /// Normal is stored only: vertices are read as plan X, Y at Elevation whatever it holds,
        /// unlike AutoCAD, where they are coordinates in the plane the normal defines.
        /// </summary>
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => _vertices.Count;

        internal static Polyline Through(List<CurveSegment> pieces, bool closed)
        {
            var polyline = new Polyline { Elevation = pieces.Count > 0 ? pieces[0].Start.Z : 0 };
            foreach (CurveSegment piece in pieces)
                polyline._vertices.Add((CurveSegment.Plan(piece.Start), piece.Bulge, 0, 0));
            if (!closed && pieces.Count > 0) polyline._vertices.Add((CurveSegment.Plan(pieces[pieces.Count - 1].End), 0, 0, 0));
            polyline.Closed = closed;
            return polyline;
        }

        internal override List<CurveSegment> Pieces()
        {
            if (_vertices.Count < 2) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The polyline has no segment.");
            return Segments().Select(s => new CurveSegment(new Point3d(s.Start.X, s.Start.Y, Elevation), new Point3d(s.End.X, s.End.Y, Elevation), s.Bulge)).ToList();
        }

        /// <summary>The width of every segment; setting it sets them all.</summary>
        public double ConstantWidth
        {
            get
            {
                double width = _vertices.Count > 0 ? _vertices[0].StartWidth : 0;
                if (_vertices.Any(v => v.StartWidth != width || v.EndWidth != width))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The widths differ.");
                return width;
            }
            set
            {
                for (int i = 0; i < _vertices.Count; i++) _vertices[i] = (_vertices[i].Point, _vertices[i].Bulge, value, value);
            }
        }



        public void SetPointAt(int index, Point2d point)
        {
            CheckIndex(index);
            _vertices[index] = (point, _vertices[index].Bulge, _vertices[index].StartWidth, _vertices[index].EndWidth);
        }

        public void SetBulgeAt(int index, double bulge)
        {
            CheckIndex(index);
            _vertices[index] = (_vertices[index].Point, bulge, _vertices[index].StartWidth, _vertices[index].EndWidth);
        }

        public SegmentType GetSegmentType(int index)
        {
            CheckIndex(index);
            if (index == _vertices.Count - 1 && !Closed) return SegmentType.Empty;
            Point2d next = _vertices[(index + 1) % _vertices.Count].Point;
            if (next == _vertices[index].Point) return SegmentType.Coincident;
            return _vertices[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }

        public LineSegment2d GetLineSegment2dAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Line) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Not a line segment.");
            return new LineSegment2d(_vertices[index].Point, _vertices[(index + 1) % _vertices.Count].Point);
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodePieces(entitySet);

        public override void TransformBy(Matrix3d transform)
        {
            List<CurveSegment> moved = Pieces().Select(p => p.Transformed(transform)).ToList();
            for (int i = 0; i < _vertices.Count; i++)
            {
                CurveSegment piece = moved[Math.Min(i, moved.Count - 1)];
                Point3d point = i < moved.Count ? piece.Start : piece.End;
                // Widths are carried over untouched, so scaling leaves them as they were, unlike
                // AutoCAD, which scales segment widths along with the polyline.
                _vertices[i] = (CurveSegment.Plan(point), i < moved.Count ? piece.Bulge : _vertices[i].Bulge, _vertices[i].StartWidth, _vertices[i].EndWidth);
            }
            Elevation = moved.Count > 0 ? moved[0].Start.Z : Elevation;
        }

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
    }

    public enum SegmentType
    {
        Line = 0,
        Arc = 1,
        Coincident = 2,
        Empty = 4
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

        /// <summary>
        /// The type is ignored and the vertices are always joined by straight pieces, unlike
        /// AutoCAD, where the spline types fit a smooth curve through them.
        /// </summary>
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

        internal override List<CurveSegment> Pieces()
        {
            List<Point3d> points = Points();
            if (Closed && points.Count > 2) points.Add(points[0]);
            if (points.Count < 2) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The polyline has no segment.");
            return points.Zip(points.Skip(1), (a, b) => new CurveSegment(a, b)).ToList();
        }

        internal override Curve FromPieces(List<CurveSegment> pieces, bool closed) =>
            new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pieces.Select(p => p.Start).Concat(closed ? new Point3d[0] : new[] { pieces.Last().End })), closed);

        public override object Clone()
        {
            // The copy gets only the non-erased positions, the closure, the layer and the colour,
            // with fresh vertex objects, unlike AutoCAD, whose Clone copies every property of the
            // entity.
            var copy = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(Points()), Closed);
            copy.Layer = Layer;
            copy.Color = Color;
            return copy;
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodePieces(entitySet);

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
