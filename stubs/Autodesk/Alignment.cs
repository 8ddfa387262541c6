// Stand-in for a Civil 3D alignment's horizontal geometry (Autodesk.Civil.DatabaseServices): its
// path of lines and arcs laid end to end, stations measured along it, points at a station and
// offset, a point's station and offset, and the profiles drawn on it. Not the real API: only what
// the add-in calls; a test lays the path with AddLine / AddArc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentSubEntityType { Line, Arc, Spiral }

    public partial class Alignment
    {
        public Alignment() { Entities = new AlignmentEntityCollection(this); }

        /// <summary>The station of the path's start.</summary>
        public double StartingStation { get; set; }
        public double EndingStation => StartingStation + Entities.Sum(e => e[0].Length);
        public AlignmentEntityCollection Entities { get; }

        public ObjectIdCollection GetProfileIds() => Drawing.Find<Profile>(Database, p => p.AlignmentId == ObjectId);

        /// <summary>The point at a station, moved by the offset to the right of the path (left when negative).</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-6 || station > EndingStation + 1e-6)
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "Station " + station + " is off the alignment.");
            AlignmentSubEntity piece = Entities.Select(e => e[0]).First(s => station <= s.EndStation + 1e-6 || s == Entities.Last()[0]);
            Point2d point = piece.PointAt(station - piece.StartStation, offset);
            easting = point.X;
            northing = point.Y;
        }

        /// <summary>The station and offset of a point, found square to the nearest piece; a point beside no piece throws.</summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var found = Entities.Select(e => e[0].Project(new Point2d(easting, northing)))
                .Where(p => p.HasValue).Select(p => p.Value).OrderBy(p => Math.Abs(p.Offset)).ToList();
            if (found.Count == 0)
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "The point is beside no part of the alignment.");
            station = found[0].Station;
            offset = found[0].Offset;
        }
    }

    /// <summary>The alignment's entities in path order; each new one starts where the last ended.</summary>
    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly Alignment _alignment;
        private readonly List<AlignmentEntity> _entities = new List<AlignmentEntity>();

        internal AlignmentEntityCollection(Alignment alignment) { _alignment = alignment; }

        public void AddLine(Point2d start, Point2d end) => AddArc(start, end, 0);

        /// <summary>An arc from start to end; the bulge is the tangent of a quarter of its angle, positive counterclockwise.</summary>
        public void AddArc(Point2d start, Point2d end, double bulge) =>
            _entities.Add(new AlignmentEntity(new AlignmentSubEntity(_alignment, start, end, bulge, _entities.Sum(e => e[0].Length))));

        public IEnumerator<AlignmentEntity> GetEnumerator() => _entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AlignmentEntity
    {
        private readonly AlignmentSubEntity _piece;

        internal AlignmentEntity(AlignmentSubEntity piece) { _piece = piece; }

        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? _piece : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>A line, or an arc about a centre, measured from its start.</summary>
    public class AlignmentSubEntity
    {
        private readonly Alignment _alignment;
        private readonly double _startDistance;
        private readonly Point2d _start;
        private readonly Vector2d _direction;
        private readonly Point2d _center;
        private readonly double _radius, _startAngle, _sweep;

        internal AlignmentSubEntity(Alignment alignment, Point2d start, Point2d end, double bulge, double startDistance)
        {
            _alignment = alignment;
            _startDistance = startDistance;
            _start = start;
            Vector2d chord = end - start;
            double chordLength = chord.Length;
            _direction = chord / chordLength;
            _sweep = 4 * Math.Atan(bulge);
            if (bulge == 0)
            {
                Length = chordLength;
                return;
            }
            var left = new Vector2d(-_direction.Y, _direction.X);
            double along = chordLength / 2 / Math.Tan(_sweep / 2);
            _center = new Point2d((start.X + end.X) / 2 + left.X * along, (start.Y + end.Y) / 2 + left.Y * along);
            _radius = chordLength / 2 / Math.Abs(Math.Sin(_sweep / 2));
            _startAngle = Math.Atan2(start.Y - _center.Y, start.X - _center.X);
            Length = _radius * Math.Abs(_sweep);
        }

        internal double Length { get; }
        public AlignmentSubEntityType SubEntityType => _sweep == 0 ? AlignmentSubEntityType.Line : AlignmentSubEntityType.Arc;
        public double StartStation => _alignment.StartingStation + _startDistance;
        public double EndStation => StartStation + Length;

        internal Point2d PointAt(double distance, double offset)
        {
            if (_sweep == 0)
                return new Point2d(_start.X + _direction.X * distance + _direction.Y * offset, _start.Y + _direction.Y * distance - _direction.X * offset);
            double sign = Math.Sign(_sweep);
            double angle = _startAngle + sign * distance / _radius;
            double reach = _radius + sign * offset;
            return new Point2d(_center.X + reach * Math.Cos(angle), _center.Y + reach * Math.Sin(angle));
        }

        internal (double Station, double Offset)? Project(Point2d point)
        {
            double distance, offset;
            if (_sweep == 0)
            {
                double dx = point.X - _start.X, dy = point.Y - _start.Y;
                distance = dx * _direction.X + dy * _direction.Y;
                offset = dx * _direction.Y - dy * _direction.X;
            }
            else
            {
                double sign = Math.Sign(_sweep);
                double turned = sign * (Math.Atan2(point.Y - _center.Y, point.X - _center.X) - _startAngle);
                turned -= 2 * Math.PI * Math.Floor(turned / (2 * Math.PI));
                distance = turned * _radius;
                offset = sign * (Math.Sqrt(Math.Pow(point.X - _center.X, 2) + Math.Pow(point.Y - _center.Y, 2)) - _radius);
            }
            if (distance < -1e-6 || distance > Length + 1e-6) return null;
            return (StartStation + distance, offset);
        }
    }
}
