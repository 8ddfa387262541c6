using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GradingDesign.Models;
using GradingDesign.Services.Interfaces;

namespace GradingDesign.Services
{
    /// <summary>
    /// Grades from the pad edge to daylight. The designed ground at a point depends only on its plan
    /// distance d to the pad edge: pad elevation + rise(d) in cut, − rise(d) in fill, where rise follows
    /// the slope and, when benches are on, a bench of the given width and cross slope after each face of
    /// the maximum height. Ribs march out from the edge (fanned round convex corners, on the bisector of
    /// concave ones, cut back where they meet another rib) until the designed ground meets the surface:
    /// that is the catch point. Volumes are summed cell by cell between the surface and the designed
    /// ground, so raising the pad lowers cut − fill.
    /// </summary>
    public class GradingCalculatorService : IGradingCalculatorService
    {
        private const double FanStep = Math.PI / 12;
        private const double Eps = 1e-6;

        private readonly ICivil3DService _civilService;

        public GradingCalculatorService(ICivil3DService civilService)
        {
            _civilService = civilService;
        }

        private enum RibEnd { Caught, CutBack, OffSurface, RunOut }

        private sealed class Trace
        {
            public GradingRib Rib;
            public RibEnd End;
            public Point3dCollection Points = new Point3dCollection();
            public List<Point3d> Benches = new List<Point3d>();
        }

        /// <summary>The nearest point of the pad edge to a plan point.</summary>
        private struct Nearest
        {
            public double Dist, Along;
            public bool OnGradedSide, AtVertex, AtOpenEnd;
        }

        // The pad edge, arcs broken into chords: plan points, their distance along the polyline.
        private double[] _x, _y, _along;
        private int _count;
        private bool _closed;
        private double _side, _padZ, _lo, _hi;
        private GradingParameters _p;

        public GradingResult CalculateGrading(GradingParameters parameters)
        {
            _p = parameters;
            double step = Math.Max(parameters.ResolutionStep, 0.1);
            ExtractedGeometry geometry = Extract(parameters.BasePolylineId, step);
            SetRegion();

            var result = new GradingResult
            {
                PadArea2D = _closed ? geometry.CleanPolyline.Area : 0,
                PadMinElevation = geometry.SourcePoints.Min(pt => pt.Z),
                PadMaxElevation = geometry.SourcePoints.Max(pt => pt.Z)
            };

            double minX = _x.Min(), minY = _y.Min(), maxX = _x.Max(), maxY = _y.Max();
            List<Trace> traces;
            SurfaceCache cache;
            // The surface is read in a box round the pad; a rib still climbing at its edge widens it.
            for (double margin = 50; ; margin *= 2)
            {
                cache = _civilService.GetSurfaceCache(parameters.TargetSurfaceName, minX - margin, minY - margin, maxX + margin, maxY + margin);
                geometry.ZSensor = pt => cache.GetElevationAt(pt.X, pt.Y);
                traces = Stations(step).Select(s => TraceRib(s.Base, s.DirX, s.DirY, s.IsCorner, step, margin, geometry.ZSensor))
                    .Where(t => t != null).ToList();
                if (margin >= 800 || traces.All(t => t.End != RibEnd.RunOut)) break;
            }

            foreach (Trace trace in traces.Where(t => t.End == RibEnd.Caught || t.End == RibEnd.CutBack))
            {
                if (trace.End == RibEnd.Caught) result.DaylightLine.Add(trace.Rib.CatchPt);
                if (trace.Points.Count > 1) (trace.Rib.IsCut ? result.CutLines : result.FillLines).Add(trace.Points);
            }
            if (_closed && !RegionOnly && result.DaylightLine.Count > 2) result.DaylightLine.Add(result.DaylightLine[0]);
            result.BaseRegionLine = EdgeBetween(_lo, _hi);
            result.FeatureLines = BenchLines(traces);

            double reach = traces.Select(t => t.Rib.TotalRun2D).DefaultIfEmpty(0).Max() + step;
            SumVolumes(result, geometry, minX, minY, maxX, maxY, reach, step);
            return result;
        }

