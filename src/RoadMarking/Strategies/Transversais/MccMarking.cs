/*
 * Draws a crossing marking made of two rows of filled square blocks, with an optional coloured
 * band between the rows and optional retention bands beyond them. It works either between two
 * picked points or along a Civil 3D alignment. Draw resets the per-run state and reads the
 * optional boundary curves. It then builds closed polylines for the band, the squares and the
 * retention bands, clips each one when boundaries exist, and appends those that remain to the
 * current space. After that it adds hatches over them and records their areas, which CalculateArea
 * and LastMccArea report until the next Draw.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Utils;
using RoadMarking.Infrastructure;
using System;
using System.Collections.Generic;

namespace RoadMarking.Strategies.Transversais
{
    /// <summary>
    /// The label properties reuse the generic MarkingConfig fields for this marking. Width is the
    /// square side and row depth, Spacing the gap between squares, and LineSpacing the distance
    /// between the two rows. DashLength is read only in alignment mode, as the lateral extent of
    /// the squares.
    /// </summary>
    public class MccMarking : IMarkingStrategy
    {
        public string Category => "Transversais";
        public string DisplayName => "MCC";
        public string Description => "Marcação de Cruzamento Rodocicloviário.";

        public string WidthLabel => "Base/Altura (m):";
        public string DashLengthLabel => "Largura Via (m):";
        public string SpacingLabel => "Espaço (m):";
        public string LineSpacingLabel => "Larg. Ciclovia (m):";

        /// <summary>
        /// With these defaults in alignment mode, squares 0.40 wide with 0.40 gaps over a 7.0
        /// extent start at 0, 0.8, … 6.4, which gives nine squares per row.
        /// </summary>
        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 7.0;
        public double DefaultSpacing => 0.40;
        public double DefaultLineSpacing => 2.0;
        public int DefaultColorIndex => 7; // Branco
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";
        public string HelpTitle => "MCC: Marcação Rodocicloviária";
        public string HelpDescription => "Indica cruzamento entre pista de rolamento e ciclovia. Composta por duas linhas tracejadas e fundo colorido.";
        public string HelpHint => "Mapeamento:\n• Base/Altura: Lado dos quadrados\n• Espaço: Vão entre quadrados\n• Largura Ciclovia: Distância entre as duas linhas de quadrados.";

        /// <summary>
        /// Sum of the areas of every polyline kept in the last Draw: background band, squares and
        /// retention bands. CalculateArea returns it.
        /// </summary>
        private double _lastCalculatedArea = 0;
        /// <summary>
        /// Set at the end of Draw as the total area minus the retention band areas, so it covers
        /// the background band plus the squares.
        /// </summary>
        public double LastMccArea { get; private set; }
        /// <summary>
        /// One entry per retention polyline, in creation order. Each is 1 when only the polyline
        /// was returned, or 2 when its hatch was also created. The hatch id directly follows the
        /// polyline id in the returned collection.
        /// </summary>
        public List<int> LreObjectCounts { get; private set; } = new List<int>();
        /// <summary>
        /// Areas of the retention polylines after clipping, in the same order as LreObjectCounts.
        /// </summary>
        public List<double> LastLreAreas { get; private set; } = new List<double>();

        /// <summary>
        /// Returns the ids of the created hatches and polylines and works inside the caller's
        /// transaction. Every per-run field and list is cleared first, so after the call they
        /// describe only this run. Any exception is logged and rethrown.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            var generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0;
            LreObjectCounts.Clear();
            LastLreAreas.Clear();
            LastMccArea = 0;
            
            try
            {
                // Entities go into the current space of the active document's database, so the
                // transaction has to belong to that database.
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Invalid ids and objects that are not curves are skipped without error. An empty
                // list turns off every clipping step below, and the geometry is then drawn
                // unclipped.
                var boundaries = new List<Curve>();
                if (config.BoundaryIds != null)
                {
                    foreach (var bId in config.BoundaryIds)
                    {
                        if (bId.IsValid)
                        {
                            var bEnt = tr.GetObject(bId, OpenMode.ForRead) as Curve;
                            if (bEnt != null) boundaries.Add(bEnt);
                        }
                    }
                }

                ObjectIdCollection mccPolys = new ObjectIdCollection();
                // Stays Null unless a background polygon is created and survives clipping. The
                // background hatch at the end is made only when this holds an id.
                ObjectId bkgPolyId = ObjectId.Null; // El hatch se creará al final como evaluado

                // Retention polylines are gathered here and get their hatches only after the
                // square hatch is built.
                List<ObjectId> lrePolys = new List<ObjectId>();

                // Para este módulo, la Base es Config.Width y el gap es Config.Spacing
                double quadSize = config.Width; 
                double gapBetweenQuads = config.Spacing;
                // Starts equal to the square side. Only rowDepth is stretched by the skew factor
                // later, so on a slanted flow the blocks become parallelograms whose side along
                // the line stays Width.
                double rowDepth = config.Width; 

                // Two-point mode: squares are spaced along the p1→p2 line and the two rows are
                // stacked along flowDir away from that line.
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    Point3d p1 = config.Point1;
                    Point3d p2 = config.Point2;

                    // Direção principal (ao longo da via)
                    Vector2d rawDir = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
                    Vector2d roadDir = rawDir.GetNormal();

                    // Perpendicular (ao longo do fluxo das ciclovias)
                    Vector2d alongFlowDir = new Vector2d(-roadDir.Y, roadDir.X); 
                    Vector2d flowDir = alongFlowDir;

                    // Apply Custom Direction if defined
                    if (config.HasCustomDirection)
                    {
                        // A custom direction replaces the perpendicular completely. The inversion
                        // below is applied after it, so InvertSides also flips a custom direction.
                        flowDir = config.CustomDirection;
                    }
                    
                    // Invert if requested
                    if (config.InvertSides)
                    {
                        flowDir = flowDir.Negate();
                    }
                    
                    // Ajuste por ângulo de skew (LRE paralela ao fluxo)
                    double skewFactor = Math.Abs(flowDir.DotProduct(alongFlowDir));
                    double markingRoadDimension = config.Width;
                    double markingFlowDimension = config.LineSpacing;
                    if (skewFactor > 0.1)
                    {
                        markingRoadDimension = config.Width / skewFactor;
                        markingFlowDimension = config.LineSpacing / skewFactor;
                    }

                    // These first-pass dimensions only feed this start offset. The rows themselves
                    // are sized again further down from the final line.
                    double finalOffsetStart = config.InitialOffset;
                    if (config.DrawInMiddle)
                    {
                        // Total depth is two rows plus the gap between them, so InitialOffset then
                        // names the centre of the marking. With defaults and no skew: 0.4·2 + 2.0
                        // = 2.8, so the start moves back by 1.4.
                        double markingTotalDepth = (markingRoadDimension * 2) + markingFlowDimension;
                        finalOffsetStart -= markingTotalDepth / 2.0;
                    }

                    // Both picked points slide along flowDir by the start offset. Offsets under
                    // 0.001 are ignored.
                    if (Math.Abs(finalOffsetStart) > 0.001)
                    {
                        var shiftVec = new Vector3d(flowDir.X, flowDir.Y, 0) * finalOffsetStart;
                        p1 = p1 + shiftVec; p2 = p2 + shiftVec;
                    }

                    // Clipping Automático para Linha 1 (1ª Área de quadrados): Usa a via inteira de referência
                    Point3d? roadCenter = null;
                    // With boundaries, the picked segment is replaced by the stretch of its line
                    // that lies between the offset boundaries. roadCenter, the midpoint after the
                    // shift, is the reference point passed to the offset and clipping helpers.
                    if (boundaries.Count > 0)
                    {
                        roadCenter = new Point3d((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, 0);
                        Vector3d lineDir = (p2 - p1).GetNormal();
                        // The line is extended 500 units past each picked point so that boundaries
                        // beyond the picks are still hit. The temporary curves are disposed
                        // because they are never added to the database.
                        Line linhaCentro = new Line(p1 - (lineDir * 500), p2 + (lineDir * 500));
                        var intersVizinhas = new List<Point3d>();
                        foreach (Curve b in boundaries)
                        {
                            Curve bOffset = GeometryUtils.GetOffsetBoundary(b, config.BoundaryOffset, roadCenter.Value);
                            if (bOffset != null)
                            {
                                Curve bExt = GeometryUtils.ExtendCurvePhysically(bOffset, 500.0);
                                Point3dCollection pts = new Point3dCollection();
                                bExt.IntersectWith(linhaCentro, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
                                // Only the first intersection of each boundary with the line is
                                // recorded.
                                if (pts.Count > 0) intersVizinhas.Add(pts[0]);
                                bExt.Dispose();
                                bOffset.Dispose();
                            }
                        }
                        linhaCentro.Dispose();
                        // With two or more hits, the farthest-apart pair is found by checking
                        // every pair, so the line spans the widest boundary envelope. The
                        // dot-product test keeps the original p1→p2 direction. For a line picked
                        // left to right with hits at x = −3, 1 and 4, p1 becomes −3 and p2 becomes
                        // 4.
                        if (intersVizinhas.Count >= 2)
                        {
                            Point3d pMax1 = intersVizinhas[0]; Point3d pMax2 = intersVizinhas[1];
                            double maxDist = pMax1.DistanceTo(pMax2);
                            for (int i = 0; i < intersVizinhas.Count; i++)
                                for (int j = i + 1; j < intersVizinhas.Count; j++)
                                {
                                    double d = intersVizinhas[i].DistanceTo(intersVizinhas[j]);
                                    if (d > maxDist) { maxDist = d; pMax1 = intersVizinhas[i]; pMax2 = intersVizinhas[j]; }
                                }
                            Vector3d vLine = p2 - p1;
                            Vector3d nLine = vLine.GetNormal();
                            Vector3d vMax = pMax2 - pMax1;
                            Vector3d nMax = vMax.GetNormal();
                            if (nMax.DotProduct(nLine) > 0) { p1 = pMax1; p2 = pMax2; }
                            else { p1 = pMax2; p2 = pMax1; }
                        }
                        else if (intersVizinhas.Count == 1)
                        {
                            // A single hit replaces whichever picked point is closer to it, which
                            // trims only that end.
                            Point3d pSoleIntersect = intersVizinhas[0];
                            if (pSoleIntersect.DistanceTo(p1) < pSoleIntersect.DistanceTo(p2)) p1 = pSoleIntersect;
                            else p2 = pSoleIntersect;
                        }
                    }

                    // From here on everything is measured from the final p1: uAlong runs along the
                    // line and vAcross is its counter-clockwise normal.
                    Vector2d vAlong = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
                    double lineLength = vAlong.Length;
                    Vector2d uAlong = vAlong.GetNormal(); // Direção do FLUXO VIÁRIO
                    Vector2d vAcross = new Vector2d(-uAlong.Y, uAlong.X); // Direção ATRAVESSAR VIA

                    // flowDir is rebuilt from the final line using the same custom-direction and
                    // inversion rules as the first pass.
                    flowDir = vAcross;
                    if (config.HasCustomDirection)
                    {
                        flowDir = config.CustomDirection;
                    }
                    if (config.InvertSides)
                    {
                        flowDir = flowDir.Negate();
                    }

                    // Same cosine scaling as before, now applied to the actual row depth and row
                    // gap. Because flowDir is a unit vector, moving rowDepth/cos along it gives a
                    // perpendicular depth of exactly Width.
                    double flowSkew = Math.Abs(flowDir.DotProduct(vAcross));
                    double flowSpacing = config.LineSpacing;
                    if (flowSkew > 0.1)
                    {
                        rowDepth /= flowSkew;
                        flowSpacing = config.LineSpacing / flowSkew;
                    }

                    Point2d basePoint = new Point2d(p1.X, p1.Y);

                    // Fits n squares and n−1 gaps into the line: floor((L + gap)/(size + gap)).
                    // For L = 7.0 with 0.4 squares and 0.4 gaps, 7.4/0.8 = 9.25 gives 9 squares.
                    // They take 9·0.4 + 8·0.4 = 6.8, and the 0.1 left at each end centres the row.
                    int numGroups = (int)Math.Floor((lineLength + gapBetweenQuads) / (quadSize + gapBetweenQuads));
                    
                    // Overlap Fix for extremely short target segments
                    if (numGroups < 1) numGroups = 1;

                    // When numGroups was forced to 1 on a line shorter than one square,
                    // widthEachSet exceeds lineLength. startOffsetAlong is then negative, and the
                    // single square overhangs both ends equally.
                    double widthEachSet = numGroups * quadSize + (numGroups - 1) * gapBetweenQuads;
                    double startOffsetAlong = (lineLength - widthEachSet) / 2.0;

                    // Backdrop da MCC (Generated object is pushing the background Hatch)
                    if (config.PaintBackground)
                    {
                        // The band fills the space between the rows: it starts rowDepth along
                        // flowDir from p1, is flowSpacing deep, and runs the full line length
                        // rather than only the span of the squares.
                        Polyline backPoly = new Polyline();
                        backPoly.ColorIndex = config.SecondaryColorIndex;

                        var bkgBase1 = basePoint + flowDir * rowDepth;
                        var bkgBase2 = bkgBase1 + flowDir * flowSpacing;
                        var bkgBase3 = bkgBase2 + uAlong * lineLength;
                        var bkgBase4 = bkgBase1 + uAlong * lineLength;

                        backPoly.AddVertexAt(0, bkgBase1, 0, 0, 0);
                        backPoly.AddVertexAt(1, bkgBase2, 0, 0, 0);
                        backPoly.AddVertexAt(2, bkgBase3, 0, 0, 0);
                        backPoly.AddVertexAt(3, bkgBase4, 0, 0, 0);
                        backPoly.Closed = true;

                        if (boundaries.Count > 0)
                        {
                            // The clip may replace the polyline or return null. A null result
                            // drops the band, and the background hatch is then skipped.
                            backPoly = GeometryUtils.ClipPolylineByBoundaries(backPoly, boundaries, backPoly.StartPoint, config.BoundaryOffset, roadCenter);
                        }

                        if (backPoly != null)
                        {
                            btr.AppendEntity(backPoly);
                            tr.AddNewlyCreatedDBObject(backPoly, true);
                            bkgPolyId = backPoly.ObjectId;
                            _lastCalculatedArea += backPoly.Area;
                        }
                    }

                    for (int k = 0; k < numGroups; k++)
                    {
                        // Square k starts k·(size + gap) past the centred start offset along the
                        // line. With the 7.0 example, square 3 starts at 0.1 + 3·0.8 = 2.5.
                        double currentStartKAlong = startOffsetAlong + k * (quadSize + gapBetweenQuads);

                        // Quadrado da Linha 1 (grupo baseado na intersecção com a via/markings)
                        Polyline quad1 = new Polyline();
                        quad1.ColorIndex = config.ColorIndex;
                        
                        var q1_1 = basePoint + uAlong * currentStartKAlong;
                        var q1_2 = q1_1 + flowDir * rowDepth;
                        var q1_3 = q1_2 + uAlong * quadSize;
                        var q1_4 = q1_1 + uAlong * quadSize;

                        quad1.AddVertexAt(0, q1_1, 0, 0, 0);
                        quad1.AddVertexAt(1, q1_2, 0, 0, 0);
                        quad1.AddVertexAt(2, q1_3, 0, 0, 0);
                        quad1.AddVertexAt(3, q1_4, 0, 0, 0);
                        quad1.Closed = true;

                        // Quadrado da Linha 2
                            Polyline quad2 = new Polyline();
                            quad2.ColorIndex = config.ColorIndex;
                            
                            // The second square repeats the first, shifted rowDepth + flowSpacing
                            // along flowDir. This places it on the far side of the background
                            // band.
                            var q2_1 = q1_1 + flowDir * (rowDepth + flowSpacing);
                            var q2_2 = q2_1 + flowDir * rowDepth;
                            var q2_3 = q2_2 + uAlong * quadSize;
                            var q2_4 = q2_1 + uAlong * quadSize;

                            quad2.AddVertexAt(0, q2_1, 0, 0, 0);
                            quad2.AddVertexAt(1, q2_2, 0, 0, 0);
                            quad2.AddVertexAt(2, q2_3, 0, 0, 0);
                            quad2.AddVertexAt(3, q2_4, 0, 0, 0);
                            quad2.Closed = true;

                        // Clipping Automático das Faixas (Coloridas e LREs com o Máximo Envelope)
                        if (boundaries.Count > 0)
                        {
                            // Each square is clipped on its own. A null result drops just that
                            // square, and the survivors' ids feed the combined hatch at the end.
                            quad1 = GeometryUtils.ClipPolylineByBoundaries(quad1, boundaries, quad1.StartPoint, config.BoundaryOffset, roadCenter);
                            quad2 = GeometryUtils.ClipPolylineByBoundaries(quad2, boundaries, quad2.StartPoint, config.BoundaryOffset, roadCenter);
                        }
                        // Append das faixas (objetos nativos mantendo a cor original)
                        if (quad1 != null)
                        {
                            btr.AppendEntity(quad1);
                            tr.AddNewlyCreatedDBObject(quad1, true);
                            mccPolys.Add(quad1.ObjectId);
                        }
                        if (quad2 != null)
                        {
                            btr.AppendEntity(quad2);
                            tr.AddNewlyCreatedDBObject(quad2, true);
                            mccPolys.Add(quad2.ObjectId);
                        }
                    }

                    // ---- Lógica LRE (Linha de Retenção) ----
                    if (config.HasRetention)
                    {
                        // Retention distance and width are divided by the same skew cosine as the
                        // rows, so their perpendicular sizes match the configured values.
                        double rDist = config.RetentionDistance;
                        double rWidth = config.RetentionWidth;
                        
                        // Re-calcular distâncias no espaço do corpo
                        double rDistScaled = rDist;
                        double rWidthScaled = rWidth;

                        if (flowSkew > 0.1)
                        {
                            rDistScaled = rDist / flowSkew;
                            rWidthScaled = rWidth / flowSkew;
                        }

                        bool isOneWay = config.RetentionOneWay;
                        bool isBoth = config.RetentionBoth; 
                        bool invertFlow = config.RetentionInvertFlow;

                        // O footprint total no eixo Y (Fluxo da Ciclovia)
                        double footprintLength = (rowDepth * 2) + flowSpacing;

                        // Builds one retention band between two points on the base line. With
                        // isBefore it lies behind p1's side, rDist away and rWidth deep. Otherwise
                        // it lies past the footprint. Example without skew: footprint 2.8, rDist
                        // 1.0 and rWidth 0.3 put an after-band between 3.8 and 4.1 along flowDir.
                        Action<Point2d, Point2d, bool> drawLRE = (pStart, pEnd, isBefore) =>
                        {
                            Polyline rPoly = new Polyline();
                            rPoly.ColorIndex = config.RetentionColorIndex;

                            Point2d b1, b2, b3, b4;
                            if (isBefore)
                            {
                                b1 = pStart - flowDir * rDistScaled;
                                b2 = pEnd - flowDir * rDistScaled;
                                b3 = b2 - flowDir * rWidthScaled;
                                b4 = b1 - flowDir * rWidthScaled;
                            }
                            else
                            {
                                b1 = pStart + flowDir * (footprintLength + rDistScaled);
                                b2 = pEnd + flowDir * (footprintLength + rDistScaled);
                                b3 = b2 + flowDir * rWidthScaled;
                                b4 = b1 + flowDir * rWidthScaled;
                            }

                            rPoly.AddVertexAt(0, b1, 0, 0, 0);
                            rPoly.AddVertexAt(1, b2, 0, 0, 0);
                            rPoly.AddVertexAt(2, b3, 0, 0, 0);
                            rPoly.AddVertexAt(3, b4, 0, 0, 0);
                            rPoly.Closed = true;

                            // Clipping pela área total do corpo
                            if (boundaries.Count > 0)
                            {
                                rPoly = GeometryUtils.ClipPolylineByBoundaries(rPoly, boundaries, rPoly.StartPoint, config.BoundaryOffset, roadCenter);
                            }

                            // Only a band that survives clipping is counted: its area enters the
                            // total and LastLreAreas, and its id goes to lrePolys for hatching
                            // later.
                            if (rPoly != null)
                            {
                                _lastCalculatedArea += rPoly.Area;
                                btr.AppendEntity(rPoly);
                                tr.AddNewlyCreatedDBObject(rPoly, true);
                                lrePolys.Add(rPoly.ObjectId);
                                LastLreAreas.Add(rPoly.Area);
                            }
                        };

                        // RetentionOneWay is checked before RetentionBoth, so it wins when both
                        // are set. One-way draws a single full-length band on the side picked by
                        // invertFlow.
                        if (isOneWay)
                        {
                            // Desenha do mesmo lado de pStart ao pEnd (sentido único)
                            drawLRE(basePoint, basePoint + uAlong * lineLength, !invertFlow);
                        }
                        else if (isBoth)
                        {
                            // Duplo (desenha dos dois lados)
                            Point2d endP = basePoint + uAlong * lineLength;
                            // The two calls get opposite isBefore values, so a full-length band is
                            // drawn on each side of the marking.
                            drawLRE(basePoint, endP, !invertFlow);
                            drawLRE(basePoint, endP, invertFlow);
                        }
                        else 
                        {
                            // In the default mode the line is split at its midpoint: the second
                            // half gets a band on one side and the first half on the other, giving
                            // a staggered pair.
                            Point2d midP = basePoint + uAlong * (lineLength / 2.0);
                            Point2d endP = basePoint + uAlong * lineLength;

                            // Desenha metade
                            drawLRE(midP, endP, !invertFlow);
                            drawLRE(basePoint, midP, invertFlow);
                        }
                    }
                } // end if ByTwoPoints
                else
                {
                    // ---- BY ALIGNMENT ----
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    // An id that does not open as an Alignment returns the empty collection, with
                    // the areas and lists already reset to zero and empty.
                    if (alignment == null) return generatedObjects;

                    // Same centring rule as two-point mode, but with no skew scaling: with
                    // defaults the start station moves back by 1.4.
                    double finalInitialOffsetAlign = config.InitialOffset;
                    if (config.DrawInMiddle)
                    {
                        double markingTotalDepth = (config.Width * 2.0) + config.LineSpacing;
                        finalInitialOffsetAlign -= markingTotalDepth / 2.0;
                    }

                    // The start station is clamped into the alignment's station range. Rows and
                    // bands are measured forward from this clamped value.
                    double staStart = config.StartStation + finalInitialOffsetAlign;
                    if (staStart < alignment.StartingStation) staStart = alignment.StartingStation;
                    if (staStart > alignment.EndingStation) staStart = alignment.EndingStation;

                    // Lateral extent of the squares across the alignment, never less than 1.0.
                    double varLineLength = Math.Max(config.DashLength, 1.0);

                    // Sign applied to every lateral step, so InvertSides makes the squares grow
                    // toward negative offsets.
                    double currentOffsetDirection = config.InvertSides ? -1.0 : 1.0;
                    // Lateral position of the current square. It starts at LateralOffset and moves
                    // outward after each square.
                    double driftOffset = config.LateralOffset;
                    double drawnAlongOffset = 0;

                    if (config.PaintBackground)
                    {
                        Polyline backPolyAlign = new Polyline();
                        backPolyAlign.ColorIndex = config.SecondaryColorIndex;
                        double bx1=0, by1=0, bx2=0, by2=0, bx3=0, by3=0, bx4=0, by4=0;
                        
                        // In this mode the rows lie along stations and the squares step across the
                        // alignment by offset. The band therefore spans stations staStart+Width to
                        // staStart+Width+LineSpacing and the full lateral extent from driftOffset.
                        double boOffset1 = driftOffset + (currentOffsetDirection * varLineLength);
                        double boStaStart = staStart + config.Width; 
                        double boStaEnd = boStaStart + config.LineSpacing;

                        alignment.PointLocation(boStaStart, driftOffset, ref bx1, ref by1);
                        backPolyAlign.AddVertexAt(0, new Point2d(bx1, by1), 0, 0, 0);

                        alignment.PointLocation(boStaEnd, driftOffset, ref bx2, ref by2);
                        backPolyAlign.AddVertexAt(1, new Point2d(bx2, by2), 0, 0, 0);

                        alignment.PointLocation(boStaEnd, boOffset1, ref bx3, ref by3);
                        backPolyAlign.AddVertexAt(2, new Point2d(bx3, by3), 0, 0, 0);

                        alignment.PointLocation(boStaStart, boOffset1, ref bx4, ref by4);
                        backPolyAlign.AddVertexAt(3, new Point2d(bx4, by4), 0, 0, 0);
                        
                        backPolyAlign.Closed = true;

                        if (boundaries.Count > 0)
                        {
                            // This clip, and every other one in alignment mode, passes no
                            // roadCenter reference point.
                            backPolyAlign = GeometryUtils.ClipPolylineByBoundaries(backPolyAlign, boundaries, backPolyAlign.StartPoint, config.BoundaryOffset);
                        }
                        if (backPolyAlign != null)
                        {
                            btr.AppendEntity(backPolyAlign);
                            tr.AddNewlyCreatedDBObject(backPolyAlign, true);
                            bkgPolyId = backPolyAlign.ObjectId; // Captura para ser usado como boundary no Hatch
                            _lastCalculatedArea += backPolyAlign.Area;
                        }
                    }

                    // Only each square's starting offset is compared with the extent, and squares
                    // start at LateralOffset rather than being centred. With DashLength 6.5 and
                    // 0.4/0.4 spacing, the ninth square starts at 6.4 and ends at 6.8.
                    while (drawnAlongOffset < varLineLength)
                    {
                        // Target of line thick / width
                        double startOff2 = driftOffset + (currentOffsetDirection * config.Width);
                        
                        // The same coordinate variables serve both squares; each PointLocation
                        // call overwrites them before they are used.
                        double sx1 = 0, sy1 = 0, sx2 = 0, sy2 = 0, sx3 = 0, sy3 = 0, sx4 = 0, sy4 = 0;
                        // Row 1 covers stations staStart to staStart+Width and offsets driftOffset
                        // to startOff2, one Width further out. Each block is therefore Width by
                        // Width measured in station and offset.
                        double tgR1Sta = staStart;
                        double tgR1End = staStart + config.Width;

                        // Draw Line 1
                        Polyline trechoBrancoPoly = new Polyline();
                        trechoBrancoPoly.ColorIndex = config.ColorIndex;
                        alignment.PointLocation(tgR1Sta, driftOffset, ref sx1, ref sy1);
                        trechoBrancoPoly.AddVertexAt(0, new Point2d(sx1, sy1), 0, 0, 0);
                        alignment.PointLocation(tgR1End, driftOffset, ref sx2, ref sy2);
                        trechoBrancoPoly.AddVertexAt(1, new Point2d(sx2, sy2), 0, 0, 0);
                        alignment.PointLocation(tgR1End, startOff2, ref sx3, ref sy3);
                        trechoBrancoPoly.AddVertexAt(2, new Point2d(sx3, sy3), 0, 0, 0);
                        alignment.PointLocation(tgR1Sta, startOff2, ref sx4, ref sy4);
                        trechoBrancoPoly.AddVertexAt(3, new Point2d(sx4, sy4), 0, 0, 0);
                        trechoBrancoPoly.Closed = true;

                        // Draw Line 2 (Mirroring)
                        double tgR2Sta = staStart + config.Width + config.LineSpacing;
                        // Row 2 begins Width + LineSpacing past staStart at the same offsets, so
                        // the gap between the rows matches the background band exactly.
                        double tgR2End = tgR2Sta + config.Width;
                        Polyline trechoPartnerPoly = new Polyline();
                        trechoPartnerPoly.ColorIndex = config.ColorIndex;
                        alignment.PointLocation(tgR2Sta, driftOffset, ref sx1, ref sy1);
                        trechoPartnerPoly.AddVertexAt(0, new Point2d(sx1, sy1), 0, 0, 0);
                        alignment.PointLocation(tgR2End, driftOffset, ref sx2, ref sy2);
                        trechoPartnerPoly.AddVertexAt(1, new Point2d(sx2, sy2), 0, 0, 0);
                        alignment.PointLocation(tgR2End, startOff2, ref sx3, ref sy3);
                        trechoPartnerPoly.AddVertexAt(2, new Point2d(sx3, sy3), 0, 0, 0);
                        alignment.PointLocation(tgR2Sta, startOff2, ref sx4, ref sy4);
                        trechoPartnerPoly.AddVertexAt(3, new Point2d(sx4, sy4), 0, 0, 0);
                        trechoPartnerPoly.Closed = true;

                        // Clip caso for Alignment
                        if (boundaries.Count > 0)
                        {
                            trechoBrancoPoly = GeometryUtils.ClipPolylineByBoundaries(trechoBrancoPoly, boundaries, trechoBrancoPoly.StartPoint, config.BoundaryOffset);
                            trechoPartnerPoly = GeometryUtils.ClipPolylineByBoundaries(trechoPartnerPoly, boundaries, trechoPartnerPoly.StartPoint, config.BoundaryOffset);
                        }

                        if (trechoBrancoPoly != null)
                        {
                            btr.AppendEntity(trechoBrancoPoly);
                            tr.AddNewlyCreatedDBObject(trechoBrancoPoly, true);
                            mccPolys.Add(trechoBrancoPoly.ObjectId);
                        }
                        if (trechoPartnerPoly != null)
                        {
                            btr.AppendEntity(trechoPartnerPoly);
                            tr.AddNewlyCreatedDBObject(trechoPartnerPoly, true);
                            mccPolys.Add(trechoPartnerPoly.ObjectId);
                        }

                        // Lateral position and progress counter both advance by one square plus
                        // one gap, so the loop ends once a start would reach the extent.
                        driftOffset += currentOffsetDirection * (config.Width + config.Spacing);
                        drawnAlongOffset += config.Width + config.Spacing;
                    }

                    // ---- Lógica LRE Align ----
                    if (config.HasRetention)
                    {
                        bool isOneWay = config.RetentionOneWay;
                        bool isBoth = config.RetentionBoth;
                        bool invertFlow = config.RetentionInvertFlow;
                        double rDist = config.RetentionDistance;
                        double rWidth = config.RetentionWidth;
                        // Same footprint as the rows: two Width-deep rows plus LineSpacing,
                        // measured in stations, with no skew adjustment.
                        double footprintLength = (config.Width * 2) + config.LineSpacing;

                        // Builds a retention band over the lateral range off1..off2. Before-bands
                        // run from staStart−rDist back to staStart−rDist−rWidth. After-bands lie
                        // between footprint+rDist and footprint+rDist+rWidth past staStart.
                        Action<bool, double, double> drawLRE_Align = (isBefore, off1, off2) =>
                        {
                            Polyline rPoly = new Polyline();
                            rPoly.ColorIndex = config.RetentionColorIndex;

                            double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;

                            double startS = isBefore ? staStart - rDist : staStart + footprintLength + rDist + rWidth;
                            double endS = isBefore ? staStart - rDist - rWidth : staStart + footprintLength + rDist;
                            // Both stations are kept inside the alignment range, so a band near either
                            // end of the alignment comes out thinner instead of failing.
                            startS = Math.Max(alignment.StartingStation, Math.Min(startS, alignment.EndingStation));
                            endS = Math.Max(alignment.StartingStation, Math.Min(endS, alignment.EndingStation));

                            alignment.PointLocation(startS, off1, ref x1, ref y1);
                            alignment.PointLocation(startS, off2, ref x2, ref y2);
                            alignment.PointLocation(endS, off2, ref x3, ref y3);
                            alignment.PointLocation(endS, off1, ref x4, ref y4);

                            rPoly.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                            rPoly.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                            rPoly.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                            rPoly.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                            rPoly.Closed = true;

                            if (boundaries.Count > 0)
                            {
                                rPoly = GeometryUtils.ClipPolylineByBoundaries(rPoly, boundaries, rPoly.StartPoint, config.BoundaryOffset);
                            }

                            if (rPoly != null)
                            {
                                _lastCalculatedArea += rPoly.Area;
                                btr.AppendEntity(rPoly);
                                tr.AddNewlyCreatedDBObject(rPoly, true);
                                lrePolys.Add(rPoly.ObjectId);
                                LastLreAreas.Add(rPoly.Area);
                            }
                        };

                        // Far lateral edge of the squares' nominal extent, LateralOffset ±
                        // varLineLength, so full-width bands cover the same lateral range as the
                        // rows.
                        double totalOffsetAdvance = config.LateralOffset + (currentOffsetDirection * varLineLength);

                        // One-way takes precedence over both, as in two-point mode. In both-sides
                        // mode the two calls get opposite isBefore values.
                        if (isOneWay)
                        {
                            drawLRE_Align(!invertFlow, config.LateralOffset, totalOffsetAdvance);
                        }
                        else if (isBoth)
                        {
                            drawLRE_Align(!invertFlow, config.LateralOffset, totalOffsetAdvance);
                            drawLRE_Align(invertFlow, config.LateralOffset, totalOffsetAdvance);
                        }
                        else
                        {
                            // The default mode splits the lateral extent at its middle. The far
                            // half and the near half get bands on opposite sides of the marking.
                            double midOffsetAdvance = config.LateralOffset + (currentOffsetDirection * (varLineLength / 2.0));
                            // InvertSides has already flipped the lateral direction, so the
                            // before/after choice for each half is swapped as well.
                            if (!config.InvertSides)
                            {
                                drawLRE_Align(!invertFlow, midOffsetAdvance, totalOffsetAdvance);
                                drawLRE_Align(invertFlow, config.LateralOffset, midOffsetAdvance);
                            }
                            else
                            {
                                drawLRE_Align(invertFlow, midOffsetAdvance, totalOffsetAdvance);
                                drawLRE_Align(!invertFlow, config.LateralOffset, midOffsetAdvance);
                            }
                        }
                    }

                } // end else ByAlignment

                // Cria Hatches de Background agora que temos os limites finais para evitar lag
                if (bkgPolyId != ObjectId.Null)
                {
                    // The hatch is added to the space and transaction first, then given its
                    // pattern and a single loop that refers to the background polyline by id.
                    Hatch hBkg = new Hatch();
                    btr.AppendEntity(hBkg);
                    tr.AddNewlyCreatedDBObject(hBkg, true);
                    hBkg.SetDatabaseDefaults();
                    hBkg.Normal = Vector3d.ZAxis;
                    hBkg.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.SecondaryColorIndex);
                    hBkg.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hBkg.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { bkgPolyId });
                    hBkg.EvaluateHatch(true);
                    // The hatch id is returned first, followed by the polyline it fills. The
                    // band's area was already counted when the polyline was appended.
                    generatedObjects.Add(hBkg.ObjectId);
                    generatedObjects.Add(bkgPolyId);
                }

                // Hatch final: Os polígonos do MCC (que foram clippados) são unidos por este Hatch.
                if (mccPolys.Count > 0)
                {
                    // A single hatch fills every square, one loop per polyline, using the
                    // configured pattern instead of SOLID and the squares' colour.
                    Hatch hFinal = new Hatch();
                    btr.AppendEntity(hFinal);
                    tr.AddNewlyCreatedDBObject(hFinal, true);
                    hFinal.SetDatabaseDefaults();
                    hFinal.Normal = Vector3d.ZAxis;
                    hFinal.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.ColorIndex);
                    hFinal.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                    foreach (ObjectId pid in mccPolys)
                    {
                        hFinal.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { pid });
                    }
                    hFinal.EvaluateHatch(true);
                    generatedObjects.Add(hFinal.ObjectId);
                    // Square areas are added to the running total here, not when the squares were
                    // appended, by reopening each polyline by id. Each polyline id follows the
                    // hatch id in the returned collection.
                    foreach (ObjectId pid in mccPolys)
                    {
                        generatedObjects.Add(pid);
                        _lastCalculatedArea += ((Polyline)tr.GetObject(pid, OpenMode.ForRead)).Area;
                    }
                }

                // Process LREs
                foreach (ObjectId polyId in lrePolys)
                {
                    // The polyline is returned even if its hatch fails, so the band stays
                    // selectable.
                    generatedObjects.Add(polyId); // Add the LRE polyline for HUD selection purposes
                    int objectCount = 1; // 1 for the polyline itself

                    // A failure while building the hatch is swallowed. objectCount then stays 1,
                    // and the remaining bands are still processed.
                    try
                    {
                        Hatch hLre = new Hatch();
                        btr.AppendEntity(hLre);
                        tr.AddNewlyCreatedDBObject(hLre, true);
                        hLre.SetDatabaseDefaults();
                        hLre.Normal = Vector3d.ZAxis;
                        hLre.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.RetentionColorIndex);
                        hLre.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        hLre.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { polyId });
                        hLre.EvaluateHatch(true);
                        generatedObjects.Add(hLre.ObjectId);
                        objectCount++; // 1 for the hatch
                    }
                    catch { }

                    // Keeps LreObjectCounts aligned one-to-one with lrePolys and LastLreAreas.
                    LreObjectCounts.Add(objectCount);
                }

                // Calculate separate MCC area (excluding LRE patches)
                double totalLreArea = 0;
                foreach (double lreArea in LastLreAreas)
                {
                    totalLreArea += lreArea;
                }
                // Total minus retention areas leaves background band plus squares. For example,
                // 3.0 m² of band and 2.9 m² of squares give 5.9 m² whatever the retention bands
                // add.
                LastMccArea = _lastCalculatedArea - totalLreArea;
            }
            catch (System.Exception ex)
            {
                // The bare throw rethrows the same exception with its stack trace, so the caller
                // still sees the original failure after it is logged.
                Logger.Error("ERRO NA MCC", ex);
                throw; // Let the command handler catch it and alert the user
            }

            return generatedObjects;
        }

        /// <summary>
        /// Both arguments are ignored and the value cached by the last Draw on this instance is
        /// returned. It includes the retention bands, unlike LastMccArea.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
