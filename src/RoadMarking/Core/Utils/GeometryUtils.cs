/*
 * Cuts closed polylines along boundary curves in the drawing plane and keeps the part that lies on
 * the side of a reference point. ClipPolylineByBoundaries feeds each boundary in turn to
 * ClipPolylineBySingleBoundary. That method flattens the boundary to Z = 0 and offsets it toward
 * the reference point. It then lengthens the boundary so it cuts across the shape, splits the
 * shape at the first two distinct crossings and closes the kept piece along the boundary. Each
 * step creates new curves and disposes the ones it replaces. When a shape is cut or removed, the
 * input polyline is disposed, so callers must use only the returned value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System;
using System.Linq;
using RoadMarking.Infrastructure;

namespace RoadMarking.Core.Utils
{
    public static class GeometryUtils
    {
        // Clips the polyline successively by each boundary in the list
        public static Polyline ClipPolylineByBoundaries(Polyline poly, List<Curve> boundaries, Point3d referencePoint, double boundaryOffset = 0.0, Point3d? roadCenter = null)
        {
            // With nothing to cut against, the input object is returned unchanged rather than a
            // copy.
            if (poly == null || boundaries == null || boundaries.Count == 0) return poly;
            // When a road center is given, it replaces referencePoint as the point whose side of
            // each boundary is kept.
            Point3d center = roadCenter ?? referencePoint;
            
            Polyline current = poly;
            foreach (var b in boundaries)
            {
                var clipped = ClipPolylineBySingleBoundary(current, b, center, boundaryOffset);
                // A null result means an earlier step already disposed the shape, so the remaining
                // boundaries are skipped.
                if (clipped == null) return null; // Polygon lies entirely behind the boundary
                current = clipped;
            }
            return current;
        }

        /// <summary>
        /// Always returns a new curve lying at Z = 0 that the caller owns. Polylines are rebuilt
        /// from their 2D vertices and bulges, and lines and arcs are rebuilt with Z set to zero.
        /// Any other curve is cloned and projected onto the XY plane.
        /// </summary>
        private static Curve FlattenCurve(Curve curve)
        {
            if (curve is Polyline pLine)
            {
                Polyline flatPolyline = new Polyline();
                for (int i = 0; i < pLine.NumberOfVertices; i++)
                {
                    flatPolyline.AddVertexAt(i, pLine.GetPoint2dAt(i), pLine.GetBulgeAt(i), 0, 0);
                }
                flatPolyline.Closed = pLine.Closed;
                return flatPolyline;
            }
            else if (curve is Line line)
            {
                return new Line(
                    new Point3d(line.StartPoint.X, line.StartPoint.Y, 0),
                    new Point3d(line.EndPoint.X, line.EndPoint.Y, 0));
            }
            else if (curve is Arc arc)
            {
                return new Arc(
                    new Point3d(arc.Center.X, arc.Center.Y, 0),
                    arc.Radius, arc.StartAngle, arc.EndAngle);
            }
            else
            {
                // If the projection throws, the clone is returned in its original, unprojected
                // position.
                Curve projectedCurve = curve.Clone() as Curve;
                try
                {
                    var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
                    Matrix3d proj = Matrix3d.Projection(plane, Vector3d.ZAxis);
                    projectedCurve.TransformBy(proj);
                }
                catch { }
                return projectedCurve;
            }
        }

        /// <summary>
        /// Offsets the flattened boundary to both sides and keeps the copy whose closest point is
        /// nearer the reference point. Both signs are tried because which sign gives which side
        /// depends on the curve's direction. Example: for the boundary y = 0, an offset of 0.3 and
        /// a reference point at (0, 5), the copies at y = 0.3 and y = -0.3 lie 4.7 and 5.3 away, so
        /// y = 0.3 is kept.
        /// </summary>
        public static Curve GetOffsetBoundary(Curve boundary, double boundaryOffset, Point3d referencePoint)
        {
            Curve baseBoundary = FlattenCurve(boundary);
            // A zero or negative offset returns the flattened copy itself.
            if (boundaryOffset <= 0) return baseBoundary;

            Curve result = baseBoundary;
            try
            {
                Curve off1 = baseBoundary.GetOffsetCurves(boundaryOffset)[0] as Curve;
                Curve off2 = baseBoundary.GetOffsetCurves(-boundaryOffset)[0] as Curve;

                Point3d p1 = off1.GetClosestPointTo(referencePoint, false);
                Point3d p2 = off2.GetClosestPointTo(referencePoint, false);

                if (p1.DistanceTo(referencePoint) < p2.DistanceTo(referencePoint))
                {
                    result = off1;
                    off2.Dispose();
                }
                else
                {
                    result = off2;
                    off1.Dispose();
                }
            }
            catch
            {
                // If offsetting fails, a clone of the unshifted flattened boundary is returned
                // instead.
                result = baseBoundary.Clone() as Curve;
            }

            // Every path below this point returns a curve other than the base, so the base is
            // disposed and the caller owns only the result.
            if (result != baseBoundary)
            {
                baseBoundary.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Returns a new, longer curve that the caller owns. Example: the line (0,0)-(10,0) with a
        /// distance of 500 becomes (-500,0)-(510,0).
        /// </summary>
        public static Curve ExtendCurvePhysically(Curve curve, double distance)
        {
            if (curve is Line line)
            {
                Vector3d dir = (line.EndPoint - line.StartPoint);
                Vector3d unit = dir.GetNormal();
                return new Line(line.StartPoint - (unit * distance), line.EndPoint + (unit * distance));
            }
            else if (curve is Arc arc)
            {
                // An arc is replaced by its full circle so that it can cross the whole shape.
                return new Circle(arc.Center, arc.Normal, arc.Radius);
            }
            else if (curve is Polyline pl && !pl.Closed && pl.NumberOfVertices >= 2)
            {
                // Only straight end segments are lengthened; an end segment that is an arc keeps
                // its end vertex.
                Polyline poly = pl.Clone() as Polyline;
                try 
                {
                    // Extend start
                    if (poly.GetSegmentType(0) == SegmentType.Line)
                    {
                        var seg = poly.GetLineSegment2dAt(0);
                        var unit = (seg.StartPoint - seg.EndPoint).GetNormal();
                        poly.SetPointAt(0, seg.StartPoint + unit * distance);
                    }
                    // Extend end
                    int last = poly.NumberOfVertices - 1;
                    // In an open polyline, the last segment starts at the second-to-last vertex.
                    if (poly.GetSegmentType(last - 1) == SegmentType.Line)
                    {
                        var seg = poly.GetLineSegment2dAt(last - 1);
                        var unit = (seg.EndPoint - seg.StartPoint).GetNormal();
                        poly.SetPointAt(last, seg.EndPoint + unit * distance);
                    }
                } catch {}
                return poly;
            }
            
            return curve.Clone() as Curve;
        }

        /// <summary>
        /// Returns the input unchanged when it is not cut, null when it lies wholly on the far
        /// side, or a new closed polyline when it is cut. In the last two cases the input is
        /// disposed.
        /// </summary>
        private static Polyline ClipPolylineBySingleBoundary(Polyline poly, Curve boundary, Point3d referencePoint, double boundaryOffset = 0.0)
        {
            try
            {
                Curve flatBoundary = FlattenCurve(boundary);
                Curve offsetBoundary = GetOffsetBoundary(boundary, boundaryOffset, referencePoint);

                // The 500-unit extension lets a short drawn boundary still reach across the whole
                // shape.
                Curve extended = ExtendCurvePhysically(offsetBoundary, 500.0);
                if (offsetBoundary != flatBoundary) offsetBoundary.Dispose();
                offsetBoundary.Dispose();
                flatBoundary.Dispose();

                Point3dCollection intersectionPoints = new Point3dCollection();
                // OnBothOperands keeps only the points that lie on both the shape and the extended
                // boundary.
                poly.IntersectWith(extended, Intersect.OnBothOperands, intersectionPoints, System.IntPtr.Zero, System.IntPtr.Zero);

                // With fewer than two crossings, the shape lies wholly on one side. A segment from
                // its vertex average to the reference point crosses the boundary only if the shape
                // is on the far side.
                if (intersectionPoints.Count < 2)
                {
                    Line ray = new Line(GetCentroid(poly), referencePoint);
                    Point3dCollection rayPoints = new Point3dCollection();
                    
                    extended.IntersectWith(ray, Intersect.OnBothOperands, rayPoints, System.IntPtr.Zero, System.IntPtr.Zero);
                    ray.Dispose();
                    
                    if (rayPoints.Count > 0)
                    {
                        extended.Dispose();
                        poly.Dispose();
                        return null; // Fully behind
                    }
                    extended.Dispose();
                    return poly; // Fully ahead
                }

                Point3d p1 = poly.GetClosestPointTo(intersectionPoints[0], false);
                Point3d p2 = Point3d.Origin;
                bool found = false;

                Point3dCollection cleanPoints = new Point3dCollection();
                cleanPoints.Add(p1);

                // Only the first two points more than 0.01 apart are used, so a duplicate crossing
                // reported at a vertex is skipped. Any further crossings are ignored.
                for (int i = 1; i < intersectionPoints.Count; i++)
                {
                    if (intersectionPoints[i].DistanceTo(p1) > 0.01)
                    {
                        p2 = poly.GetClosestPointTo(intersectionPoints[i], false);
                        cleanPoints.Add(p2);
                        found = true;
                        break;
                    }
                }

                if (!found || cleanPoints.Count < 2)
                {
                    extended.Dispose();
                    return poly;
                }

                DBObjectCollection pieces = null;
                try
                {
                    pieces = poly.GetSplitCurves(cleanPoints);
                    Logger.Info($"[Clip] GetSplitCurves success. pieces.Count = {pieces.Count}");
                }
                catch (System.Exception exSplit)
                {
                    Logger.Info($"[Clip] GetSplitCurves failed: {exSplit.Message}. Returning UNCHANGED.");
                    extended.Dispose();
                    return poly;
                }

                // Only the first two split pieces are considered; any other outcome returns the
                // input unchanged.
                if (pieces != null && pieces.Count >= 2)
                {
                    Polyline p1Curve = pieces[0] as Polyline;
                    Polyline p2Curve = pieces[1] as Polyline;
                    if (p1Curve != null && p2Curve != null)
                    {
                        p1Curve.Closed = true;
                        p2Curve.Closed = true;
                        p1Curve.ColorIndex = poly.ColorIndex;
                        p2Curve.ColorIndex = poly.ColorIndex;
                        
                        double d1 = GetCentroid(p1Curve).DistanceTo(referencePoint);
                        double d2 = GetCentroid(p2Curve).DistanceTo(referencePoint);
                        // The piece whose vertex average is nearer the reference point is kept,
                        // and the other piece is disposed.
                        var kept = d1 < d2 ? p1Curve : p2Curve;
                        (d1 < d2 ? p2Curve : p1Curve).Dispose();

                        // The kept piece is copied vertex by vertex. The edge that joins the two
                        // cut points is detected with a tolerance of 0.05 in either direction.
                        // That edge is made straight, and five points along the boundary are
                        // inserted so the cut follows a curved boundary.
                        Polyline closed = new Polyline();
                        closed.Closed = true;
                        closed.ColorIndex = poly.ColorIndex;
                        int idx = 0;
                        for (int i = 0; i < kept.NumberOfVertices; i++)
                        {
                            Point3d pt1 = kept.GetPoint3dAt(i);
                            Point3d pt2 = kept.GetPoint3dAt((i + 1) % kept.NumberOfVertices);
                            closed.AddVertexAt(idx++, new Point2d(pt1.X, pt1.Y), kept.GetBulgeAt(i), 0, 0);
                            
                            if ((pt1.DistanceTo(p1) < 0.05 && pt2.DistanceTo(p2) < 0.05) ||
                                (pt1.DistanceTo(p2) < 0.05 && pt2.DistanceTo(p1) < 0.05))
                            {
                                closed.SetBulgeAt(idx - 1, 0);
                                try
                                {
                                    Point3d cStart = extended.GetClosestPointTo(pt1, false);
                                    Point3d cEnd = extended.GetClosestPointTo(pt2, false);
                                    double pStart = extended.GetParameterAtPoint(cStart);
                                    double pEnd = extended.GetParameterAtPoint(cEnd);

                                    // Circle parameters wrap around, so when the two ends are more
                                    // than half a turn apart, one end is shifted by a full period
                                    // and the interpolation takes the shorter arc. Example: with a
                                    // period of 2π, 0.2 and 6.0 become 6.48 and 6.0.
                                    if (extended is Circle || extended is Ellipse)
                                    {
                                        double diff = Math.Abs(pStart - pEnd);
                                        double totalPar = extended.EndParam;
                                        if (diff > totalPar / 2)
                                        {
                                            if (pStart < pEnd) pStart += totalPar;
                                            else pEnd += totalPar;
                                        }
                                    }

                                    int steps = 5;
                                    for (int k = 1; k <= steps; k++)
                                    {
                                        // The fractions run from 1/6 to 5/6, so the cut points
                                        // themselves are not inserted again.
                                        double fraction = (double)k / (steps + 1);
                                        double interpPar = pStart + (pEnd - pStart) * fraction;
                                        if (extended is Circle || extended is Ellipse)
                                            interpPar = interpPar % extended.EndParam;
                                        
                                        Point3d mid = extended.GetPointAtParameter(interpPar);
                                        closed.AddVertexAt(idx++, new Point2d(mid.X, mid.Y), 0, 0, 0);
                                    }
                                }
                                catch { }
                            }
                        }

                        poly.Dispose();
                        kept.Dispose();
                        extended.Dispose();
                        
                        return closed;
                    }
                }

                extended.Dispose();
                return poly;
            }
            catch (Exception)
            {
                return poly;
            }
        }

        /// <summary>
        /// Returns the plain average of the vertices, not the area centroid, with Z set to 0. A
        /// polyline with no vertices gives NaN coordinates.
        /// </summary>
        private static Point3d GetCentroid(Polyline poly)
        {
            double x = 0, y = 0;
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                var p = poly.GetPoint2dAt(i);
                x += p.X;
                y += p.Y;
            }
            return new Point3d(x / poly.NumberOfVertices, y / poly.NumberOfVertices, 0);
        }
    }
}