        /// <summary>Reads the pad polyline: its clean copy, its edge points with arcs in chords no longer than the step, and its side.</summary>
        private ExtractedGeometry Extract(ObjectId polylineId, double step)
        {
            var clean = new Polyline();
            using (Transaction tr = polylineId.Database.TransactionManager.StartTransaction())
            {
                var source = (Polyline)tr.GetObject(polylineId, OpenMode.ForRead);
                for (int i = 0; i < source.NumberOfVertices; i++)
                {
                    Point3d pt = source.GetPoint3dAt(i);
                    if (clean.NumberOfVertices > 0 && pt.DistanceTo(clean.GetPoint3dAt(clean.NumberOfVertices - 1)) < Eps) continue;
                    clean.AddVertexAt(clean.NumberOfVertices, new Point2d(pt.X, pt.Y), source.GetBulgeAt(i), 0, 0);
                }
                clean.Elevation = source.Elevation;
                clean.Closed = source.Closed;
                // An open polyline that ends where it starts is a closed pad.
                if (clean.NumberOfVertices > 3 && clean.GetPoint3dAt(0).DistanceTo(clean.GetPoint3dAt(clean.NumberOfVertices - 1)) < Eps)
                {
                    clean.RemoveVertexAt(clean.NumberOfVertices - 1);
                    clean.Closed = true;
                }
            }

            var points = new List<Point3d>();
            var along = new List<double>();
            int segments = clean.Closed ? clean.NumberOfVertices : clean.NumberOfVertices - 1;
            double distance = 0;
            for (int i = 0; i < segments; i++)
            {
                Point3d a = clean.GetPoint3dAt(i), b = clean.GetPoint3dAt((i + 1) % clean.NumberOfVertices);
                double bulge = clean.GetBulgeAt(i), chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                points.Add(a);
                along.Add(distance);
                if (bulge == 0) { distance += chord; continue; }
                // Centre on the chord's left for a positive (counter-clockwise) bulge.
                double sweep = 4 * Math.Atan(bulge), radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                double offset = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
                double cx = (a.X + b.X) / 2 - (b.Y - a.Y) / chord * offset, cy = (a.Y + b.Y) / 2 + (b.X - a.X) / chord * offset;
                double start = Math.Atan2(a.Y - cy, a.X - cx);
                int parts = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) * radius / step));
                for (int k = 1; k < parts; k++)
                {
                    double angle = start + sweep * k / parts;
                    points.Add(new Point3d(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle), clean.Elevation));
                    along.Add(distance + Math.Abs(sweep) * radius * k / parts);
                }
                distance += Math.Abs(sweep) * radius;
            }
            if (!clean.Closed)
            {
                points.Add(clean.GetPoint3dAt(clean.NumberOfVertices - 1));
                along.Add(distance);
            }

            _count = points.Count;
            _closed = clean.Closed;
            _x = points.Select(pt => pt.X).ToArray();
            _y = points.Select(pt => pt.Y).ToArray();
            _along = along.Concat(new[] { distance }).ToArray();
            _padZ = clean.Elevation;

            double area2 = 0;
            for (int i = 0; i < _count; i++) area2 += _x[i] * _y[(i + 1) % _count] - _x[(i + 1) % _count] * _y[i];
            var geometry = new ExtractedGeometry { CleanPolyline = clean, SourcePoints = points, IsClockwise = area2 < 0 };
            // Ribs go to the right of the direction of travel: outwards for a counter-clockwise pad.
            _side = (_closed && geometry.IsClockwise ? -1 : 1) * (_p.InvertDirection ? -1 : 1);
            return geometry;
        }

        private bool RegionOnly => _p.GradeRegionOnly && Math.Abs(_p.EndDistance - _p.StartDistance) > Eps;

        private void SetRegion()
        {
            _lo = RegionOnly ? Math.Max(0, Math.Min(_p.StartDistance, _p.EndDistance)) : 0;
            _hi = RegionOnly ? Math.Min(_along[_count], Math.Max(_p.StartDistance, _p.EndDistance)) : _along[_count];
        }

        private bool InRegion(double along) => along > _lo - Eps && along < _hi + Eps;

        private bool AtRegionEnd(double along) => RegionOnly && (Math.Abs(along - _lo) < Eps || Math.Abs(along - _hi) < Eps);

        private int Segments => _closed ? _count : _count - 1;

        /// <summary>The unit normal of segment i on the graded side.</summary>
        private (double X, double Y) Normal(int i)
        {
            int j = (i + 1) % _count;
            double dx = _x[j] - _x[i], dy = _y[j] - _y[i], length = Math.Sqrt(dx * dx + dy * dy);
            return (_side * dy / length, -_side * dx / length);
        }

        private Point3d EdgePoint(int segment, double t) =>
            new Point3d(_x[segment] + (_x[(segment + 1) % _count] - _x[segment]) * t, _y[segment] + (_y[(segment + 1) % _count] - _y[segment]) * t, _padZ);

        /// <summary>Where the ribs start: each vertex (a fan at a convex corner, the bisector at a concave one) and points along each segment at most a step apart.</summary>
        private IEnumerable<(Point3d Base, double DirX, double DirY, bool IsCorner)> Stations(double step)
        {
            for (int i = 0; i < _count; i++)
            {
                bool hasIn = _closed || i > 0, hasOut = i < Segments;
                var vertex = new Point3d(_x[i], _y[i], _padZ);
                if (InRegion(_along[i]))
                {
                    var nIn = hasIn ? Normal((i - 1 + _count) % _count) : Normal(i);
                    var nOut = hasOut ? Normal(i) : nIn;
                    if (AtRegionEnd(_along[i])) nIn = nOut = Math.Abs(_along[i] - _lo) < Eps && hasOut ? nOut : nIn;
                    double turn = Math.Atan2(nIn.X * nOut.Y - nIn.Y * nOut.X, nIn.X * nOut.X + nIn.Y * nOut.Y);
                    // The normals turn with the edge: towards the graded side at a convex corner, away at a concave one.
                    if (turn * _side > Eps)
                    {
                        int parts = (int)Math.Ceiling(Math.Abs(turn) / FanStep);
                        for (int k = 0; k <= parts; k++)
                        {
                            double angle = Math.Atan2(nIn.Y, nIn.X) + turn * k / parts;
                            yield return (vertex, Math.Cos(angle), Math.Sin(angle), true);
                        }
                    }
                    else if (turn * _side < -Eps)
                    {
                        double bx = nIn.X + nOut.X, by = nIn.Y + nOut.Y, length = Math.Sqrt(bx * bx + by * by);
                        yield return (vertex, bx / length, by / length, true);
                    }
                    else yield return (vertex, nOut.X, nOut.Y, false);
                }
                if (!hasOut) continue;

                double a = _along[i], b = _along[i + 1];
                int count = (int)Math.Ceiling((b - a) / step);
                var alongs = Enumerable.Range(1, Math.Max(0, count - 1)).Select(k => a + (b - a) * k / count).ToList();
                if (RegionOnly) alongs.AddRange(new[] { _lo, _hi }.Where(d => d > a + Eps && d < b - Eps && !alongs.Any(s => Math.Abs(s - d) < Eps)).ToList());
                var normal = Normal(i);
                foreach (double d in alongs.Where(InRegion).OrderBy(d => d))
                    yield return (EdgePoint(i, (d - a) / (b - a)), normal.X, normal.Y, false);
            }
        }

        /// <summary>The height gained (in cut) or lost (in fill) at a plan distance from the pad edge.</summary>
        private double Rise(double d, bool cut)
        {
            double slope = (cut ? _p.CutSlopePercent : _p.FillSlopePercent) / 100;
            bool benches = cut ? _p.UseCutBenches : _p.UseFillBenches;
            double height = cut ? _p.CutMaxHeight : _p.FillMaxHeight, width = cut ? _p.CutBenchWidth : _p.FillBenchWidth;
            double benchSlope = (cut ? _p.CutBenchSlopePercent : _p.FillBenchSlopePercent) / 100;
            if (!benches || height <= 0 || width <= 0) return d * slope;
            double face = height / slope, period = face + width;
            double n = Math.Floor(d / period), rest = d - n * period;
            return n * (height + width * benchSlope) + (rest <= face ? rest * slope : height + (rest - face) * benchSlope);
        }

        /// <summary>The plan distances from the pad edge where benches start and end, up to a distance.</summary>
        private IEnumerable<double> BenchBreaks(bool cut, double upTo)
        {
            if (!(cut ? _p.UseCutBenches : _p.UseFillBenches)) yield break;
            double height = cut ? _p.CutMaxHeight : _p.FillMaxHeight, width = cut ? _p.CutBenchWidth : _p.FillBenchWidth;
            if (height <= 0 || width <= 0) yield break;
            double face = height / ((cut ? _p.CutSlopePercent : _p.FillSlopePercent) / 100);
            for (double start = face; start <= upTo; start += face + width)
            {
                yield return start;
                if (start + width <= upTo) yield return start + width;
            }
        }

        private Nearest FindNearest(double px, double py)
        {
            var best = new Nearest { Dist = double.MaxValue };
            int bestSegment = 0;
            double bestT = 0;
            for (int i = 0; i < Segments; i++)
            {
                int j = (i + 1) % _count;
                double dx = _x[j] - _x[i], dy = _y[j] - _y[i];
                double t = Math.Max(0, Math.Min(1, ((px - _x[i]) * dx + (py - _y[i]) * dy) / (dx * dx + dy * dy)));
                double qx = _x[i] + t * dx - px, qy = _y[i] + t * dy - py, dist = Math.Sqrt(qx * qx + qy * qy);
                if (dist < best.Dist - 1e-12)
                {
                    best.Dist = dist;
                    best.Along = _along[i] + t * (_along[i + 1] - _along[i]);
                    bestSegment = i;
                    bestT = t;
                }
            }
            best.AtVertex = bestT <= 0 || bestT >= 1;
            int vertex = bestT >= 1 ? (bestSegment + 1) % _count : bestSegment;
            best.AtOpenEnd = best.AtVertex && !_closed && (vertex == 0 || vertex == _count - 1);
            // At a vertex the side is taken against the sum of the two segment normals.
            var normal = Normal(bestSegment);
            if (best.AtVertex)
            {
                var other = bestT >= 1 ? (_closed || vertex < Segments ? Normal(vertex) : normal)
                                       : (_closed || vertex > 0 ? Normal((vertex - 1 + _count) % _count) : normal);
                normal = (normal.X + other.X, normal.Y + other.Y);
            }
            Point3d q = EdgePoint(bestSegment, bestT);
            best.OnGradedSide = (px - q.X) * normal.X + (py - q.Y) * normal.Y > Eps;
            return best;
        }

        /// <summary>
        /// Marches one rib out a step at a time until the designed ground meets the surface (the catch
        /// point), another rib's ground is met (cut back), the surface ends or the run reaches maxRun.
        /// </summary>
        private Trace TraceRib(Point3d basePt, double dirX, double dirY, bool isCorner, double step, double maxRun, Func<Point3d, double> ground)
        {
            double g0 = ground(basePt);
            if (double.IsNaN(g0)) return null;
            bool cut = g0 > _padZ;
            var trace = new Trace
            {
                Rib = new GradingRib { BasePt = basePt, CatchPt = basePt, IsCorner = isCorner, IsCut = cut, Direction = new Vector2d(dirX, dirY) },
                End = RibEnd.Caught
            };
            trace.Points.Add(basePt);
            double sign = cut ? 1 : -1, prevR = 0, prevD = 0, prevGap = sign * (_padZ - g0);
            while (prevGap < 0)
            {
                double r = prevR + step;
                if (r > maxRun) { trace.End = RibEnd.RunOut; break; }
                double px = basePt.X + dirX * r, py = basePt.Y + dirY * r;
                double d = FindNearest(px, py).Dist;
                if (!isCorner && d < r - Eps * Math.Max(1, r)) { trace.End = RibEnd.CutBack; break; }
                double g = ground(new Point3d(px, py, 0));
                trace.Rib.TotalRun2D = r;
                if (double.IsNaN(g)) { trace.End = RibEnd.OffSurface; break; }
                // gap < 0 while the designed ground is still short of the surface.
                double gap = sign * (_padZ + sign * Rise(d, cut) - g);
                double endR = gap >= 0 ? prevR + (r - prevR) * -prevGap / (gap - prevGap) : r;
                double endD = prevD + (d - prevD) * (endR - prevR) / (r - prevR);
                foreach (double b in BenchBreaks(cut, endD).Where(b => b > prevD))
                {
                    trace.Benches.Add(RibPoint(trace.Rib, prevR + (r - prevR) * (b - prevD) / (d - prevD), b));
                    trace.Points.Add(trace.Benches[trace.Benches.Count - 1]);
                }
                trace.Rib.TotalRun2D = endR;
                trace.Rib.CatchPt = RibPoint(trace.Rib, endR, endD);
                prevR = r; prevD = d; prevGap = gap;
            }
            if ((trace.End == RibEnd.Caught || trace.End == RibEnd.CutBack) && trace.Rib.TotalRun2D > Eps) trace.Points.Add(trace.Rib.CatchPt);
            return trace;
        }

        private Point3d RibPoint(GradingRib rib, double r, double d)
        {
            return new Point3d(rib.BasePt.X + rib.Direction.X * r, rib.BasePt.Y + rib.Direction.Y * r, _padZ + (rib.IsCut ? 1 : -1) * Rise(d, rib.IsCut));
        }

        /// <summary>The pad edge between two distances along it, at the pad elevation.</summary>
        private Point3dCollection EdgeBetween(double from, double to)
        {
            var line = new Point3dCollection();
            for (int i = 0; i < Segments; i++)
            {
                double a = _along[i], b = _along[i + 1];
                if (from >= a - Eps && from < b) line.Add(EdgePoint(i, (from - a) / (b - a)));
                if (a > from + Eps && a < to - Eps) line.Add(EdgePoint(i, 0));
                if (to > a + Eps && to <= b + Eps) line.Add(EdgePoint(i, (to - a) / (b - a)));
            }
            return line;
        }

        /// <summary>The bench edges: the k-th bench point of neighbouring ribs on the same side (cut or fill), joined.</summary>
        private static List<Point3dCollection> BenchLines(List<Trace> traces)
        {
            var lines = new List<Point3dCollection>();
            int most = traces.Select(t => t.Benches.Count).DefaultIfEmpty(0).Max();
            for (int k = 0; k < most; k++)
            {
                var line = new Point3dCollection();
                bool? cut = null;
                foreach (Trace trace in traces.Append(null))
                {
                    bool has = trace != null && trace.Benches.Count > k && trace.End != RibEnd.OffSurface && trace.End != RibEnd.RunOut;
                    if (!has || trace.Rib.IsCut != cut)
                    {
                        if (line.Count > 1) lines.Add(line);
                        line = new Point3dCollection();
                    }
                    if (!has) continue;
                    cut = trace.Rib.IsCut;
                    line.Add(trace.Benches[k]);
                }
            }
            return lines;
        }

        /// <summary>Sums cut and fill cell by cell, between the surface and the designed ground: the pad inside a closed outline, the slopes on the graded side.</summary>
        private void SumVolumes(GradingResult result, ExtractedGeometry geometry, double minX, double minY, double maxX, double maxY, double reach, double step)
        {
            int pad = (int)Math.Ceiling(reach / step);
            double x0 = minX - pad * step, y0 = minY - pad * step, cell = step * step;
            int columns = (int)Math.Ceiling((maxX - minX) / step) + 2 * pad, rows = (int)Math.Ceiling((maxY - minY) / step) + 2 * pad;
            for (int i = 0; i < columns; i++)
                for (int j = 0; j < rows; j++)
                {
                    var pt = new Point3d(x0 + (i + 0.5) * step, y0 + (j + 0.5) * step, 0);
                    double g = geometry.ZSensor(pt);
                    if (double.IsNaN(g)) continue;
                    Nearest near = FindNearest(pt.X, pt.Y);
                    double cutTop, fillBottom;
                    if (!near.OnGradedSide && _closed && !_p.InvertDirection) cutTop = fillBottom = _padZ;
                    else if (near.OnGradedSide && !near.AtOpenEnd && InRegion(near.Along) && !(near.AtVertex && AtRegionEnd(near.Along)))
                    {
                        cutTop = _padZ + Rise(near.Dist, true);
                        fillBottom = _padZ - Rise(near.Dist, false);
                    }
                    else continue;
                    result.CutVolume += Math.Max(0, g - cutTop) * cell;
                    result.FillVolume += Math.Max(0, fillBottom - g) * cell;
                }
        }
    }
}
