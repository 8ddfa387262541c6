/*
 * Turns drawing entities into flat 2D curves, measures them, cuts distance ranges out of them and
 * paints offset bands as wide polylines. GetCleanCurve clones simple curve types, or rebuilds
 * other entities into a Polyline from their exploded pieces, and falls back to sampling an axis
 * adapter. GetSubCurve relies on GetCurveLength to cut out a range. Both public band methods route
 * to GenerateOffsetLine. It offsets the curve to the band's centre line, converts each result to a
 * constant-width polyline, appends it to the given block table record inside the caller's
 * transaction and returns length times width as area.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System;

namespace RoadMarking.Strategies.Longitudinal
{
    /// <summary>
    /// Motor geométrico das marcações longitudinais.
    /// </summary>
    public static class LongitudinalGeometryEngine
    {
        /// <summary>
        /// Returns a new curve that is not in the database, so the caller owns and must dispose it.
        /// Returns null when neither the explode path nor the axis adapter produces geometry.
        /// </summary>
        public static Curve GetCleanCurve(Transaction tr, ObjectId id)
        {
            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            // Only a lightweight Polyline has its elevation flattened to 0; cloned circles, arcs
            // and lines keep their original Z.
            if (ent is Polyline pIn) { var pOut = pIn.Clone() as Polyline; pOut.Elevation = 0; return pOut; }
            if (ent is Circle c) return c.Clone() as Circle;
            if (ent is Arc a) return a.Clone() as Arc;
            if (ent is Line l) return l.Clone() as Line;

            // 2. Caso de Polyline3d, Spline ou 3dPolyline - Converte para 2D
            try
            {
                // Each exploded piece is a new object; it is disposed once its vertices have been
                // copied.
                DBObjectCollection explodedParts = new DBObjectCollection();
                ent.Explode(explodedParts);
                if (explodedParts.Count > 0)
                {
                    Polyline poly = new Polyline();
                    int v = 0;
                    // lastPt holds the end of the previous piece. A piece whose start lies within
                    // 0.005 of it reuses that vertex instead of adding a duplicate.
                    Point2d lastPt = new Point2d(double.NaN, double.NaN);

                    foreach (DBObject part in explodedParts)
                    {
                        if (part is Line pl)
                        {
                            Point2d sp = new Point2d(pl.StartPoint.X, pl.StartPoint.Y);
                            Point2d ep = new Point2d(pl.EndPoint.X, pl.EndPoint.Y);
                            // Z is dropped; only X and Y of each line end go into the polyline.
                            if (v == 0 || sp.GetDistanceTo(lastPt) > 0.005) { poly.AddVertexAt(v++, sp, 0, 0, 0); }
                            poly.AddVertexAt(v++, ep, 0, 0, 0);
                            lastPt = ep;
                        }
                        else if (part is Arc ar)
                        {
                            Point2d spP = new Point2d(ar.StartPoint.X, ar.StartPoint.Y);
                            Point2d epP = new Point2d(ar.EndPoint.X, ar.EndPoint.Y);
                            // The point at the middle parameter lies on the arc, so it fixes both
                            // the arc's sagitta and which side of the chord it bulges.
                            var mid = ar.GetPointAtParameter(ar.StartParam + (ar.EndParam - ar.StartParam) / 2);
                            Point2d midP = new Point2d(mid.X, mid.Y);
                            
                            double chord = spP.GetDistanceTo(epP);
                            // Arcs whose ends are 0.001 or less apart, such as near-full circles,
                            // add no vertices at all.
                            if (chord > 0.001)
                            {
                                // d is the distance from the arc midpoint to the chord, and bulge
                                // = 2·d/chord. A half circle from (1,0) to (-1,0) through (0,1)
                                // has chord 2 and d 1, which gives bulge 1. The cross product
                                // there is -2, so the bulge stays positive (counter-clockwise). A
                                // midpoint to the left of the chord flips it negative.
                                double d = Math.Abs((epP.X - spP.X) * (spP.Y - midP.Y) - (spP.X - midP.X) * (epP.Y - spP.Y)) / chord;
                                double bulge = (2.0 * d / chord);
                                if ((epP.X - spP.X) * (midP.Y - spP.Y) - (epP.Y - spP.Y) * (midP.X - spP.X) > 0) bulge = -bulge;

                                if (v == 0 || spP.GetDistanceTo(lastPt) > 0.005)
                                {
                                    poly.AddVertexAt(v++, spP, bulge, 0, 0);
                                }
                                else
                                {
                                    // The arc continues from the previous end vertex, which was
                                    // added with bulge 0, so that vertex takes the arc's bulge.
                                    poly.SetBulgeAt(v - 1, bulge);
                                }
                                poly.AddVertexAt(v++, epP, 0, 0, 0);
                                lastPt = epP;
                            }
                        }
                        else if (part is Polyline pp)
                        {
                            for (int i = 0; i < pp.NumberOfVertices; i++)
                            {
                                Point2d p2 = pp.GetPoint2dAt(i);
                                // A nested polyline's vertices keep their bulges. If its first
                                // vertex coincides with lastPt, its bulge moves onto the existing
                                // vertex; later coincident vertices are dropped.
                                if (v == 0 || p2.GetDistanceTo(lastPt) > 0.005) { poly.AddVertexAt(v++, p2, pp.GetBulgeAt(i), 0, 0); }
                                else if (i == 0) { poly.SetBulgeAt(v - 1, pp.GetBulgeAt(i)); }
                                lastPt = p2;
                            }
                        }
                        part.Dispose();
                    }
                    
                    // With fewer than two vertices the result is discarded and control falls
                    // through to the axis adapter path.
                    if (poly.NumberOfVertices > 1)
                    {
                        // Preserve closed flag from original curve
                        if (ent is Curve origCurve && origCurve.Closed)
                        {
                            poly.Closed = true;
                            // For a closed source, a last vertex within 0.05 of the first
                            // duplicates the closing point and is removed.
                            if (poly.NumberOfVertices > 2 && poly.GetPoint2dAt(0).GetDistanceTo(poly.GetPoint2dAt(poly.NumberOfVertices - 1)) < 0.05)
                                poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                        }
                        // Secondary: detect closure by endpoint proximity
                        else if (!poly.Closed && poly.GetPoint2dAt(0).GetDistanceTo(poly.GetPoint2dAt(poly.NumberOfVertices - 1)) < 0.05)
                        {
                            // An open source whose rebuilt ends meet within 0.05 is treated as
                            // closed.
                            poly.Closed = true;
                            poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                        }
                        return poly;
                    }
                    else
                        poly.Dispose();
                }
            }
            catch { }

            // 3. Caso de Eixos Desconhecidos ou Falha no Explode
            var axisAdapter = RoadMarking.Core.Adapters.AxisFactory.Create(tr, id);
            // This path is also reached when Explode throws or yields no usable pieces.
            if (axisAdapter != null)
            {
                Polyline poly = new Polyline();
                int v = 0;
                // Stations are sampled every 0.05, and a vertex is kept only if it lies more than
                // 0.05 from the last kept one. Because sampling stops below EndStation, the exact
                // end point is added separately afterwards.
                double step = 0.05;
                for (double s = 0; s < axisAdapter.EndStation; s += step)
                {
                    double ex, ey;
                    axisAdapter.GetPointAndOffset(s, 0, out ex, out ey);
                    Point2d pt = new Point2d(ex, ey);
                    if (v == 0 || poly.GetPoint2dAt(v - 1).GetDistanceTo(pt) > 0.05) poly.AddVertexAt(v++, pt, 0, 0, 0);
                }
                double fX, fY;
                axisAdapter.GetPointAndOffset(axisAdapter.EndStation, 0, out fX, out fY);
                Point2d pe = new Point2d(fX, fY);
                if (v == 0 || poly.GetPoint2dAt(v - 1).GetDistanceTo(pe) > 0.05) poly.AddVertexAt(v++, pe, 0, 0, 0);
                // Preserve closed flag from original curve
                var origCurveAa = ent as Curve;
                // The closure check assumes at least one vertex exists; since the start point is
                // always added, it holds whenever the loop runs.
                if (origCurveAa != null && origCurveAa.Closed)
                    poly.Closed = true;
                else if (poly.GetPoint2dAt(0).GetDistanceTo(poly.GetPoint2dAt(poly.NumberOfVertices - 1)) < 0.05)
                {
                    poly.Closed = true;
                    poly.RemoveVertexAt(poly.NumberOfVertices - 1);
                }
                return poly;
            }

            return null;
        }

        /// <summary>
        /// Measures the distance at the end parameter. If that throws, it uses the type's own
        /// length property, and returns 0 for any other curve type.
        /// </summary>
        public static double GetCurveLength(Curve c)
        {
            try { return c.GetDistanceAtParameter(c.EndParam); }
            catch {
                if (c is Polyline p) return p.Length;
                if (c is Circle circ) return circ.Circumference;
                if (c is Line l) return l.Length;
                if (c is Arc a) return a.Length;
                return 0;
            }
        }

        /// <summary>
        /// Extracts a sub-curve between two distances. Returns cloned segment.
        /// </summary>
        public static Curve GetSubCurve(Curve curve, double startDist, double endDist)
        {
            double totalLen = GetCurveLength(curve);
            // A range that covers the whole curve, within 0.01 at each end, returns a plain clone
            // without splitting.
            if (startDist <= 0.01 && endDist >= totalLen - 0.01)
                return curve.Clone() as Curve;

            DoubleCollection parameters = new DoubleCollection();
            // Split parameters are added for interior cuts (and at the start of a closed curve), so
            // a range that touches one end splits the curve in two pieces and a fully interior
            // range splits it in three.
            if (curve.Closed && (startDist <= 0.01 || endDist >= totalLen - 0.01)) parameters.Add(curve.StartParam);
            if (startDist > 0.01) parameters.Add(curve.GetParameterAtDistance(startDist));
            if (endDist < totalLen - 0.01) parameters.Add(curve.GetParameterAtDistance(endDist));

            DBObjectCollection parts = curve.GetSplitCurves(parameters);
            
            // Identify the middle part closest to mid-length
            Point3d midPt = curve.GetPointAtDist(startDist + (endDist - startDist) / 2.0);
            // Picks the piece whose own midpoint lies within 0.1 of the range's midpoint. For
            // length 100 and range 20..60, the splits at 20 and 60 give pieces 0–20, 20–60 and
            // 60–100. The range midpoint is at 40, which matches the middle piece.
            foreach (Curve part in parts)
            {
                double pLen = GetCurveLength(part);
                Point3d pPt = part.GetPointAtDist(pLen / 2.0);
                if (pPt.DistanceTo(midPt) < 0.1)
                {
                    Curve res = part.Clone() as Curve;
                    // All split pieces are disposed after the chosen one is cloned; the returned
                    // clone belongs to the caller.
                    foreach (object o in parts) ((DBObject)o).Dispose();
                    return res;
                }
            }

            // Fallback to first part
            Curve fallback = parts[0].Clone() as Curve;
            foreach (object o in parts) ((DBObject)o).Dispose();
            return fallback;
        }

        /// <summary>
        /// Calcula a área real preciosa do perímetro original (sem inflar o offset).
        /// </summary>
        public static double GetNativeArea(Curve c)
        {
            try
            {
                if (c is Polyline pline)
                {
                    // The passed polyline is closed temporarily so Area includes the closing
                    // segment, then its flag is restored. This mutates the argument, so it must be
                    // open for write.
                    bool oldClosed = pline.Closed;
                    pline.Closed = true;
                    double area = pline.Area;
                    pline.Closed = oldClosed;
                    return area;
                }
                else if (c is Circle circ) return circ.Area;
                else if (c is Ellipse ellip) return ellip.Area;
                else return c.Area;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Generates an offset line along a closed curve, using the original geometry.
        /// </summary>
        public static double GenerateDonutHatch(Transaction tr, BlockTableRecord btr, Curve masterCurve, double rightOff, double leftOff, ObjectIdCollection output, int colorIndex)
        {
            // Same as GenerateStitchedHatch; both delegate unchanged to GenerateOffsetLine.
            return GenerateOffsetLine(tr, btr, masterCurve, rightOff, leftOff, output, colorIndex);
        }

        /// <summary>
        /// Generates an offset line for longitudinal markings.
        /// </summary>
        public static double GenerateStitchedHatch(Transaction tr, BlockTableRecord btr, Curve chunkCurve, double rightOff, double leftOff, ObjectIdCollection output, int colorIndex)
        {
            return GenerateOffsetLine(tr, btr, chunkCurve, rightOff, leftOff, output, colorIndex);
        }

        /// <summary>
        /// The band lies between two signed offsets. The centre line is offset by their mean and
        /// drawn with a width equal to their difference. Offsets 0.75 and 0.65 give d = 0.70 and
        /// width 0.10. Which side is positive follows GetOffsetCurves.
        /// </summary>
        private static double GenerateOffsetLine(Transaction tr, BlockTableRecord btr, Curve curve, double rightOff, double leftOff, ObjectIdCollection output, int colorIndex)
        {
            double area = 0;
            try
            {
                double d = (rightOff + leftOff) / 2.0;
                double targetWidth = Math.Abs(rightOff - leftOff);

                DBObjectCollection offsetResults = null;
                // If the offset itself fails, nothing is drawn and the band contributes 0 area.
                try { offsetResults = curve.GetOffsetCurves(d); }
                catch { return 0; }
                
                foreach (Curve res in offsetResults)
                {
                    Polyline pRes = ConvertToPolylineWithWidth(res, targetWidth);
                    pRes.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                    
                    btr.AppendEntity(pRes);
                    tr.AddNewlyCreatedDBObject(pRes, true);
                    output.Add(pRes.ObjectId);
                    // Area is the centre-line length times the width, so bends only approximate
                    // the true painted area.
                    area += pRes.Length * targetWidth;
                    // The raw offset result is disposed; the appended polyline is a separate
                    // object built from its vertices.
                    res.Dispose();
                }
            }
            catch(Exception ex) { RoadMarking.Infrastructure.Logger.Info("[MotorGeométrico] Falha ao gerar linha central: " + ex.Message); }

            // After an exception, the area accumulated so far is returned, and entities already
            // appended stay in the drawing.
            return area;
        }

        /// <summary>
        /// Rebuilds any curve as a 2D Polyline with the given start and end width on every vertex.
        /// Z is dropped.
        /// </summary>
        private static Polyline ConvertToPolylineWithWidth(Curve c, double width)
        {
            Polyline p = new Polyline();
            if (c is Polyline srcP) {
                for (int i=0; i<srcP.NumberOfVertices; i++) p.AddVertexAt(i, srcP.GetPoint2dAt(i), srcP.GetBulgeAt(i), width, width);
                p.Closed = srcP.Closed;
            } else if (c is Line ln) {
                p.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, width, width);
                p.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, width, width);
            } else if (c is Arc arc) {
                Point2d sp = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                Point2d ep = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                var mid = arc.GetPointAtParameter(arc.StartParam + (arc.EndParam - arc.StartParam) / 2);
                Point2d midP = new Point2d(mid.X, mid.Y);
                
                // Manual bulge calculation from start, mid and end points.
                double chord = sp.GetDistanceTo(ep);
                double bulge = 0;
                if (chord > 0.001)
                {
                    double d = Math.Abs((ep.X - sp.X) * (sp.Y - midP.Y) - (sp.X - midP.X) * (ep.Y - sp.Y)) / chord;
                    bulge = (2.0 * d / chord);
                    if ((ep.X - sp.X) * (midP.Y - sp.Y) - (ep.Y - sp.Y) * (midP.X - sp.X) > 0) bulge = -bulge;
                }
                
                p.AddVertexAt(0, sp, bulge, width, width);
                p.AddVertexAt(1, ep, 0, width, width);
            } else if (c is Circle circ) {
                Point2d pt = new Point2d(circ.Center.X, circ.Center.Y);
                // A circle becomes two half-circle segments with bulge 1 between opposite points
                // on its X axis.
                p.AddVertexAt(0, pt + new Vector2d(circ.Radius, 0), 1, width, width);
                p.AddVertexAt(1, pt + new Vector2d(-circ.Radius, 0), 1, width, width);
                p.Closed = true;
            } else {
                // Unknown curve type (e.g. Ellipse).
                // Dense sampling fallback.
                int v = 0;
                double len = GetCurveLength(c);
                // Other curve types are sampled every 0.5 along their length as straight segments,
                // with the exact end point added afterwards.
                for (double d = 0; d < len; d += 0.5)
                {
                    Point3d pt = c.GetPointAtDist(d);
                    p.AddVertexAt(v++, new Point2d(pt.X, pt.Y), 0, width, width);
                }
                Point3d pe = c.GetPointAtDist(len);
                p.AddVertexAt(v, new Point2d(pe.X, pe.Y), 0, width, width);
            }
            // ConstantWidth applies the width uniformly to every segment, including a closing
            // segment.
            p.ConstantWidth = width;
            return p;
        }
    }
}
