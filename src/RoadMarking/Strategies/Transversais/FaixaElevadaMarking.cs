/*
 * Draws a raised pedestrian crossing into the active AutoCAD drawing. The crossing is made of a
 * dark background band, white stripes across it, a ramp band on each side with alternating
 * triangles, and optional retention bands, and each shape is a closed polyline with a solid hatch.
 * Draw reads the boundary curves and, in two-point mode, builds a temporary line for DrawMarking.
 * DrawMarking trims the endpoints to the boundaries, works out a flow direction and sends every
 * shape through DrawSolidRectangle or DrawTriangle. Those two helpers clip the shape, append it
 * and add its polygon area to a shared running total, so the area properties are only valid after
 * Draw has run.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Utils;

namespace RoadMarking.Strategies.Transversais
{
    /// <summary>
    /// Estratégia de pintura da Faixa Elevada (Lombofaixa).
    /// </summary>
    public class FaixaElevadaMarking : IMarkingStrategy
    {
        /// <summary>
        /// Running sum of the polygon areas added by both drawing helpers. Draw resets it, and
        /// CalculateArea returns it without looking at its arguments.
        /// </summary>
        private double _lastCalculatedArea = 0.0;
        /// <summary>
        /// Holds one entry for each retention segment that produced at least one entity: the number
        /// of polylines plus hatches it added. The entries are index-aligned with LastLreAreas.
        /// </summary>
        public List<int> LreObjectCounts { get; private set; } = new List<int>();
        /// <summary>
        /// Polygon area of each retention segment, at the same index as its LreObjectCounts entry.
        /// </summary>
        public List<double> LastLreAreas { get; private set; } = new List<double>();

        public string Category => "Transversais";
        public string DisplayName => "Faixa Elevada";
        public string Description => "Faixa de pedestres elevada (lombofaixa) com rampas, linha de separação e triângulos de advertência.";

        public string WidthLabel => "Largura (m):";
        public string DashLengthLabel => "Comprimento (m):";
        public string SpacingLabel => "Espaço (m):";
        public string LineSpacingLabel => "Espaçamento (N/A):";

        /// <summary>
        /// In DrawMarking, Width is the size of a stripe along the crossing and DashLength is the
        /// full depth of the stripes across it, measured along the flow direction.
        /// </summary>
        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 4.00;
        public double DefaultSpacing => 0.40;
        public double DefaultLineSpacing => 0.00;
        public int DefaultColorIndex => 7; // Branca
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "Faixa Elevada (Lombofaixa)";
        public string HelpDescription => "Faixa de travessia elevada. Desenha o fundo escuro, listras brancas, linhas de separação e triângulos nas rampas.";
        public string HelpHint => "Use a janela de Configurações para ajustar triângulos e rampas.";

        /// <summary>
        /// Area of the background, stripes, ramps and triangles without the retention bands.
        /// Overlapping shapes are each counted, so the stripes are counted on top of the
        /// background.
        /// </summary>
        public double LastFaixaElevadaArea { get; private set; } = 0.0;

        /// <summary>
        /// Desenha a sinalização de faixa elevada.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            // Every result field is cleared first so that all statistics describe only this call,
            // even if it draws nothing.
            _lastCalculatedArea = 0.0;
            LreObjectCounts.Clear();
            LastLreAreas.Clear();
            LastFaixaElevadaArea = 0.0;
            
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Entities go into the current space of the active document, which is opened for write
            // so AppendEntity can add to it through this transaction.
            BlockTableRecord btrSpace = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

            List<Curve> boundaries = new List<Curve>();
            // Null ids are skipped, and entities that are not curves are dropped by the as cast.
            if (config.BoundaryIds != null)
            {
                foreach (ObjectId id in config.BoundaryIds)
                {
                    if (id != ObjectId.Null)
                    {
                        Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (c != null) boundaries.Add(c);
                    }
                }
            }

            // Only the two-point mode draws anything; any other mode returns an empty collection
            // and leaves the statistics at zero.
            if (config.Mode == InsertionMode.ByTwoPoints)
            {
                // The line is never added to the database; it only carries the two picked points
                // and is disposed once drawing ends.
                using (Line line = new Line(config.Point1, config.Point2))
                {
                    DrawMarking(line, config, tr, btrSpace, generatedObjects, boundaries);
                }
            }

            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // The transaction and ids are ignored; the value comes from the last Draw call.
            return _lastCalculatedArea;
        }


        /// <summary>
        /// Lógica detalhada do desenho de uma Faixa Elevada.
        /// </summary>
        private void DrawMarking(Curve curve, MarkingConfig config, Transaction tr, BlockTableRecord btr, ObjectIdCollection generatedObjects, List<Curve> boundaries)
        {
            // A null or zero-length curve draws nothing.
            if (curve == null || curve.GetDistanceAtParameter(curve.EndParam) <= 0)
                return;

            Point3d p1 = curve.StartPoint;
            Point3d p2 = curve.EndPoint;

            if (boundaries.Count > 0)
            {
                Vector3d normalDir = (p2 - p1).GetNormal();
                // The test line is stretched 500 units past both picked points, and each boundary
                // is also extended by 500, so boundaries lying beyond the picked points are still
                // hit.
                Line testLine = new Line(p1 - normalDir * 500.0, p2 + normalDir * 500.0);
                List<Point3d> pts = new List<Point3d>();

                foreach (Curve b in boundaries)
                {
                    Curve extendedBoundary = GeometryUtils.ExtendCurvePhysically(b, 500.0);
                    Point3dCollection ints = new Point3dCollection();
                    extendedBoundary.IntersectWith(testLine, Intersect.OnBothOperands, ints, IntPtr.Zero, IntPtr.Zero);
                    // Only the first intersection of each boundary is kept, so each boundary adds
                    // at most one point.
                    if (ints.Count > 0)
                        pts.Add(ints[0]);
                    extendedBoundary.Dispose();
                }
                testLine.Dispose();

                // Se obtivermos dois pontos de interseção, definimos a extensão explícita da pintura.
                if (pts.Count >= 2)
                {
                    // With three or more points, the farthest-apart pair wins. For points at 0, 5
                    // and 12 along the line, the pair at 0 and 12 is used.
                    Point3d bStart = pts[0];
                    Point3d bEnd = pts[1];
                    double maxDist = bStart.DistanceTo(bEnd);
                    for (int i = 0; i < pts.Count; i++)
                    {
                        for (int j = i + 1; j < pts.Count; j++)
                        {
                            double d = pts[i].DistanceTo(pts[j]);
                            if (d > maxDist)
                            {
                                maxDist = d;
                                bStart = pts[i];
                                bEnd = pts[j];
                            }
                        }
                    }

                    Vector3d dirVec = (p2 - p1).GetNormal();
                    Vector3d dirB = (bEnd - bStart).GetNormal();
                    // The boundary pair is ordered to run the same way as Point1 to Point2, so
                    // later side and half choices keep their meaning.
                    if (dirB.DotProduct(dirVec) > 0)
                    {
                        p1 = bStart;
                        p2 = bEnd;
                    }
                    else
                    {
                        p1 = bEnd;
                        p2 = bStart;
                    }
                }
                else if (pts.Count == 1)
                {
                    // Apenas um limite: substitui a extremidade mais próxima
                    Point3d single = pts[0];
                    // With a single hit, only the nearer endpoint moves. A hit 2 units from p1 and
                    // 8 from p2 replaces p1.
                    if (single.DistanceTo(p1) < single.DistanceTo(p2))
                    {
                        p1 = single;
                    }
                    else
                    {
                        p2 = single;
                    }
                }
            }

            Vector3d dir = (p2 - p1).GetNormal();
            // dir and totalLength are measured before the centre offset is applied; the offset
            // moves both points by the same vector, so neither changes.
            double totalLength = p1.DistanceTo(p2);

            Vector3d flowDir;
            if (config.HasCustomDirection)
            {
                // A custom direction is flattened to the XY plane and normalized. Otherwise the
                // flow direction is dir rotated 90 degrees counter-clockwise.
                flowDir = new Vector3d(config.CustomDirection.X, config.CustomDirection.Y, 0.0).GetNormal();
            }
            else
            {
                flowDir = new Vector3d(-dir.Y, dir.X, 0.0).GetNormal();
            }

            if (config.InvertSides)
            {
                flowDir = flowDir.Negate();
            }

            // --- 1. Fundo Escuro (Faixa Elevada Inteira) ---
            double halfWidth = config.DashLength / 2.0;
            // The background is half the stripe depth plus the separation width on each side. With
            // DashLength 4 and SeparationLineWidth 0.1, halfWidth is 2 and sepHalfWidth is 2.1.
            double sepHalfWidth = halfWidth + config.SeparationLineWidth;

            // InitialOffset always moves the crossing along the flow direction.
            Vector3d centerOffset = flowDir * config.InitialOffset;
            if (!config.DrawInMiddle)
            {
                // Desloca meio bloco + rampa na direção do tráfego.
                double shiftDist = sepHalfWidth + config.RampWidth;
                // With SeparationLineWidth 0.1 and RampWidth 1.5 the shift is 2.1 + 1.5 = 3.6,
                // which puts the outer edge of the ramp on the negative flow side on the picked
                // line plus InitialOffset.
                centerOffset += flowDir * shiftDist;
            }

            p1 = p1 + centerOffset;
            p2 = p2 + centerOffset;

            // Midpoint of the shifted endpoints with Z set to 0, handed to every clipping call.
            Point3d roadCenter = new Point3d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, 0.0);

            if (config.PaintBackground)
            {
                // Fundo escuro deve ir de extremo a extremo sem triângulos
                DrawSolidRectangle(p1, p2, flowDir, -sepHalfWidth, sepHalfWidth, config.InternalRectColorIndex, tr, btr, config, generatedObjects, boundaries, roadCenter);
            }

            // --- 2. Faixas Brancas (Blocos dentro do Fundo Escuro) ---
            double actualWidth = Math.Max(config.Width, 0.01);
            // Width and spacing are floored at 0.01 so the stripe step is positive and the loop
            // below ends.
            double actualSpacing = Math.Max(config.Spacing, 0.01);
            double stripeStep = actualWidth + actualSpacing;
            // Stripe centres start BoundaryOffset plus half a stripe from p1, and the last centre
            // may sit up to 0.001 past maxStripeDist. For length 10, offset 0.5 and width and
            // spacing 0.4, the centres run 0.7, 1.5, … 8.7, giving 11 stripes, since 9.5 exceeds
            // 9.301.
            double stripeOffset = config.BoundaryOffset + (actualWidth / 2.0);
            double maxStripeDist = totalLength - config.BoundaryOffset - (actualWidth / 2.0);

            while (stripeOffset <= maxStripeDist + 0.001)
            {
                Point3d pStripe = p1 + dir * stripeOffset;
                
                // Each stripe spans ±halfWidth, which is narrower than the background by
                // SeparationLineWidth on each side, so a dark separation line shows on both edges.
                DrawSolidRectangle(
                    pStripe - dir * (actualWidth / 2.0),
                    pStripe + dir * (actualWidth / 2.0),
                    flowDir, -halfWidth, halfWidth,
                    config.ColorIndex, tr, btr, config, generatedObjects, boundaries, roadCenter);

                stripeOffset += stripeStep;
            }

            // --- 4. Rampas e Triângulos ---
            double rampStart = sepHalfWidth;
            // The ramp band starts exactly where the background ends and is RampWidth deep.
            double rampEnd = rampStart + config.RampWidth;
            // Triangle spacing is floored at 0.1 so the loop below always advances.
            double triStep = Math.Max(config.TriangleSpacing, 0.1);

            // Loop para os dois lados (-1 e 1)
            for (int sideMult = 1; sideMult >= -1; sideMult -= 2)
            {
                // 4.1 Rampa Inclinada
                DrawSolidRectangle(
                    p1, p2,
                    flowDir * sideMult, rampStart, rampEnd,
                    config.RampColorIndex,
                    tr, btr, config, generatedObjects, boundaries, roadCenter);

                // 4.2 Triângulos Alternados
                double pos = triStep / 2.0;
                // Triangle centres start at half a step. For length 10 and step 2 they are 1, 3,
                // 5, 7 and 9.
                while (pos <= totalLength)
                {
                    bool drawTriangle = true;

                    // InvertFlow only swaps which side the traffic rules below treat as side +1;
                    // it does not move any geometry.
                    int currentSide = config.InvertFlow ? -sideMult : sideMult;

                    // For two-way traffic, side +1 keeps triangles up to half the length and side
                    // -1 keeps those past it. With length 10 and step 2, position 5 is drawn only
                    // on side +1. One-way traffic keeps only side +1, and with neither flag set
                    // both sides get every triangle.
                    if (config.IsTwoWayTraffic)
                    {
                        if (currentSide == 1 && pos > totalLength / 2.0) drawTriangle = false;
                        if (currentSide == -1 && pos <= totalLength / 2.0) drawTriangle = false;
                    }
                    else if (config.IsOneWayTraffic)
                    {
                        if (currentSide == -1) drawTriangle = false;
                    }

                    if (drawTriangle)
                    {
                        // The two base corners lie TriangleOffset inside the ramp's outer edge,
                        // TriangleBase apart along the crossing. The third vertex is
                        // TriangleHeight closer to the centre, so each triangle points toward the
                        // crossing.
                        Point3d triTip = p1 + dir * pos + flowDir * sideMult * (rampEnd - config.TriangleOffset);
                        Point3d triBottomCenter = p1 + dir * pos + flowDir * sideMult * (rampEnd - config.TriangleOffset - config.TriangleHeight);

                        Point3d b1 = triTip - dir * (config.TriangleBase / 2.0);
                        Point3d b2 = triTip + dir * (config.TriangleBase / 2.0);

                        DrawTriangle(b1, b2, triBottomCenter, config.TriangleColorIndex, tr, btr, config, generatedObjects, boundaries, roadCenter);
                    }

                    pos += triStep;
                }
            }

            // --- 5. Linhas de Extensão de Refúgio (LRE) ---
            if (config.HasRetention)
            {
                // cross is the absolute cosine between the flow direction and the crossing's
                // perpendicular. With an oblique flow, retention distances along flowDir are
                // divided by it: at 60 degrees cross is 0.5, so a RetentionDistance of 1 becomes
                // 2. Below 0.1 the values are left unscaled.
                double cross = Math.Abs(flowDir.DotProduct(new Vector3d(-dir.Y, dir.X, 0.0).GetNormal()));
                double rDistScaled = config.RetentionDistance;
                double rWidthScaled = config.RetentionWidth;
                if (cross > 0.1)
                {
                    rDistScaled /= cross;
                    rWidthScaled /= cross;
                }

                bool isOneWay = config.RetentionOneWay;
                bool isBoth = config.RetentionBoth;
                bool isInvert = config.RetentionInvertFlow;

                // Delegate ou função local para desenhar um segmento de LRE
                Action<Point3d, Point3d, bool> drawLreSegment = (pStart, pEnd, isBefore) =>
                {
                    // The object count and area total are sampled before and after drawing, so
                    // only what this segment added is recorded.
                    int objectsBefore = generatedObjects.Count;
                    double areaBefore = _lastCalculatedArea;

                    // A linha de retenção parte de rampEnd e vai para frente
                    double sDistance = isBefore ? -(rampEnd + rDistScaled) : rampEnd + rDistScaled;
                    double eDistance = isBefore ? -(rampEnd + rDistScaled + rWidthScaled) : rampEnd + rDistScaled + rWidthScaled;

                    DrawSolidRectangle(
                        pStart, pEnd,
                        flowDir, Math.Min(sDistance, eDistance), Math.Max(sDistance, eDistance),
                        config.RetentionColorIndex, tr, btr, config, generatedObjects, boundaries, roadCenter);

                    int objectsAfter = generatedObjects.Count;
                    double areaAfter = _lastCalculatedArea;
                    // A segment clipped away entirely records nothing, so the lists can hold fewer
                    // entries than segments drawn.
                    if (objectsAfter > objectsBefore)
                    {
                        LreObjectCounts.Add(objectsAfter - objectsBefore);
                        LastLreAreas.Add(areaAfter - areaBefore);
                    }
                };

                // One-way draws a single full-length band, Both draws full-length bands on both
                // sides, and otherwise the crossing is split at its midpoint, with each half's
                // band on opposite sides.
                if (isOneWay)
                {
                    drawLreSegment(p1, p2, !isInvert);
                }
                else if (isBoth)
                {
                    drawLreSegment(p1, p2, !isInvert);
                    drawLreSegment(p1, p2, isInvert);
                }
                else
                {
                    // Dois sentidos (divide em 2)
                    Point3d midPoint = p1 + dir * (totalLength / 2.0);
                    drawLreSegment(midPoint, p2, !isInvert);
                    drawLreSegment(p1, midPoint, isInvert);
                }
            }

            double extraLreArea = 0.0;
            foreach (double a in LastLreAreas) extraLreArea += a;
            // The retention areas are subtracted from the total so that the crossing's own area is
            // reported separately.
            LastFaixaElevadaArea = _lastCalculatedArea - extraLreArea;
        }

        /// <summary>
        /// Desenha um retângulo orientado (Polyline fechada) e pinta a região com Hatch.
        /// </summary>
        private void DrawSolidRectangle(Point3d startBase, Point3d endBase, Vector3d offsetDir, double offsetDistStart, double offsetDistEnd, int colorIndex, Transaction tr, BlockTableRecord btr, MarkingConfig config, ObjectIdCollection generatedObjects, List<Curve> boundaries, Point3d roadCenter)
        {
            // 4 cantos do retângulo orientado
            Point3d s1 = startBase + offsetDir * offsetDistStart;
            // The corners sit at offsetDistStart and offsetDistEnd along offsetDir from both base
            // points. When offsetDir is not perpendicular to the base, as with an oblique custom
            // direction, the shape is a parallelogram.
            Point3d s2 = endBase + offsetDir * offsetDistStart;
            Point3d s3 = endBase + offsetDir * offsetDistEnd;
            Point3d s4 = startBase + offsetDir * offsetDistEnd;

            using (Polyline poly = new Polyline())
            {
                poly.AddVertexAt(0, new Point2d(s1.X, s1.Y), 0, 0, 0);
                poly.AddVertexAt(1, new Point2d(s2.X, s2.Y), 0, 0, 0);
                poly.AddVertexAt(2, new Point2d(s3.X, s3.Y), 0, 0, 0);
                poly.AddVertexAt(3, new Point2d(s4.X, s4.Y), 0, 0, 0);
                poly.Closed = true;

                // Without boundaries the polyline itself is added to the database.
                List<Polyline> shapes = new List<Polyline> { poly };
                if (boundaries.Count > 0)
                {
                    // The average of the four corners is passed to the clipper as the shape's
                    // reference point. A null result leaves no shape, so nothing is drawn or
                    // counted.
                    Point3d center = new Point3d((s1.X + s2.X + s3.X + s4.X) / 4.0, (s1.Y + s2.Y + s3.Y + s4.Y) / 4.0, 0.0);
                    Polyline clipped = GeometryUtils.ClipPolylineByBoundaries(poly, boundaries, center, config.BoundaryOffset, roadCenter);
                    if (clipped != null) shapes = new List<Polyline> { clipped };
                    else shapes = new List<Polyline>();
                }

                foreach (Polyline shape in shapes)
                {
                    // The ACI index from the configuration is cast to short for the colour.
                    shape.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                    btr.AppendEntity(shape);
                    tr.AddNewlyCreatedDBObject(shape, true);
                    generatedObjects.Add(shape.ObjectId);

                    using (Hatch hatch = new Hatch())
                    {
                        // The hatch is added to the database before AppendLoop, because its loop
                        // refers to the boundary polyline by ObjectId.
                        btr.AppendEntity(hatch);
                        tr.AddNewlyCreatedDBObject(hatch, true);

                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);

                        ObjectIdCollection loopIds = new ObjectIdCollection();
                        loopIds.Add(shape.ObjectId);
                        hatch.AppendLoop(HatchLoopTypes.Default, loopIds);
                        hatch.EvaluateHatch(true);

                        generatedObjects.Add(hatch.ObjectId);
                        // The area comes from the polyline, not from the hatch.
                        _lastCalculatedArea += shape.Area;
                    }
                }
            }
        }

        /// <summary>
        /// Desenha um triângulo e o preenche.
        /// </summary>
        private void DrawTriangle(Point3d p1, Point3d p2, Point3d p3, int colorIndex, Transaction tr, BlockTableRecord btr, MarkingConfig config, ObjectIdCollection generatedObjects, List<Curve> boundaries, Point3d roadCenter)
        {
            // Follows the same clip, append, hatch and area path as DrawSolidRectangle, using
            // three vertices and their average as the reference point.
            using (Polyline poly = new Polyline())
            {
                poly.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0, 0);
                poly.AddVertexAt(1, new Point2d(p2.X, p2.Y), 0, 0, 0);
                poly.AddVertexAt(2, new Point2d(p3.X, p3.Y), 0, 0, 0);
                poly.Closed = true;

                List<Polyline> shapes = new List<Polyline> { poly };
                if (boundaries.Count > 0)
                {
                    Point3d center = new Point3d((p1.X + p2.X + p3.X) / 3.0, (p1.Y + p2.Y + p3.Y) / 3.0, 0.0);
                    Polyline clipped = GeometryUtils.ClipPolylineByBoundaries(poly, boundaries, center, config.BoundaryOffset, roadCenter);
                    if (clipped != null) shapes = new List<Polyline> { clipped };
                    else shapes = new List<Polyline>();
                }

                foreach (Polyline shape in shapes)
                {
                    shape.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                    btr.AppendEntity(shape);
                    tr.AddNewlyCreatedDBObject(shape, true);
                    generatedObjects.Add(shape.ObjectId);

                    using (Hatch hatch = new Hatch())
                    {
                        btr.AppendEntity(hatch);
                        tr.AddNewlyCreatedDBObject(hatch, true);

                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);

                        ObjectIdCollection loopIds = new ObjectIdCollection();
                        loopIds.Add(shape.ObjectId);
                        hatch.AppendLoop(HatchLoopTypes.Default, loopIds);
                        hatch.EvaluateHatch(true);

                        generatedObjects.Add(hatch.ObjectId);
                        _lastCalculatedArea += shape.Area;
                    }
                }
            }
        }
    }
}
