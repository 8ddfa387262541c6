/*
 * Draws an FTP-1 zebra pedestrian crossing as closed stripe polylines in the current space,
 * together with optional solid-hatched retention lines before and/or after it. Draw works in one
 * of two modes: two clicked points that set the crossing path, or a Civil 3D alignment where the
 * stripes are laid out by station and offset. In both modes the stripe polylines are collected
 * first and then filled by a single shared hatch. Draw also records the areas and object counts
 * that CalculateArea and the public properties report, so those values only describe the most
 * recent Draw call.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Utils;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Transversais
{
    public class Ftp1Marking : IMarkingStrategy
    {
        /// <summary>
        /// Running total of every polyline drawn in the last Draw call, covering both the crossing
        /// stripes and the retention lines; CalculateArea returns it.
        /// </summary>
        private double _lastCalculatedArea = 0.0;
        /// <summary>
        /// Holds one area per retention-line polyline that survived clipping, in drawing order.
        /// </summary>
        public List<double> LastLreAreas { get; private set; } = new List<double>();
        /// <summary>
        /// Runs in step with LastLreAreas: each entry is 1 for the polyline, or 2 when its solid
        /// hatch was also created.
        /// </summary>
        public List<int> LreObjectCounts { get; private set; } = new List<int>();

        public string Category => "Transversais";
        public string DisplayName => "FTP-1";
        public string Description => "Faixa de Travessia de Pedestres (Zebrada).";

        public string WidthLabel => "Larg. Listra (m):";
        public string DashLengthLabel => "Compr. Listra (m):";
        public string SpacingLabel => "Vão Listras (m):";
        public string LineSpacingLabel => "Largura Rua (m):";

        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 4.00;
        public double DefaultSpacing => 0.40;
        public double DefaultLineSpacing => 7.00;
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "FTP-1: Faixa de Pedestres (Zebrada)";
        public string HelpDescription => "Pintura zebrada branca paralela ao fluxo de veículos, utilizada para a travessia segura de pedestres.";
        public string HelpHint => "Mapeamento:\n• Largura (l): Largura da listra\n• Traço (t): Comprimento da listra (paralelo ao fluxo)\n• Espaço (e): Vão entre as listras\n• 2 Pontos: Os cliques definem o caminho transversal da travessia.";

        /// <summary>
        /// Sums the stripe polyline areas only; retention lines are left out of this total.
        /// </summary>
        public double LastFtpArea { get; private set; } = 0.0;
        /// <summary>
        /// Equals one for the shared stripe hatch plus one per stripe polyline, or zero when no
        /// stripe was created.
        /// </summary>
        public int FtpObjectCount { get; private set; } = 0;

        /// <summary>
        /// Returns the retention polylines and their hatches first, followed by the stripe hatch
        /// and then the stripe polylines. Every new entity is appended to the caller's transaction.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            // All per-call results are cleared first, so an early return still leaves zeroed areas
            // and counts behind.
            LastFtpArea = 0.0;
            FtpObjectCount = 0;
            LastLreAreas.Clear();
            LreObjectCounts.Clear();
            _lastCalculatedArea = 0.0;

            // Null entries and ids that do not open as a Curve are skipped; an empty list turns
            // off all clipping further down.
            List<Curve> boundaries = new List<Curve>();
            if (config.BoundaryIds != null) {
                foreach (ObjectId id in config.BoundaryIds) {
                    if (id != ObjectId.Null) {
                        Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (c != null) boundaries.Add(c);
                    }
                }
            }

            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            ObjectIdCollection createdPolylineIds = new ObjectIdCollection();

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                HostApplicationServices.WorkingDatabase.CurrentSpaceId,
                OpenMode.ForWrite);

            // Each dimension has a lower bound, so a zero or negative input still gives a drawable
            // stripe. For example, DashLength 0 becomes 0.5.
            double stripeWidth = Math.Max(config.Width, 0.1);
            double stripeLength = Math.Max(config.DashLength, 0.5);
            double stripeSpacing = Math.Max(config.Spacing, 0.1);

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Returns nothing only when both points sit exactly at the origin, which is
                    // treated as no input.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return generatedObjects;

                    // The midpoint is kept as roadCenter and is handed to the clipping helper as a
                    // reference point.
                    Point3d roadCenter = new Point3d(
                        (config.Point1.X + config.Point2.X) / 2.0,
                        (config.Point1.Y + config.Point2.Y) / 2.0,
                        0.0);

                    Point3d startP = config.Point1;
                    Point3d endP = config.Point2;

                    // roadNormal is the unit vector along the clicked crossing path. lateralDir
                    // turns it 90° counter-clockwise, which gives the default direction of traffic
                    // flow across the crossing.
                    Vector2d roadDir = new Vector2d(endP.X - startP.X, endP.Y - startP.Y);
                    Vector2d roadNormal = roadDir.GetNormal(); 
                    Vector2d lateralDir = new Vector2d(-roadNormal.Y, roadNormal.X); 

                    // A custom direction replaces the perpendicular, and InvertSides then flips
                    // whichever direction was chosen.
                    Vector2d flowDir = lateralDir;
                    if (config.HasCustomDirection)
                    {
                        flowDir = config.CustomDirection;
                    }

                    if (config.InvertSides)
                    {
                        flowDir = flowDir.Negate();
                    }

                    // The absolute cosine between flow and the perpendicular lengthens the stripe
                    // so its depth measured square to the path stays DashLength. Example: flow 60°
                    // off the perpendicular gives 0.5, so 4.0 becomes 8.0. Values of 0.1 or less
                    // are ignored so the division stays bounded.
                    double dotWithLateral = Math.Abs(flowDir.DotProduct(lateralDir));
                    double scaledStripeLength = config.DashLength;
                    if (dotWithLateral > 0.1)
                    {
                        scaledStripeLength = config.DashLength / dotWithLateral;
                    }

                    // With DrawInMiddle the crossing is pulled back by half its skewed length,
                    // which centres it on the clicked line.
                    double initialOff = config.InitialOffset;
                    if (config.DrawInMiddle) initialOff -= scaledStripeLength / 2.0;

                    // Both ends and roadCenter are shifted together along flowDir, scaled by the
                    // offset.
                    if (Math.Abs(initialOff) > 0.001)
                    {
                        Vector3d offsetVec3 = new Vector3d(flowDir.X, flowDir.Y, 0) * initialOff;
                        startP = startP + offsetVec3;
                        endP = endP + offsetVec3;
                        roadCenter = roadCenter + offsetVec3;
                    }

                    // When boundaries exist, the clicked endpoints are replaced by where the path
                    // meets the offset boundaries, so the crossing spans the kerb-to-kerb width
                    // and not the clicked length.
                    if (boundaries.Count > 0)
                    {
                        Point3d rayCenter = new Point3d((startP.X + endP.X) / 2.0, (startP.Y + endP.Y) / 2.0, 0);
                        Vector3d rayDir = (endP - startP).GetNormal();
                        // The ray runs 500 units past each clicked point, so boundaries lying
                        // outside the clicked span are still met.
                        Line rayLine = new Line(startP - rayDir * 500.0, endP + rayDir * 500.0);
                        
                        List<Point3d> boundaryPoints = new List<Point3d>();
                        foreach (var b in boundaries)
                        {
                            // Each boundary is offset by BoundaryOffset, using the ray midpoint as
                            // reference, then extended 500 units before intersecting. Both
                            // temporary curves are disposed in every case.
                            Curve offB = GeometryUtils.GetOffsetBoundary(b, config.BoundaryOffset, rayCenter);
                            if (offB != null)
                            {
                                Curve extOff = GeometryUtils.ExtendCurvePhysically(offB, 500.0);
                                Point3dCollection iPts = new Point3dCollection();
                                extOff.IntersectWith(rayLine, Intersect.ExtendNone, iPts, IntPtr.Zero, IntPtr.Zero);
                                // Only the first intersection found per boundary is kept.
                                if (iPts.Count > 0) boundaryPoints.Add(iPts[0]);
                                extOff.Dispose();
                                offB.Dispose();
                            }
                        }
                        rayLine.Dispose();

                        // With two or more hits, the farthest-apart pair is picked, which is the
                        // widest span across all the boundaries.
                        if (boundaryPoints.Count >= 2)
                        {
                            Point3d bP1 = boundaryPoints[0];
                            Point3d bP2 = boundaryPoints[1];
                            
                            double maxD = bP1.DistanceTo(bP2);
                            for (int i = 0; i < boundaryPoints.Count; i++)
                            {
                                for (int k = i + 1; k < boundaryPoints.Count; k++)
                                {
                                    double d = boundaryPoints[i].DistanceTo(boundaryPoints[k]);
                                    if (d > maxD)
                                    {
                                        maxD = d;
                                        bP1 = boundaryPoints[i];
                                        bP2 = boundaryPoints[k];
                                    }
                                }
                            }

                            // The original start-to-end order is kept, because reversing it would
                            // flip the rotated perpendicular and with it the default flow side.
                            Vector3d currentRayDir = (endP - startP).GetNormal();
                            Vector3d bRayDir = (bP2 - bP1).GetNormal();
                            if (bRayDir.DotProduct(currentRayDir) > 0)
                            {
                                startP = bP1;
                                endP = bP2;
                            }
                            else
                            {
                                startP = bP2;
                                endP = bP1;
                            }
                        }
                        else if (boundaryPoints.Count == 1)
                        {
                            // A single hit replaces only the nearer clicked end, and the other end
                            // stays where it was clicked.
                            Point3d bPt = boundaryPoints[0];
                            if (bPt.DistanceTo(startP) < bPt.DistanceTo(endP))
                                startP = bPt;
                            else
                                endP = bPt;
                        }
                    }

                    // All directions are worked out again from the clipped ends, since the path
                    // may have turned and its length now equals the road width.
                    Vector2d clippedDir = new Vector2d(endP.X - startP.X, endP.Y - startP.Y);
                    double clippedStripeLen = clippedDir.Length;
                    Vector2d clippedNormal = clippedDir.GetNormal();
                    Vector2d clippedLateralDir = new Vector2d(-clippedNormal.Y, clippedNormal.X);
                    
                    Vector2d clippedFlowDir = clippedLateralDir;
                    if (config.HasCustomDirection)
                    {
                        clippedFlowDir = config.CustomDirection;
                    }
                    if (config.InvertSides)
                    {
                        clippedFlowDir = clippedFlowDir.Negate();
                    }

                    // The clamped stripeLength is skewed the same way as before, but against the
                    // clipped path. clippedDotWithLateral is reused later for the retention sizes.
                    double clippedDotWithLateral = Math.Abs(clippedFlowDir.DotProduct(clippedLateralDir));
                    if (clippedDotWithLateral > 0.1)
                    {
                        stripeLength /= clippedDotWithLateral; 
                    }

                    Point2d p1_2d = new Point2d(startP.X, startP.Y);

                    // This is the largest count that fits n widths and n-1 gaps into the path,
                    // with at least one. Example: length 7.0, width 0.4, gap 0.4 gives floor(7.4 /
                    // 0.8) = 9.
                    int numStripes = (int)Math.Floor((clippedStripeLen + stripeSpacing) / (stripeWidth + stripeSpacing));
                    if (numStripes < 1) numStripes = 1;

                    // The leftover is split evenly between both ends. In the example, span = 9·0.4
                    // + 8·0.4 = 6.8, so the first stripe starts 0.1 in. When the path is shorter
                    // than one stripe, startAlong goes negative and the single stripe overhangs
                    // both ends equally.
                    double totalSpan = numStripes * stripeWidth + (numStripes - 1) * stripeSpacing;
                    double startAlong = (clippedStripeLen - totalSpan) / 2.0;

                    for (int i = 0; i < numStripes; i++)
                    {
                        double currentAlong = startAlong + i * (stripeWidth + stripeSpacing);

                        Polyline segment = new Polyline();
                        segment.ColorIndex = config.ColorIndex;

                        // Each stripe is a parallelogram. One side of stripeWidth lies along the
                        // path, and the other runs stripeLength along the flow direction.
                        Point2d v1 = p1_2d + clippedNormal * currentAlong;
                        Point2d v2 = v1 + clippedFlowDir * stripeLength;
                        Point2d v3 = v2 + clippedNormal * stripeWidth;
                        Point2d v4 = v1 + clippedNormal * stripeWidth;

                        segment.AddVertexAt(0, v1, 0, 0, 0);
                        segment.AddVertexAt(1, v2, 0, 0, 0);
                        segment.AddVertexAt(2, v3, 0, 0, 0);
                        segment.AddVertexAt(3, v4, 0, 0, 0);
                        segment.Closed = true;

                        // A null from the clipping helper means the stripe is dropped. Kept
                        // stripes are only gathered here, and they are hatched together after both
                        // modes.
                        if (boundaries.Count > 0)
                            segment = GeometryUtils.ClipPolylineByBoundaries(segment, boundaries, segment.StartPoint, config.BoundaryOffset, roadCenter);

                        if (segment != null)
                        {
                            btr.AppendEntity(segment);
                            tr.AddNewlyCreatedDBObject(segment, true);
                            createdPolylineIds.Add(segment.ObjectId);
                        }
                    }

                    // Distance and width of the retention line are skewed by the same cosine as
                    // the stripes, so their depth square to the path matches the configured
                    // values.
                    if (config.HasRetention)
                    {
                        double rDist = config.RetentionDistance;
                        double rWidth = config.RetentionWidth;
                        double rDistScaled = rDist;
                        double rWidthScaled = rWidth;
                        if (clippedDotWithLateral > 0.1)
                        {
                            rDistScaled = rDist / clippedDotWithLateral;
                            rWidthScaled = rWidth / clippedDotWithLateral;
                        }

                        bool isOneWay = config.RetentionOneWay;
                        bool isBoth = config.RetentionBoth;
                        bool invFlow = config.RetentionInvertFlow;

                        // isBefore places the rectangle behind the stripes' starting edge, against
                        // the flow direction. Otherwise it goes beyond their far edge, which is
                        // why stripeLength is added.
                        Action<Point2d, Point2d, bool> drawRetentionLine = (pStart, pEnd, isBefore) =>
                        {
                            Polyline p = new Polyline();
                            p.ColorIndex = config.RetentionColorIndex;

                            Point2d p1 = pStart;
                            Point2d p2 = pEnd;
                            Point2d p3;
                            Point2d p4;

                            if (isBefore)
                            {
                                p1 = pStart - clippedFlowDir * rDistScaled;
                                p2 = pEnd - clippedFlowDir * rDistScaled;
                                p3 = p2 - clippedFlowDir * rWidthScaled;
                                p4 = p1 - clippedFlowDir * rWidthScaled;
                            }
                            else
                            {
                                p1 = pStart + clippedFlowDir * (stripeLength + rDistScaled);
                                p2 = pEnd + clippedFlowDir * (stripeLength + rDistScaled);
                                p3 = p2 + clippedFlowDir * rWidthScaled;
                                p4 = p1 + clippedFlowDir * rWidthScaled;
                            }

                            p.AddVertexAt(0, p1, 0, 0, 0);
                            p.AddVertexAt(1, p2, 0, 0, 0);
                            p.AddVertexAt(2, p3, 0, 0, 0);
                            p.AddVertexAt(3, p4, 0, 0, 0);
                            p.Closed = true;

                            // A clipped-away line adds nothing to the areas or the counts.
                            if (boundaries.Count > 0)
                                p = GeometryUtils.ClipPolylineByBoundaries(p, boundaries, p.StartPoint, config.BoundaryOffset, roadCenter);

                            if (p != null)
                            {
                                // The area is taken after clipping but before the entity is
                                // appended.
                                _lastCalculatedArea += p.Area;
                                LastLreAreas.Add(p.Area);
                                
                                btr.AppendEntity(p);
                                tr.AddNewlyCreatedDBObject(p, true);

                                generatedObjects.Add(p.ObjectId);
                                int objCount = 1;

                                // The hatch is made database-resident before its loop is appended,
                                // because the loop refers to the polyline by ObjectId. Any failure
                                // while hatching is swallowed, which leaves only the polyline and
                                // a count of 1.
                                try
                                {
                                    Hatch h = new Hatch();
                                    btr.AppendEntity(h);
                                    tr.AddNewlyCreatedDBObject(h, true);
                                    h.SetDatabaseDefaults();
                                    h.Normal = Vector3d.ZAxis;
                                    h.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.RetentionColorIndex);
                                    h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                                    h.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new[] { p.ObjectId }));
                                    h.EvaluateHatch(true);
                                    generatedObjects.Add(h.ObjectId);
                                    objCount++;
                                }
                                catch { }

                                LreObjectCounts.Add(objCount);
                            }
                        };

                        // The one-way mode draws one full-width line, on the approach side unless
                        // RetentionInvertFlow is set.
                        if (isOneWay)
                        {
                            drawRetentionLine(p1_2d, p1_2d + clippedNormal * clippedStripeLen, !invFlow);
                        }
                        else if (isBoth)
                        {
                            // Both-ways draws the same full-width span on both sides of the
                            // crossing.
                            Point2d endPt = p1_2d + clippedNormal * clippedStripeLen;
                            drawRetentionLine(p1_2d, endPt, !invFlow);
                            drawRetentionLine(p1_2d, endPt, invFlow);
                        }
                        else
                        {
                            // The default mode splits the path in half. The far half gets the line
                            // on one side and the near half gets it on the other, one per
                            // approaching half of the road.
                            Point2d mid = p1_2d + clippedNormal * (clippedStripeLen / 2.0);
                            Point2d endPt = p1_2d + clippedNormal * clippedStripeLen;

                            drawRetentionLine(mid, endPt, !invFlow); 
                            drawRetentionLine(p1_2d, mid, invFlow); 
                        }
                    }
                }
                else
                {
                    // In alignment mode the crossing is placed by station along the alignment and
                    // by lateral offset across it. The method returns nothing when alignmentId
                    // does not open as an Alignment.
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedObjects;

                    // This centring uses the unskewed DashLength, since no skew applies to an
                    // alignment.
                    double initialOff = config.InitialOffset;
                    if (config.DrawInMiddle) initialOff -= config.DashLength / 2.0;

                    // The start station is clamped into the alignment's station range. staEnd is
                    // also capped at the ending station, so a crossing near the end of the
                    // alignment gets shorter stripes.
                    double staStart = config.StartStation + initialOff;
                    if (staStart < alignment.StartingStation) staStart = alignment.StartingStation;
                    if (staStart > alignment.EndingStation) staStart = alignment.EndingStation;

                    // Here the road width sets how far across the stripes reach, with a minimum of
                    // 1.0.
                    double lineSpacing = Math.Max(config.LineSpacing, 1.0);
                    double staEnd = Math.Min(staStart + stripeLength, alignment.EndingStation);

                    // InvertSides makes the stripes step toward negative offsets and not positive
                    // ones.
                    int directionSign = config.InvertSides ? -1 : 1;
                    double initialOffset = config.LateralOffset;

                    // currentSpan only counts the steps, and the real position is tracked in
                    // initialOffset. Stripes are laid from LateralOffset without centring.
                    // Example: width 7.0 with step 0.8 runs at 0, 0.8, … 6.4, giving 9 stripes,
                    // the last reaching 6.8.
                    for (double currentSpan = 0.0; currentSpan < lineSpacing; currentSpan += stripeWidth + stripeSpacing)
                    {
                        Polyline stripeSegment = new Polyline();
                        stripeSegment.ColorIndex = config.ColorIndex;

                        // Each stripe spans stripeWidth of offset and runs from staStart to
                        // staEnd, with its four corners read from the alignment by station and
                        // offset.
                        double currentOffEnd = initialOffset + directionSign * stripeWidth;
                        double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;

                        alignment.PointLocation(staStart, initialOffset, ref x1, ref y1);
                        stripeSegment.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);

                        alignment.PointLocation(staEnd, initialOffset, ref x2, ref y2);
                        stripeSegment.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);

                        alignment.PointLocation(staEnd, currentOffEnd, ref x3, ref y3);
                        stripeSegment.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);

                        alignment.PointLocation(staStart, currentOffEnd, ref x4, ref y4);
                        stripeSegment.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);

                        stripeSegment.Closed = true;

                        // Unlike the two-point mode, no reference point is passed to the clipping
                        // helper here.
                        if (boundaries.Count > 0)
                            stripeSegment = GeometryUtils.ClipPolylineByBoundaries(stripeSegment, boundaries, stripeSegment.StartPoint, config.BoundaryOffset);

                        if (stripeSegment != null)
                        {
                            btr.AppendEntity(stripeSegment);
                            tr.AddNewlyCreatedDBObject(stripeSegment, true);
                            createdPolylineIds.Add(stripeSegment.ObjectId);
                        }

                        // The offset moves one stripe plus one gap in the chosen direction after
                        // each stripe, whether or not that stripe survived clipping.
                        initialOffset += directionSign * (stripeWidth + stripeSpacing);
                    }

                    if (config.HasRetention)
                    {
                        bool isOneWay = config.RetentionOneWay;
                        bool isBoth = config.RetentionBoth;
                        bool invFlow = config.RetentionInvertFlow;
                        double rDist = config.RetentionDistance;
                        double rWidth = config.RetentionWidth;

                        // off1 and off2 set the lateral extent of the rectangle. The stations come
                        // from rDist and rWidth, measured back from staStart or forward from
                        // staEnd.
                        Action<bool, double, double> drawRetentionRect = (isBefore, off1, off2) =>
                        {
                            Polyline pR = new Polyline();
                            pR.ColorIndex = config.RetentionColorIndex;

                            double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;
                            // Before the crossing: from staStart − rDist back to staStart − rDist
                            // − rWidth. After: from staEnd + rDist + rWidth back to staEnd +
                            // rDist. Example: staStart 100, rDist 1.6, rWidth 0.4 gives 98.4 to
                            // 98.0.
                            double startDist = isBefore ? (staStart - rDist) : (staEnd + rDist + rWidth);
                            double endDist = isBefore ? (staStart - rDist - rWidth) : (staEnd + rDist);
                            // Both stations are kept inside the alignment range, so a line near either
                            // end of the alignment comes out thinner instead of failing.
                            startDist = Math.Max(alignment.StartingStation, Math.Min(startDist, alignment.EndingStation));
                            endDist = Math.Max(alignment.StartingStation, Math.Min(endDist, alignment.EndingStation));

                            alignment.PointLocation(startDist, off1, ref x1, ref y1);
                            alignment.PointLocation(startDist, off2, ref x2, ref y2);
                            alignment.PointLocation(endDist, off2, ref x3, ref y3);
                            alignment.PointLocation(endDist, off1, ref x4, ref y4);

                            pR.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                            pR.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                            pR.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                            pR.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                            pR.Closed = true;

                            if (boundaries.Count > 0)
                                pR = GeometryUtils.ClipPolylineByBoundaries(pR, boundaries, pR.StartPoint, config.BoundaryOffset);

                            if (pR != null)
                            {
                                _lastCalculatedArea += pR.Area;
                                LastLreAreas.Add(pR.Area);

                                btr.AppendEntity(pR);
                                tr.AddNewlyCreatedDBObject(pR, true);

                                generatedObjects.Add(pR.ObjectId);
                                int objCount = 1;

                                try
                                {
                                    Hatch h = new Hatch();
                                    btr.AppendEntity(h);
                                    tr.AddNewlyCreatedDBObject(h, true);
                                    h.SetDatabaseDefaults();
                                    h.Normal = Vector3d.ZAxis;
                                    h.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.RetentionColorIndex);
                                    h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                                    h.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new[] { pR.ObjectId }));
                                    h.EvaluateHatch(true);
                                    generatedObjects.Add(h.ObjectId);
                                    objCount++;
                                }
                                catch { }

                                LreObjectCounts.Add(objCount);
                            }
                        };

                        // offA to offB covers the whole striped width on the side set by
                        // directionSign.
                        double offA = config.LateralOffset;
                        double offB = config.LateralOffset + directionSign * lineSpacing;

                        if (isOneWay)
                        {
                            drawRetentionRect(!invFlow, offA, offB);
                        }
                        else if (isBoth)
                        {
                            drawRetentionRect(!invFlow, offA, offB);
                            drawRetentionRect(invFlow, offA, offB);
                        }
                        else
                        {
                            // midOff splits the width into two halves for the two-way case.
                            double midOff = config.LateralOffset + directionSign * (lineSpacing / 2.0);

                            // The swap under InvertSides means the half at the greater signed
                            // offset always gets the !invFlow line. Example, without inversion:
                            // 3.5..7.0 gets it. With inversion: 0..−3.5 gets it.
                            if (!config.InvertSides)
                            {
                                drawRetentionRect(!invFlow, midOff, offB);
                                drawRetentionRect(invFlow, offA, midOff);
                            }
                            else
                            {
                                drawRetentionRect(invFlow, midOff, offB);
                                drawRetentionRect(!invFlow, offA, midOff);
                            }
                        }
                    }
                }

                // All stripes share one hatch using config.HatchPattern, with one loop per stripe
                // polyline. If no stripe was kept, no hatch is made.
                if (createdPolylineIds.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.ColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                    foreach (ObjectId polyId in createdPolylineIds)
                    {
                        hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new[] { polyId }));
                    }
                    hatch.EvaluateHatch(true);
                    generatedObjects.Add(hatch.ObjectId);
                    FtpObjectCount++;

                    // Stripe polylines go into the result after the hatch. Their areas are read
                    // again from the database, so the totals reflect each clipped shape.
                    foreach (ObjectId polyId in createdPolylineIds)
                    {
                        generatedObjects.Add(polyId);
                        FtpObjectCount++;

                        Polyline polyToMeasure = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                        if (polyToMeasure != null)
                        {
                            LastFtpArea += polyToMeasure.Area;
                            _lastCalculatedArea += polyToMeasure.Area;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the caller decides what to do with the
                // transaction that already holds any entities appended so far.
                Logger.Error("ERRO NA FTP-1", ex);
                throw;
            }

            return generatedObjects;
        }

        /// <summary>
        /// Both arguments are ignored, and the result is the total from the last Draw call, stripes
        /// plus retention lines. Draw must therefore run first; otherwise this returns 0.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
