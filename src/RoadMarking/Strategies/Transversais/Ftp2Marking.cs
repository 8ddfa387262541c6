/*
 * Draws an FTP-2 pedestrian crossing as two parallel closed bars filled by one solid hatch, with
 * optional retention bars beside it. There are two modes: by two picked points, optionally snapped
 * to boundary curves, or by alignment stations and offsets. Each Draw first resets the public
 * statistics, then collects the boundary curves, builds and appends the outlines, and hatches them
 * last. The bar outlines are kept and returned next to the hatch. After a call, CalculateArea and
 * the four statistic properties describe that call only.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;

namespace RoadMarking.Strategies.Transversais
{
    /// <summary>
    /// One instance holds the results of its latest Draw in a field and properties, so reading them
    /// after a second Draw gives the second call's figures.
    /// </summary>
    public class Ftp2Marking : IMarkingStrategy
    {
        /// <summary>
        /// Sum of the crosswalk bar areas and any retention rectangle areas from the latest Draw;
        /// set back to zero when Draw throws.
        /// </summary>
        private double _lastCalculatedArea = 0.0;
        public string Category => "Transversais";
        public string DisplayName => "FTP-2";
        public string Description => "Faixa de Travessia de Pedestres (Paralela).";
        
        public string WidthLabel => "Largura Linha (m):";
        /// <summary>
        /// The labels map the generic config fields: DashLength is the street width (the lateral
        /// extent, used only in alignment mode), and Spacing is the inner gap between the two bars.
        /// </summary>
        public string DashLengthLabel => "Largura Rua (m):";
        public string SpacingLabel => "Vão Interno (m):";
        public string LineSpacingLabel => "Não utilizado";
        
        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 7.00;
        public double DefaultSpacing => 3.00;
        public double DefaultLineSpacing => 0.00;
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "FTP-2: Faixa de Pedestres (Paralela)";
        public string HelpDescription => "Marcação transversal composta por duas linhas contínuas paralelas, delimitando a área destinada à travessia de pedestres.";
        public string HelpHint => "Mapeamento:\n• Largura (l): Largura de cada linha\n• Traço (t): Distância externa (comprimento da travessia)\n• Espaço (e): Vão interno entre as duas linhas\n• 2 Pontos: Os cliques definem o caminho transversal da travessia.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            // All statistics are reset before any work. The lists are cleared in place rather than
            // replaced.
            LastFtpArea = 0.0;
            FtpObjectCount = 0;
            LastLreAreas.Clear();
            LreObjectCounts.Clear();
            _lastCalculatedArea = 0.0;

            // Only ids that open as a Curve are kept as boundaries. Null ids are skipped, and
            // other entity types are left out without an error.
            var boundaries = new System.Collections.Generic.List<Curve>();
            if (config.BoundaryIds != null)
            {
                foreach (ObjectId bId in config.BoundaryIds)
                {
                    if (bId != ObjectId.Null)
                    {
                        if (tr.GetObject(bId, OpenMode.ForRead) is Curve c)
                            boundaries.Add(c);
                    }
                }
            }

            var generatedObjects = new ObjectIdCollection();
            var lineIds = new ObjectIdCollection();
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Floors keep each value usable: the bar width is at least 0.1 m, and the street width
            // and inner gap are at least 1.0 m. A Spacing of 0 therefore still gives a 1.0 m gap.
            double linha = System.Math.Max(config.Width, 0.1);
            double ruaWidth = System.Math.Max(config.DashLength, 1.0);
            double vaoInterno = System.Math.Max(config.Spacing, 1.0);

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Both points left at the origin means nothing was picked, so an empty
                    // collection is returned.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)
                        return generatedObjects;

                    var realStart = config.Point1;
                    var realEnd = config.Point2;

                    // Normal ao Fluxo (Ao Longo da Rua)
                    Vector2d dLine = new Vector2d(realEnd.X - realStart.X, realEnd.Y - realStart.Y);
                    Vector2d dLineNorm = dLine.GetNormal();
                    // acrossFlow is the left-hand normal of Point1→Point2. By default the bars
                    // stack along it, so a pick line drawn across the road yields bars that run
                    // along the pick line.
                    Vector2d acrossFlow = new Vector2d(-dLineNorm.Y, dLineNorm.X); // Perpendicular to the clicked line

                    // Custom Angle & Flow Direction Vectors
                    Vector2d alongFlowDir = acrossFlow;
                    // A custom direction replaces the default flow direction, and InvertSides
                    // flips whichever direction is in use.
                    if (config.HasCustomDirection) alongFlowDir = config.CustomDirection;
                    if (config.InvertSides) alongFlowDir = alongFlowDir.Negate();

                    // dot is |cos| of the angle between the flow direction and the pick line's
                    // normal. Dividing by it stretches widths measured along a skewed flow, so a
                    // 60° skew (dot 0.5) turns 0.4 m into 0.8 m. Below 0.1 no scaling is done.
                    double dot = System.Math.Abs(alongFlowDir.DotProduct(acrossFlow));
                    double scaledWidth = config.Width;
                    if (dot > 0.1)
                    {
                        scaledWidth = config.Width / dot;
                    }

                    // InitialOffset moves both picks along the flow direction. DrawInMiddle also
                    // subtracts half the footprint (gap + 2 widths): with a 3.0 m gap, 0.4 m width
                    // and dot 1 the shift is -1.9 m, which centres the pair on the pick line.
                    double shift = config.InitialOffset;
                    if (config.DrawInMiddle)
                    {
                        shift -= (config.Spacing + 2.0 * scaledWidth) / 2.0;
                    }

                    // Shifts of 1 mm or less are treated as none.
                    if (System.Math.Abs(shift) > 0.001)
                    {
                        Vector3d shiftVector = new Vector3d(alongFlowDir.X, alongFlowDir.Y, 0.0) * shift;
                        realStart += shiftVector;
                        realEnd += shiftVector;
                    }

                    // Boundary snapping uses a probe line that extends the picked segment 500 m
                    // each way. Each boundary is offset by BoundaryOffset, with the midpoint
                    // passed as reference, then extended 500 m and intersected with the probe.
                    if (boundaries.Count > 0)
                    {
                        var midPoint = new Point3d((realStart.X + realEnd.X) / 2.0, (realStart.Y + realEnd.Y) / 2.0, 0.0);
                        Vector3d lineDir = (realEnd - realStart).GetNormal();
                        Line probeLine = new Line(realStart - lineDir * 500.0, realEnd + lineDir * 500.0);
                        var hits = new System.Collections.Generic.List<Point3d>();

                        foreach (Curve boundary in boundaries)
                        {
                            Curve offsetBoundary = Core.Utils.GeometryUtils.GetOffsetBoundary(boundary, config.BoundaryOffset, midPoint);
                            if (offsetBoundary != null)
                            {
                                Curve extendedBoundary = Core.Utils.GeometryUtils.ExtendCurvePhysically(offsetBoundary, 500.0);
                                Point3dCollection intersections = new Point3dCollection();
                                // Only the first intersection with each boundary is collected, so
                                // each boundary adds at most one hit.
                                extendedBoundary.IntersectWith(probeLine, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                                if (intersections.Count > 0)
                                    hits.Add(intersections[0]);
                                extendedBoundary.Dispose();
                                offsetBoundary.Dispose();
                            }
                        }
                        probeLine.Dispose();

                        // With two or more hits, the farthest-apart pair becomes the new ends.
                        // Hits at 0, 2 and 10 m along the probe give the ends 0 and 10.
                        if (hits.Count >= 2)
                        {
                            Point3d farA = hits[0];
                            Point3d farB = hits[1];
                            double maxDist = farA.DistanceTo(farB);
                            for (int i = 0; i < hits.Count; i++)
                            {
                                for (int j = i + 1; j < hits.Count; j++)
                                {
                                    double dist = hits[i].DistanceTo(hits[j]);
                                    if (dist > maxDist)
                                    {
                                        maxDist = dist;
                                        farA = hits[i];
                                        farB = hits[j];
                                    }
                                }
                            }

                            Vector3d originalDir = (realEnd - realStart).GetNormal();
                            Vector3d hitDir = (farB - farA).GetNormal();
                            // The pair is ordered to match the original pick direction, so
                            // acrossFlow keeps its sign and the bars stay on the side the user
                            // picked.
                            if (hitDir.DotProduct(originalDir) > 0.0)
                            {
                                realStart = farA;
                                realEnd = farB;
                            }
                            else
                            {
                                realStart = farB;
                                realEnd = farA;
                            }
                        }
                        else if (hits.Count == 1)
                        {
                            // A single hit replaces whichever picked end lies closer to it.
                            Point3d hit = hits[0];
                            if (hit.DistanceTo(realStart) < hit.DistanceTo(realEnd))
                                realStart = hit;
                            else
                                realEnd = hit;
                        }
                    }

                    // The line is measured again after snapping. Anything shorter than 0.01 m
                    // draws nothing.
                    dLine = new Vector2d(realEnd.X - realStart.X, realEnd.Y - realStart.Y);
                    if (dLine.Length < 0.01)
                        return generatedObjects;

                    // The flow directions are rebuilt from the final line with the same custom and
                    // invert rules as before.
                    acrossFlow = new Vector2d(-dLine.GetNormal().Y, dLine.GetNormal().X);
                    alongFlowDir = acrossFlow;
                    if (config.HasCustomDirection) alongFlowDir = config.CustomDirection;
                    if (config.InvertSides) alongFlowDir = alongFlowDir.Negate();

                    // Automatic Ortho-Projection Adjustment
                    dot = System.Math.Abs(alongFlowDir.DotProduct(acrossFlow));
                    if (dot > 0.1)
                    {
                        linha /= dot;
                        vaoInterno /= dot;
                    }

                    Point2d start = new Point2d(realStart.X, realStart.Y);
                    Point2d end = new Point2d(realEnd.X, realEnd.Y);

                    // With boundaries present, both ends are lengthened 5 m before the bars are
                    // passed to the clip.
                    if (boundaries.Count > 0)
                    {
                        Vector2d extendDir = dLine.GetNormal();
                        start -= extendDir * 5.0;
                        end += extendDir * 5.0;
                    }

                    // Bar 1 covers the line and extends one scaled width along the flow direction.
                    Polyline polyLine1 = new Polyline();
                    polyLine1.ColorIndex = config.ColorIndex;
                    polyLine1.AddVertexAt(0, start, 0, 0, 0);
                    polyLine1.AddVertexAt(1, end, 0, 0, 0);
                    polyLine1.AddVertexAt(2, end + alongFlowDir * linha, 0, 0, 0);
                    polyLine1.AddVertexAt(3, start + alongFlowDir * linha, 0, 0, 0);
                    polyLine1.Closed = true;

                    if (boundaries.Count > 0)
                    {
                        var midPoint1 = new Point3d((realStart.X + realEnd.X) / 2.0, (realStart.Y + realEnd.Y) / 2.0, 0.0);
                        // The clip replaces the outline with its result. The midpoint comes from
                        // the snapped ends, before the 5 m extension.
                        polyLine1 = Core.Utils.GeometryUtils.ClipPolylineByBoundaries(polyLine1, boundaries, polyLine1.StartPoint, config.BoundaryOffset, midPoint1);
                    }

                    // Bar 2 starts after bar 1 and the gap. With l = 0.4 and e = 3.0 it spans 3.4
                    // to 3.8 m, so the whole footprint is 3.8 m.
                    double offsetLinha2 = linha + vaoInterno;
                    Polyline polyLine2 = new Polyline();
                    polyLine2.ColorIndex = config.ColorIndex;
                    polyLine2.AddVertexAt(0, start + alongFlowDir * offsetLinha2, 0, 0, 0);
                    polyLine2.AddVertexAt(1, end + alongFlowDir * offsetLinha2, 0, 0, 0);
                    polyLine2.AddVertexAt(2, end + alongFlowDir * (offsetLinha2 + linha), 0, 0, 0);
                    polyLine2.AddVertexAt(3, start + alongFlowDir * (offsetLinha2 + linha), 0, 0, 0);
                    polyLine2.Closed = true;

                    if (boundaries.Count > 0)
                    {
                        var midPoint2 = new Point3d((realStart.X + realEnd.X) / 2.0, (realStart.Y + realEnd.Y) / 2.0, 0.0);
                        polyLine2 = Core.Utils.GeometryUtils.ClipPolylineByBoundaries(polyLine2, boundaries, polyLine2.StartPoint, config.BoundaryOffset, midPoint2);
                    }

                    // Both outlines are appended before the hatch is built, because AppendLoop
                    // with object ids needs boundary entities that are already in the database.
                    btr.AppendEntity(polyLine1);
                    tr.AddNewlyCreatedDBObject(polyLine1, true);
                    btr.AppendEntity(polyLine2);
                    tr.AddNewlyCreatedDBObject(polyLine2, true);

                    lineIds.Add(polyLine1.ObjectId);
                    lineIds.Add(polyLine2.ObjectId);

                    // Retention bars exist only in two-point mode. Their distance and width get
                    // the same skew scaling as the bars.
                    if (config.HasRetention)
                    {
                        double retDist = config.RetentionDistance;
                        double retWidth = config.RetentionWidth;
                        double rDistScaled = retDist, rWidthScaled = retWidth;
                        if (dot > 0.1) { rDistScaled = retDist / dot; rWidthScaled = retWidth / dot; }

                        bool oneWay = config.RetentionOneWay, both = config.RetentionBoth, invFlow = config.RetentionInvertFlow;

                        // Total footprint length (l + e + l)
                        double footprintLength = linha * 2 + vaoInterno;

                        double lineLength = dLine.Length;
                        Vector2d dNorm = dLine.GetNormal();
                        Point2d startPoint = new Point2d(realStart.X, realStart.Y);
                        
                        // Draws one retention rectangle. The before side lies opposite the flow,
                        // rDist away and rWidth deep. The after side lies past the footprint: with
                        // a 3.8 m footprint, 1.6 m distance and 0.4 m width it spans 5.4 to 5.8 m.
                        Action<Point2d, Point2d, bool> drawRetainer = (pStart, pEnd, isBefore) =>
                        {
                            Polyline polyRetangulo = new Polyline();
                            polyRetangulo.ColorIndex = config.RetentionColorIndex;
                            Point2d p1, p2, _p3, _p4;
                            if (isBefore)
                            {
                                // Before the crosswalk (opposite to alongFlowDir)
                                p1 = pStart - alongFlowDir * rDistScaled;
                                p2 = pEnd - alongFlowDir * rDistScaled;
                                _p3 = p2 - alongFlowDir * rWidthScaled;
                                _p4 = p1 - alongFlowDir * rWidthScaled;
                            }
                            else
                            {
                                // After the crosswalk (in the alongFlowDir)
                                p1 = pStart + alongFlowDir * (footprintLength + rDistScaled);
                                p2 = pEnd + alongFlowDir * (footprintLength + rDistScaled);
                                _p3 = p2 + alongFlowDir * rWidthScaled;
                                _p4 = p1 + alongFlowDir * rWidthScaled;
                            }
                            polyRetangulo.AddVertexAt(0, p1, 0, 0, 0);
                            polyRetangulo.AddVertexAt(1, p2, 0, 0, 0);
                            polyRetangulo.AddVertexAt(2, _p3, 0, 0, 0);
                            polyRetangulo.AddVertexAt(3, _p4, 0, 0, 0);
                            polyRetangulo.Closed = true;

                            if (boundaries.Count > 0)
                            {
                                var midPointFallback = new Point3d((realStart.X + realEnd.X) / 2.0, (realStart.Y + realEnd.Y) / 2.0, 0.0);
                                polyRetangulo = Core.Utils.GeometryUtils.ClipPolylineByBoundaries(polyRetangulo, boundaries, polyRetangulo.StartPoint, config.BoundaryOffset, midPointFallback);
                            }

                            // A retainer is added only if a polyline remains after clipping.
                            if (polyRetangulo != null)
                            {
                                // The retention outline is kept in the drawing and returned along
                                // with its hatch, and its area goes into both the total and
                                // LastLreAreas.
                                _lastCalculatedArea += polyRetangulo.Area;
                                LastLreAreas.Add(polyRetangulo.Area);
                                btr.AppendEntity(polyRetangulo);
                                tr.AddNewlyCreatedDBObject(polyRetangulo, true);
                                generatedObjects.Add(polyRetangulo.ObjectId);
                                // The count starts at 1 for the outline and becomes 2 once the
                                // hatch is added. A hatch failure is caught and dropped, which
                                // leaves the count at 1.
                                int currentLreCount = 1;

                                try
                                {
                                    Hatch hatch = new Hatch();
                                    btr.AppendEntity(hatch);
                                    tr.AddNewlyCreatedDBObject(hatch, true);
                                    hatch.SetDatabaseDefaults();
                                    hatch.Normal = Vector3d.ZAxis;
                                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.RetentionColorIndex);
                                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { polyRetangulo.ObjectId });
                                    hatch.EvaluateHatch(true);
                                    generatedObjects.Add(hatch.ObjectId);
                                    currentLreCount++;
                                }
                                catch { }

                                LreObjectCounts.Add(currentLreCount);
                            }
                        };

                        // oneWay draws one full-length retainer, on the before side unless
                        // RetentionInvertFlow. Both draws two full-length retainers, one on each
                        // side. Otherwise the line is halved, and the two halves get retainers on
                        // opposite sides.
                        if (oneWay)
                        {
                            drawRetainer(startPoint, startPoint + dNorm * lineLength, !invFlow);
                        }
                        else if (both)
                        {
                            Point2d endPoint = startPoint + dNorm * lineLength;
                            drawRetainer(startPoint, endPoint, !invFlow);
                            drawRetainer(startPoint, endPoint, invFlow);
                        }
                        else
                        {
                            Point2d middlePoint = startPoint + dNorm * (lineLength / 2.0);
                            Point2d endPoint = startPoint + dNorm * lineLength;
                            drawRetainer(middlePoint, endPoint, !invFlow);
                            drawRetainer(startPoint, middlePoint, invFlow);
                        }
                    }
                }
                else
                {
                    // Alignment mode draws the two bars across the alignment and does not draw
                    // retention bars.
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedObjects;

                    // Bar 1 starts at StartStation + InitialOffset, and bar 2 starts l + e further
                    // on, or back when inverted. From 100 with l = 0.4 and e = 3.0, the bars cover
                    // 100–100.4 and 103.4–103.8.
                    double startStation = config.StartStation + config.InitialOffset;
                    double endStation = startStation + linha + vaoInterno;
                    if (config.InvertSides) endStation = startStation - linha - vaoInterno;

                    double startStationMin = System.Math.Min(startStation, endStation);
                    double endStationMax = System.Math.Max(startStation, endStation);

                    // If the start or end station falls outside the alignment, nothing is drawn.
                    if (startStationMin < alignment.StartingStation || endStationMax > alignment.EndingStation) return generatedObjects;

                    double currentOffset = config.LateralOffset;
                    // The bars reach across from LateralOffset by the street width, toward
                    // negative offsets when inverted.
                    double otherOffset = config.LateralOffset + (config.InvertSides ? -ruaWidth : ruaWidth);

                    Polyline polyLine1 = new Polyline();
                    polyLine1.ColorIndex = config.ColorIndex;
                    double x1 = 0.0, y1 = 0.0, x2 = 0.0, y2 = 0.0, x3 = 0.0, y3 = 0.0, x4 = 0.0, y4 = 0.0;
                    // Each bar's thickness l is laid along the alignment, in the same direction as
                    // the step between the bars.
                    double otherStation1 = config.InvertSides ? (startStation - linha) : (startStation + linha);
                    alignment.PointLocation(startStation, currentOffset, ref x1, ref y1);
                    alignment.PointLocation(startStation, otherOffset, ref x2, ref y2);
                    alignment.PointLocation(otherStation1, otherOffset, ref x3, ref y3);
                    alignment.PointLocation(otherStation1, currentOffset, ref x4, ref y4);

                    polyLine1.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                    polyLine1.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                    polyLine1.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                    polyLine1.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                    polyLine1.Closed = true;

                    // Clipping in this mode passes no midpoint.
                    if (boundaries.Count > 0) polyLine1 = Core.Utils.GeometryUtils.ClipPolylineByBoundaries(polyLine1, boundaries, polyLine1.StartPoint, config.BoundaryOffset, null);

                    Polyline polyLine2 = new Polyline();
                    polyLine2.ColorIndex = config.ColorIndex;
                    double otherStation2 = config.InvertSides ? (endStation - linha) : (endStation + linha);
                    alignment.PointLocation(endStation, currentOffset, ref x1, ref y1);
                    alignment.PointLocation(endStation, otherOffset, ref x2, ref y2);
                    alignment.PointLocation(otherStation2, otherOffset, ref x3, ref y3);
                    alignment.PointLocation(otherStation2, currentOffset, ref x4, ref y4);

                    polyLine2.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                    polyLine2.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                    polyLine2.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                    polyLine2.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                    polyLine2.Closed = true;

                    if (boundaries.Count > 0) polyLine2 = Core.Utils.GeometryUtils.ClipPolylineByBoundaries(polyLine2, boundaries, polyLine2.StartPoint, config.BoundaryOffset, null);

                    btr.AppendEntity(polyLine1);
                    tr.AddNewlyCreatedDBObject(polyLine1, true);
                    btr.AppendEntity(polyLine2);
                    tr.AddNewlyCreatedDBObject(polyLine2, true);

                    lineIds.Add(polyLine1.ObjectId);
                    lineIds.Add(polyLine2.ObjectId);
                }

                // One hatch covers both bars, with one loop per outline so they stay separate
                // fills. Its colour comes from config.ColorIndex.
                if (lineIds.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0.0;
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.ColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    
                    foreach (ObjectId id in lineIds)
                    {
                        hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });
                    }
                    hatch.EvaluateHatch(true);
                    generatedObjects.Add(hatch.ObjectId);
                    // FtpObjectCount counts the hatch and then each outline, so a normal run gives
                    // 3. The outlines are not erased here.
                    FtpObjectCount++;
                    
                    foreach (ObjectId id in lineIds)
                    {
                        generatedObjects.Add(id);
                        FtpObjectCount++;
                        
                        if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl)
                        {
                            // The area is read back from the appended, possibly clipped outlines.
                            LastFtpArea += pl.Area;
                            _lastCalculatedArea += pl.Area;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On failure the total area is zeroed and the exception is rethrown. The other
                // statistics keep what they had gathered so far.
                _lastCalculatedArea = 0.0;
                throw;
            }

            return generatedObjects;
        }
        
        /// <summary>
        /// The arguments are ignored; the value is the one stored by the latest Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) => _lastCalculatedArea;
        /// <summary>
        /// Area of the two crosswalk bars alone, without any retention bars.
        /// </summary>
        public double LastFtpArea { get; private set; } = 0.0;
        public int FtpObjectCount { get; private set; } = 0;
        /// <summary>
        /// One entry per retention rectangle drawn, in drawing order. LreObjectCounts holds the
        /// matching object counts (1 or 2).
        /// </summary>
        public System.Collections.Generic.List<double> LastLreAreas { get; private set; } = new System.Collections.Generic.List<double>();
        public System.Collections.Generic.List<int> LreObjectCounts { get; private set; } = new System.Collections.Generic.List<int>();
    }
}
