/*
 * Draws a transverse dashed yield line as closed rectangular polylines in the working database's
 * current space. It works either between two picked points or across an alignment at a given
 * station. It then fills the dashes with one solid hatch and can add a triangular SIP symbol built
 * from trapezoid outlines and its own hatch. Draw resets the per-call counters, opens the boundary
 * curves once, builds and clips the dashes, hatches them, and finally calls DrawSipSymbol, which
 * appends into the same returned collection. The area total builds up during Draw, so
 * CalculateArea only returns something meaningful after a Draw on the same instance. Every entity
 * is added through the caller's transaction, and nothing here commits it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Utils;

namespace RoadMarking.Strategies.Transversais
{
    /// <summary>
    /// Strategy for LDP (Linha de Dê a Preferência) — Transverse dashed yield lines.
    /// </summary>
    public class LdpMarking : IMarkingStrategy
    {
        public string Category => "Transversais";
        public string DisplayName => "LDP";
        public string Description => "Linha de Dê a Preferência (Tracejada).";

        // UI Labels
        public string WidthLabel => "Largura Linha (m):";
        public string DashLengthLabel => "Compr. Traço (m):";
        public string SpacingLabel => "Espaço (m):";
        /// <summary>
        /// The value behind this label arrives as config.LineSpacing, which only the station/offset
        /// branch of Draw uses as the span the dashes are tiled across; the two-point branch uses
        /// the picked span instead.
        /// </summary>
        public string LineSpacingLabel => "Largura Via (m):";

        // Default Values
        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 0.50;
        public double DefaultSpacing => 0.50;
        /// <summary>
        /// With these defaults the tiling in Draw gives floor((3.50 + 0.50) / (0.50 + 0.50)) = 4
        /// dashes, covering 4 × 0.50 + 3 × 0.50 = 3.50, so the centering offset is 0.
        /// </summary>
        public double DefaultLineSpacing => 3.50;

        // Color and Type
        public int DefaultColorIndex => 7; // White
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        // Help
        public string HelpTitle => "LDP: Linha de Dê a Preferência";
        public string HelpDescription => "Linha transversal tracejada branca que indica ao condutor o local onde ele deve parar o veículo, se necessário, para dar a preferência.";
        public string HelpHint => "Mapeamento:\n• Largura (l): A espessura da linha (ex: 0.40m).\n• Traço (t): Comprimento do traço tracejado transversal (ex: 0.50m).\n• Inverter Lados joga a espessura da linha para trás do clique/estaca.";

        /// <summary>
        /// Area of the LDP dashes only (excludes SIP symbol). Reset at start of each Draw.
        /// </summary>
        public double LastLdpArea { get; private set; }
        /// <summary>
        /// Area of the SIP triangle symbol generated, if any. Reset at start of each Draw.
        /// </summary>
        public double LastSipSymbolArea { get; private set; }
        /// <summary>
        /// Number of SIP symbol objects appended by the last Draw.
        /// </summary>
        public int SipSymbolObjectCount { get; private set; }
        /// <summary>
        /// The same collection instance is cleared at the start of every Draw and refilled by
        /// DrawSipSymbol, so a caller holding a reference sees it change on the next Draw.
        /// </summary>
        public ObjectIdCollection LastSipSymbolObjects { get; private set; } = new ObjectIdCollection();

        /// <summary>
        /// Returns the dash hatch first, then the dashes, then any SIP outlines and the SIP hatch.
        /// It returns an empty collection when both picked points are at the origin or the
        /// alignment id does not open as an Alignment; the counters are already reset to zero by
        /// then.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            LastLdpArea = 0.0;
            LastSipSymbolArea = 0.0;
            SipSymbolObjectCount = 0;
            LastSipSymbolObjects.Clear();
            _lastCalculatedArea = 0.0;
            // Boundaries are opened for read once and reused for both endpoint snapping and dash
            // clipping. Null ids and objects that are not curves are skipped.
            List<Curve> cachedBoundaries = new List<Curve>();
            if (config.BoundaryIds != null)
            {
                foreach (ObjectId bId in config.BoundaryIds)
                {
                    if (bId != ObjectId.Null)
                    {
                        Curve bCurve = tr.GetObject(bId, OpenMode.ForRead) as Curve;
                        if (bCurve != null) cachedBoundaries.Add(bCurve);
                    }
                }
            }
            ObjectIdCollection ids = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;
            ObjectIdCollection dashIds = new ObjectIdCollection();
            // The current space is opened for write because every dash, hatch and symbol polyline
            // is appended to it.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // All three sizes are clamped to at least 0.1, so zero or negative input still gives a
            // visible dash. It also keeps the tiling divisor dashHeight + spacing at 0.2 or more.
            double lineWidth = Math.Max(config.Width, 0.1);
            double dashHeight = Math.Max(config.DashLength, 0.1); // painted deeper than wide per mapping
            double spacing = Math.Max(config.Spacing, 0.1);

            // Both branches only compute where the SIP goes; it is drawn after the dash hatch so
            // the returned order stays hatch, dashes, SIP.
            bool generateSip = false;
            Point2d sipOrigin = new Point2d();
            double sipRot = 0;

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints) // By Ref/Back (Centerline)
                {
                    // Two points both left at the origin are treated as no input at all.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return ids; // Empty

                    Point3d p1 = config.Point1;
                    Point3d p2 = config.Point2;

                    Vector2d forward = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
                    Vector2d normal = forward.GetNormal();
                    // The forward direction is rotated 90° counterclockwise, so a forward of (1,0)
                    // gives a lateral of (0,1). A custom direction replaces it, and InvertSides
                    // flips whichever one is chosen.
                    Vector2d lateralDefault = new Vector2d(-normal.Y, normal.X);
                    Vector2d sideVec = config.HasCustomDirection ? config.CustomDirection : lateralDefault;
                    if (config.InvertSides) sideVec = sideVec.Negate();

                    double widthPerpendicular = lineWidth;
                    double initialOffset = config.InitialOffset;
                    // Pulling the offset back by half the width centres the band on the reference
                    // line. With offset 0 and width 0.40, the shift is -0.20 and the +0.40 sweep
                    // covers -0.20 to +0.20.
                    if (config.DrawInMiddle)
                    {
                        double widthOnCurveDir = lineWidth;
                        initialOffset -= (widthOnCurveDir / 2.0);
                    }

                    // Shifts under 1 mm are ignored. Otherwise both points move together along the
                    // side vector.
                    if (Math.Abs(initialOffset) > 0.001)
                    {
                        Vector3d shift = new Vector3d(sideVec.X, sideVec.Y, 0) * initialOffset;
                        p1 = p1 + shift;
                        p2 = p2 + shift;
                    }

                    // Snap Start and End points to Housing Boundaries
                    if (cachedBoundaries.Count > 0)
                    {
                        // The midpoint is passed to GetOffsetBoundary as the reference point for a
                        // zero offset. The probe line is stretched 500 units each way so the curbs
                        // are hit even when the picked points fall short of them.
                        Point3d boundaryCheckPt = new Point3d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, 0);
                        Vector3d dir = (p2 - p1).GetNormal();
                        Line infLine = new Line(p1 - dir * 500, p2 + dir * 500);
                        List<Point3d> pts = new List<Point3d>();
                        foreach (Curve bc in cachedBoundaries)
                        {
                            Curve offBc = GeometryUtils.GetOffsetBoundary(bc, 0, boundaryCheckPt);
                            if (offBc != null)
                            {
                                Curve extBc = GeometryUtils.ExtendCurvePhysically(offBc, 500.0);
                                Point3dCollection pts3d = new Point3dCollection();
                                extBc.IntersectWith(infLine, Intersect.OnBothOperands, pts3d, IntPtr.Zero, IntPtr.Zero);
                                // Only the first intersection of each boundary is kept, so each
                                // boundary contributes at most one candidate point.
                                if (pts3d.Count > 0) pts.Add(pts3d[0]);
                                extBc.Dispose(); offBc.Dispose();
                            }
                        }
                        infLine.Dispose();

                        // With two or more hits, the farthest-apart pair becomes the new span. For
                        // hits at 0, 3 and 7 along the line, the pair is 0 and 7. The pair is
                        // ordered so p1→p2 keeps its original direction (positive dot product).
                        if (pts.Count >= 2)
                        {
                            Point3d best1 = pts[0], best2 = pts[1];
                            double maxDist = best1.DistanceTo(best2);
                            for (int i = 0; i < pts.Count; i++)
                                for (int j = i + 1; j < pts.Count; j++)
                                {
                                    double d = pts[i].DistanceTo(pts[j]);
                                    if (d > maxDist) { maxDist = d; best1 = pts[i]; best2 = pts[j]; }
                                }

                            Vector3d origDir = (p2 - p1).GetNormal();
                            Vector3d newDir = (best2 - best1).GetNormal();
                            if (newDir.DotProduct(origDir) > 0) { p1 = best1; p2 = best2; }
                            else { p1 = best2; p2 = best1; }
                        }
                        else if (pts.Count == 1)
                        {
                            Point3d interPt = pts[0];
                            if (interPt.DistanceTo(p1) < interPt.DistanceTo(p2)) p1 = interPt;
                            else p2 = interPt;
                        }
                    }

                    // The direction and lateral are recomputed because snapping can change both
                    // the length and the orientation of the span.
                    Vector2d adjFwd = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
                    double totalActualSpan = adjFwd.Length;
                    Vector2d adjNorm = adjFwd.GetNormal();
                    Vector2d adjLat = new Vector2d(-adjNorm.Y, adjNorm.X);
                    // Final polyline sweeps along +sideVec (applies the "Inverter Lados" flip — the
                    // whole transversal block moves to the other side of the reference line). The
                    // preview must reproduce this geometry exactly.
                    Vector2d finalLat = adjLat;
                    if (config.HasCustomDirection) finalLat = config.CustomDirection;
                    if (config.InvertSides) finalLat = finalLat.Negate();
                    // For an oblique custom direction, the sweep is stretched so the thickness
                    // measured square to the line stays lineWidth. At 60° the cosine is 0.5, so
                    // 0.40 becomes 0.80. At a cosine of 0.1 or less, no stretch is applied, and
                    // without a custom direction the cosine is 1.
                    double adjCosAngle = Math.Abs(finalLat.DotProduct(adjLat));
                    if (adjCosAngle > 0.1) widthPerpendicular = lineWidth / adjCosAngle;

                    // Calculate centered parameters — the spacing budget uses the snapped span so
                    // the tiling truly spreads across the carriageway.
                    int numDashes = (int)Math.Floor((totalActualSpan + spacing) / (dashHeight + spacing));
                    // At least one dash is always drawn. When the span is shorter than a dash, the
                    // centering offset is clamped to 0, so that dash starts at p1 and runs past
                    // p2.
                    if (numDashes < 1) numDashes = 1;

                    double totalDashedLength = (numDashes * dashHeight) + ((numDashes - 1) * spacing);
                    double centeringOffset = (totalActualSpan - totalDashedLength) / 2.0;
                    if (centeringOffset < 0) centeringOffset = 0;

                    double currentAlongOffset = centeringOffset;
                    Point2d pt1 = new Point2d(p1.X, p1.Y);

                    // Each dash is a closed four-vertex rectangle running dashHeight along the
                    // span and widthPerpendicular along finalLat.
                    for (int i = 0; i < numDashes; i++)
                    {
                        Polyline pline = new Polyline();
                        pline.ColorIndex = config.ColorIndex;

                        Point2d start = pt1 + (adjNorm * currentAlongOffset);
                        Point2d end = start + (adjNorm * dashHeight);
                        // Transversal: widthPerp laterally and dashHeight along adjNorm directionaly
                        Point2d end2 = end + (finalLat * widthPerpendicular);
                        Point2d start2 = start + (finalLat * widthPerpendicular);

                        pline.AddVertexAt(0, start, 0, 0, 0);
                        pline.AddVertexAt(1, end, 0, 0, 0);
                        pline.AddVertexAt(2, end2, 0, 0, 0);
                        pline.AddVertexAt(3, start2, 0, 0, 0);
                        pline.Closed = true;

                        // Each dash is clipped against the cached boundaries. A null result drops
                        // that dash, so it adds no area and nothing is appended.
                        if (cachedBoundaries.Count > 0)
                        {
                            Point3d boundaryCheckPt = new Point3d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, 0);
                            pline = GeometryUtils.ClipPolylineByBoundaries(pline, cachedBoundaries, pline.StartPoint, 0.0, boundaryCheckPt);
                        }

                        if (pline != null)
                        {
                            // Area is taken after clipping and added to both the combined total
                            // and the dash-only total.
                            _lastCalculatedArea += pline.Area;
                            LastLdpArea += pline.Area;

                            // The dash is appended before its ObjectId is recorded, so dashIds
                            // holds database ids that the hatch loops can reference.
                            btr.AppendEntity(pline);
                            tr.AddNewlyCreatedDBObject(pline, true);
                            dashIds.Add(pline.ObjectId);
                        }

                        // The next dash starts one dash length plus one gap further along the
                        // span.
                        currentAlongOffset += dashHeight + spacing;
                    }

                    if (config.HasSipSymbol)
                    {
                        // SIP sits at the vertical middle of the line, laterally inside the sweep.
                        sipOrigin = pt1 + (adjNorm * (totalActualSpan / 2.0)) - (finalLat * config.SipOffset);
                        sipRot = (-finalLat).Angle - (Math.PI / 2.0); // Triangle base at sipOrigin, pointing along -finalLat
                        generateSip = true;
                    }
                }
                else // By Station/Offset
                {
                    // Station mode: a missing id or an object that is not an Alignment returns the
                    // empty collection.
                    Alignment align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (align == null) return ids;

                    double initialOffset = config.InitialOffset;
                    // The same half-width pull-back as in two-point mode, applied here to the
                    // station.
                    if (config.DrawInMiddle) initialOffset -= (lineWidth / 2.0);

                    double currentStartStation = config.StartStation + initialOffset;
                    // Clamping keeps the band on the alignment. Without InvertSides the dash runs
                    // forward by lineWidth, so on a 0–100 alignment with width 0.40 the latest
                    // start is 99.6. With InvertSides it runs backward, so the earliest start is
                    // StartingStation + lineWidth.
                    double minStartStation = align.StartingStation + (config.InvertSides ? lineWidth : 0.0);
                    double maxStartStation = align.EndingStation - (config.InvertSides ? 0.0 : lineWidth);
                    if (currentStartStation < minStartStation) currentStartStation = minStartStation;
                    if (currentStartStation > maxStartStation) currentStartStation = maxStartStation;

                    // The span across the road is LineSpacing, never less than 1.0.
                    double totalActualSpan = Math.Max(config.LineSpacing, 1.0);
                    double dashEndStation = config.InvertSides ? currentStartStation - lineWidth : currentStartStation + lineWidth;

                    // Calculate centered parameters
                    int numDashes = (int)Math.Floor((totalActualSpan + spacing) / (dashHeight + spacing));
                    if (numDashes < 1) numDashes = 1;

                    double totalDashedLength = (numDashes * dashHeight) + ((numDashes - 1) * spacing);
                    double centeringOffset = (totalActualSpan - totalDashedLength) / 2.0;
                    if (centeringOffset < 0) centeringOffset = 0;

                    // Here the dashes tile along the offset axis of the alignment, starting at
                    // LateralOffset plus the centering margin.
                    double currentLateralOffset = config.LateralOffset + centeringOffset;

                    for (int i = 0; i < numDashes; i++)
                    {
                        Polyline pline = new Polyline();
                        pline.ColorIndex = config.ColorIndex;

                        double curStart = currentLateralOffset;
                        double curEnd = currentLateralOffset + dashHeight;

                        double p1X = 0, p1Y = 0;
                        // The corners are taken in order: start station at the near offset, start
                        // station at the far offset, end station at the far offset, end station at
                        // the near offset. This closes the same four-sided loop as the two-point
                        // branch.
                        align.PointLocation(currentStartStation, curStart, ref p1X, ref p1Y);
                        pline.AddVertexAt(0, new Point2d(p1X, p1Y), 0, 0, 0);

                        double p2X = 0, p2Y = 0;
                        align.PointLocation(currentStartStation, curEnd, ref p2X, ref p2Y);
                        pline.AddVertexAt(1, new Point2d(p2X, p2Y), 0, 0, 0);

                        double p3X = 0, p3Y = 0;
                        align.PointLocation(dashEndStation, curEnd, ref p3X, ref p3Y);
                        pline.AddVertexAt(2, new Point2d(p3X, p3Y), 0, 0, 0);

                        double p4X = 0, p4Y = 0;
                        align.PointLocation(dashEndStation, curStart, ref p4X, ref p4Y);
                        pline.AddVertexAt(3, new Point2d(p4X, p4Y), 0, 0, 0);

                        pline.Closed = true;

                        if (cachedBoundaries.Count > 0)
                        {
                            // Clipping here passes no reference point, unlike the two-point
                            // branch, which passes the span midpoint.
                            pline = GeometryUtils.ClipPolylineByBoundaries(pline, cachedBoundaries, pline.StartPoint, 0.0, null);
                        }

                        if (pline != null)
                        {
                            _lastCalculatedArea += pline.Area;
                            LastLdpArea += pline.Area;

                            btr.AppendEntity(pline);
                            tr.AddNewlyCreatedDBObject(pline, true);
                            dashIds.Add(pline.ObjectId);
                        }

                        currentLateralOffset += dashHeight + spacing;
                    }

                    if (config.HasSipSymbol)
                    {
                        // SIP is placed at the MIDDLE of the single set (at middle station and middle offset)
                        double sipLateralOffset = config.LateralOffset + (totalActualSpan / 2.0);
                        double sipX = 0, sipY = 0;
                        align.PointLocation(currentStartStation, sipLateralOffset, ref sipX, ref sipY);
                        Point2d ptCenter = new Point2d(sipX, sipY);

                        // GetParameterAtDistance takes distance from the alignment start, so
                        // StartingStation is subtracted from the station. The tangent gives the
                        // along-road direction, in which the painted band was swept.
                        Vector3d tan = align.GetFirstDerivative(align.GetParameterAtDistance(currentStartStation - align.StartingStation));
                        Vector2d lateralDir = new Vector2d(tan.X, tan.Y).GetNormal();
                        // Keep SIP on the same side as the newly drawn LDP marking
                        if (config.InvertSides) lateralDir = lateralDir.Negate();

                        // SIP placed at config.SipOffset BEFORE the LDP in direction of travel (negative lateral offset)
                        sipOrigin = ptCenter - (lateralDir * config.SipOffset);
                        sipRot = (-lateralDir).Angle - (Math.PI / 2.0); // Triangle base at sipOrigin
                        generateSip = true;
                    }
                }

                // Hatch the LDP dashes if any were created
                if (dashIds.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetDatabaseDefaults();

                    hatch.Normal = new Vector3d(0.0, 0.0, 1.0);
                    hatch.Elevation = 0.0;
                    // Fill with the configured color
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)config.ColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    foreach (ObjectId id in dashIds)
                    {
                        hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });
                    }
                    hatch.EvaluateHatch(true);

                    // Hatch first, then the LDP dashes.
                    ids.Add(hatch.ObjectId);
                    foreach (ObjectId id in dashIds) ids.Add(id);
                }

                // Finally, draw the SIP symbol if requested (independently of dashIds)
                if (generateSip)
                {
                    DrawSipSymbol(btr, tr, config, sipOrigin, sipRot, cachedBoundaries, ids);
                }
            }
            catch (Exception)
            {
                // The caller's transaction sees the failure and rolls back what was drawn.
                throw;
            }

            return ids;
        }

        /// <summary>
        /// Builds a SIPSymbol at the given origin and rotation and outlines each trapezoid as a
        /// closed, hidden, white polyline. It then fills them with one white hatch, adding every id
        /// to generatedObjects and LastSipSymbolObjects.
        /// </summary>
        private void DrawSipSymbol(BlockTableRecord btr, Transaction tr, MarkingConfig config, Point2d origin, double rotation, List<Curve> boundaries, ObjectIdCollection generatedObjects)
        {
            try
            {
                Core.Models.Symbols.SIPSymbol sip = new Core.Models.Symbols.SIPSymbol();

                // Adjust parameters based on SipSpeedLimit
                // Approximate dimensions: base = 3.60m, height = 1.20m, limit = 0.2m, margin = 0.55m
                // For > 60, resize base to 6.00 and height to 2.00 maintaining similar ratio
                if (config.SipSpeedLimit != null && config.SipSpeedLimit.Contains("> 60"))
                {
                    sip.SetParameters(6.0, 2.0, 0.3, 1.0);
                }
                else
                {
                    sip.SetParameters(3.6, 1.2, 0.2, 0.55);
                }

                sip.Position = origin;
                sip.Rotation = rotation;

                List<List<Point2d>> trapezoids = sip.GenerateTrapezoids();
                List<ObjectId> sipPolyIds = new List<ObjectId>();

                foreach (var trap in trapezoids)
                {
                    Polyline pline = new Polyline();
                    // Vertices are added in the order the symbol lists them, and the polyline is
                    // closed so the last vertex joins the first.
                    for (int i = 0; i < trap.Count; i++)
                    {
                        pline.AddVertexAt(i, trap[i], 0, 0, 0);
                    }
                    pline.Closed = true;
                    pline.ColorIndex = 7; // White
                    pline.Visible = false; // Deferring visibility for preview to avoid Gizmo duplication

                    btr.AppendEntity(pline);
                    tr.AddNewlyCreatedDBObject(pline, true);

                    sipPolyIds.Add(pline.ObjectId);
                    generatedObjects.Add(pline.ObjectId);
                    // The SIP area counts the outline polylines, not the hatch, and is added to
                    // the combined total that CalculateArea returns.
                    SipSymbolObjectCount++;
                    LastSipSymbolObjects.Add(pline.ObjectId);
                    _lastCalculatedArea += pline.Area;
                    LastSipSymbolArea += pline.Area;
                }

                // Hatch them
                try
                {
                    // The SIP fill is always colour 7, whatever config.ColorIndex the dashes use.
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetDatabaseDefaults();

                    hatch.Normal = new Vector3d(0.0, 0.0, 1.0);
                    hatch.Elevation = 0.0;
                    // Explicitly White
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)7);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    foreach (ObjectId id in sipPolyIds)
                    {
                        hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });
                    }
                    hatch.EvaluateHatch(true);
                    // The hatch is recorded after all outlines, so SipSymbolObjectCount ends at
                    // the number of trapezoids plus one.
                    generatedObjects.Add(hatch.ObjectId);
                    SipSymbolObjectCount++;
                    LastSipSymbolObjects.Add(hatch.ObjectId);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Computes the swept area of the marking: the sum of the LDP dash rectangles + the SIP
        /// symbol area (if enabled). Uses the running total accumulated during drawing.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
        /// <summary>
        /// Reset and added to by Draw and DrawSipSymbol, and read only by CalculateArea.
        /// </summary>
        private double _lastCalculatedArea;
    }
}
