/*
 * Draws a yellow conflict-area box as one solid hatch and records its painted area. Draw first
 * builds two closed quadrilaterals, an outer boundary and an inner one inset by the border width,
 * either from two picked points or from stations and an offset on a Civil 3D alignment. It then
 * lays a grid of squares turned 45 degrees to the flow over the inner boundary, clips each square
 * to it and appends the survivors as extra loops of the same hatch. The painted area is the outer
 * area minus those squares, kept in a field for CalculateArea, and the helper polylines are erased
 * once the hatch is evaluated.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Models;
using RoadMarking.Core.Interfaces;
using RoadMarking.Infrastructure;
using Autodesk.AutoCAD.Colors;

namespace RoadMarking.Strategies.AreasEspeciais
{
    public class MacMarking : IMarkingStrategy
    {
        public string Category => "Áreas Especiais";
        public string DisplayName => "MAC";
        public string Description => "Marcação de Área de Conflito (Caixa Amarela).";

        public string WidthLabel => "Borda Ext. - a (m):";
        public string DashLengthLabel => "Linha Int. - b (m):";
        public string SpacingLabel => "Espaçamento - c (m):";
        public string LineSpacingLabel => "Largura da Caixa (m):";

        public double DefaultWidth => 0.20;
        public double DefaultDashLength => 0.15;
        public double DefaultSpacing => 1.50;
        public double DefaultLineSpacing => 6.0;

        public int DefaultColorIndex => 2;
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "MAC: Marcação de Área de Conflito";
        public string HelpDescription => "Marcação amarela em grelha gerada por um único bloco sólido com recortes (Zero Frestas).";
        public string HelpHint =>
            "Mapeamento:\n" +
            "• O algoritmo 'Queijo Suíço' funde a borda e a grelha num único objeto. Isso elimina qualquer quadrado duplicado ou erro de zoom no AutoCAD, calculando a área de tinta (m²) com perfeição absoluta.";

        /// <summary>
        /// Reset at the start of each Draw and set only on success, so CalculateArea returns 0
        /// after an early return or a caught exception.
        /// </summary>
        private double _lastCalculatedArea = 0;

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedIds = new ObjectIdCollection();
            _lastCalculatedArea = 0;
            BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Inputs are clamped: border at least 0.05 m, grid step at least 0.2 m, line width at
            // least 0.05 m but at least 0.01 m below the step, so the square side (step minus
            // line) stays positive, and box width at least 1 m. With the defaults 0.20, 0.15, 1.50
            // and 6.0 nothing changes and each square is 1.35 m wide.
            double borderWidth = Math.Max(config.Width, 0.05);
            double step = Math.Max(config.Spacing, 0.2);
            double line = Math.Min(Math.Max(config.DashLength, 0.05), step - 0.01);
            double boxWidth = Math.Max(config.LineSpacing, 1.0);

            Polyline outerP = null;
            Polyline innerP = null;
            List<Polyline> tempPolys = new List<Polyline>();

            try
            {
                Logger.Info($"[MAC] Iniciando Motor de Molde Único (Zero Overlap). Borda: {borderWidth}m, Grelha: {line}m.");

                // Only the angle of this vector is used later, to orient the grid.
                Vector2d flowDir;
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Two points both at the origin count as no input, and points under 0.1 m
                    // apart as too short for a box.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return generatedIds;
                    Vector2d flow = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    if (flow.Length < 0.1) return generatedIds;
                    flowDir = flow;

                    // GetNormal gives the unit vector along the flow despite the variable name;
                    // outPerp is that vector turned 90 degrees counterclockwise, and BuildRect
                    // takes them in that order.
                    Vector2d perpDir = flow.GetNormal();
                    Vector2d outPerp = new Vector2d(-perpDir.Y, perpDir.X);
                    Point2d p1 = new Point2d(config.Point1.X, config.Point1.Y);
                    Point2d p2 = new Point2d(config.Point2.X, config.Point2.Y);

                    // The outer box spans p1 to p2 at full width; the inner one is pulled in by
                    // the border width at both ends and both sides. For p1 (0,0), p2 (20,0), width
                    // 6 and border 0.2 this gives 20 x 6 and 19.6 x 5.6 rectangles.
                    outerP = BuildRect(p1, p2, perpDir, outPerp, boxWidth, 0);
                    innerP = BuildRect(p1, p2, perpDir, outPerp, boxWidth, borderWidth);
                }
                else
                {
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedIds;

                    double inputStart = config.StartStation;
                    double inputEnd = config.EndStation;
                    // A reversed or zero-length station range yields nothing.
                    if (inputStart >= inputEnd) return generatedIds;
                    double lateralOffset = config.LateralOffset;

                    double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
                    alignment.PointLocation(inputStart, lateralOffset, ref x1, ref y1);
                    alignment.PointLocation(inputEnd, lateralOffset, ref x2, ref y2);
                    // The flow here is the chord between the two end points at the offset, so on a
                    // curved alignment the grid follows the chord, not the local tangent.
                    flowDir = new Vector2d(x2 - x1, y2 - y1);

                    outerP = BuildAlignmentPoly(alignment, inputStart, inputEnd, lateralOffset, boxWidth);
                    // Inset by the border width in stations and narrowed by twice the border
                    // width, giving a border on all four sides.
                    innerP = BuildAlignmentPoly(alignment, inputStart + borderWidth, inputEnd - borderWidth, lateralOffset, boxWidth - (2 * borderWidth));
                }

                if (outerP != null && innerP != null && outerP.NumberOfVertices >= 4 && innerP.NumberOfVertices >= 4)
                {
                    // The outer polyline must be in the database to have the ObjectId the hatch
                    // loop needs; the inner one serves only as vertex data and is never added.
                    curSpace.AppendEntity(outerP);
                    tr.AddNewlyCreatedDBObject(outerP, true);
                    tempPolys.Add(outerP);

                    // The grid is anchored at the bounding-box centre of the inner box, not its
                    // centroid.
                    Point2d outerCenter = GetPolyCenter(innerP);
                    Point3d startPt3D = new Point3d(outerCenter.X, outerCenter.Y, 0);
                    double flowAngle = flowDir.Angle;
                    // fwd and latt are perpendicular unit vectors at plus and minus 45 degrees
                    // from the flow angle, so the squares sit diagonally to the direction of
                    // travel.
                    Vector3d fwd = new Vector3d(Math.Cos(flowAngle + Math.PI / 4), Math.Sin(flowAngle + Math.PI / 4), 0);
                    Vector3d latt = new Vector3d(Math.Cos(flowAngle - Math.PI / 4), Math.Sin(flowAngle - Math.PI / 4), 0);

                    List<Point2d> innerVerts = new List<Point2d>();
                    for (int i = 0; i < innerP.NumberOfVertices; i++) innerVerts.Add(innerP.GetPoint2dAt(i));

                    // Distance from the anchor to the farthest inner corner, the radius the grid
                    // has to cover.
                    double maxDist = 0;
                    for (int i = 0; i < innerP.NumberOfVertices; i++)
                    {
                        double d = startPt3D.DistanceTo(new Point3d(innerVerts[i].X, innerVerts[i].Y, 0));
                        if (d > maxDist) maxDist = d;
                    }

                    double diamondWidth = step - line;
                    double totalAreaOfGridInTinta = 0;
                    // Cells run from -n to n on both axes with n = floor(maxDist / step) + 2, so
                    // the grid reaches past every corner. For the 19.6 x 5.6 inner box maxDist is
                    // about 10.19 m, n is 8 at a 1.5 m step, and 17 x 17 = 289 squares are tested.
                    int maxGridCells = (int)(maxDist / step) + 2;
                    List<List<Point2d>> hatchLoops = new List<List<Point2d>>();

                    for (int gw = -maxGridCells; gw <= maxGridCells; gw++)
                    {
                        for (int gl = -maxGridCells; gl <= maxGridCells; gl++)
                        {
                            // The half-step shift puts the anchor between four cells, where two
                            // grid lines cross, rather than at a square centre.
                            Point3d cCenter = startPt3D + (fwd * ((gw + 0.5) * step)) + (latt * ((gl + 0.5) * step));

                            // Each square has side step minus line, centred in its cell, so
                            // neighbouring squares are separated by exactly the line width.
                            Point3d q1 = cCenter + (fwd * (diamondWidth / 2)) + (latt * (diamondWidth / 2));
                            Point3d q2 = cCenter - (fwd * (diamondWidth / 2)) + (latt * (diamondWidth / 2));
                            Point3d q3 = cCenter - (fwd * (diamondWidth / 2)) - (latt * (diamondWidth / 2));
                            Point3d q4 = cCenter + (fwd * (diamondWidth / 2)) - (latt * (diamondWidth / 2));

                            List<Point2d> diamondVerts = new List<Point2d> {
                                new Point2d(q1.X, q1.Y), new Point2d(q2.X, q2.Y), new Point2d(q3.X, q3.Y), new Point2d(q4.X, q4.Y)
                            };

                            // Sutherland–Hodgman clipping against the inner box; squares wholly
                            // outside come back empty and partly covered ones are cut along the
                            // border.
                            List<Point2d> clipped = ClipPolygon(diamondVerts, innerVerts);
                            if (clipped.Count >= 3)
                            {
                                double area = GetPolygonArea(clipped);
                                // Slivers of 0.0001 m² or less are dropped from both the hatch and
                                // the area sum.
                                if (area > 0.0001)
                                {
                                    hatchLoops.Add(clipped);
                                    totalAreaOfGridInTinta += area;
                                }
                            }
                        }
                    }

                    // --- UM ÚNICO MOLDE (2D REGION) ---
                    Hatch finalHatch = new Hatch();
                    // The hatch is added to the drawing before its loops are set, and its colour
                    // is fixed to ACI DefaultColorIndex rather than taken from config.
                    curSpace.AppendEntity(finalHatch);
                    tr.AddNewlyCreatedDBObject(finalHatch, true);
                    finalHatch.SetDatabaseDefaults();
                    finalHatch.Normal = Vector3d.ZAxis;
                    finalHatch.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)DefaultColorIndex);
                    finalHatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    // 1. Molde Externo Sólido
                    finalHatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection { outerP.ObjectId });

                    // 2. Recortes Internos
                    foreach (var loop in hatchLoops)
                    {
                        // Each clipped square becomes a temporary closed polyline so it has an
                        // ObjectId for AppendLoop, and is queued for erasure with the outer
                        // boundary.
                        Polyline hatchPoly = CreatePoly(loop);
                        curSpace.AppendEntity(hatchPoly);
                        tr.AddNewlyCreatedDBObject(hatchPoly, true);
                        finalHatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { hatchPoly.ObjectId });
                        tempPolys.Add(hatchPoly);
                    }

                    // Builds the fill from the loops; only the hatch id is returned to the caller.
                    finalHatch.EvaluateHatch(true);
                    generatedIds.Add(finalHatch.ObjectId);

                    // Área de tinta = Área Total - Recortes (m²)
                    _lastCalculatedArea = outerP.Area - totalAreaOfGridInTinta;
                    // The area just stored is the outer box area minus the summed clipped squares,
                    // so for a 20 x 6 m box it is 120 m² minus those squares.
                    Logger.Info($"[MAC] Sucesso! Molde único gerado. Área BIM: {_lastCalculatedArea:F2}m².");

                    // The boundary polylines are erased once the hatch exists, leaving only the
                    // hatch in the drawing.
                    foreach (Polyline p in tempPolys)
                        if (!p.IsErased) p.Erase();
                }
            }
            catch (Exception ex) { Logger.Error("[MAC] Falha crítica na matemática da grelha.", ex); }

            // After a caught exception this returns whatever ids were already collected.
            return generatedIds;
        }

        /// <summary>
        /// Ignores its arguments and returns the value left by the most recent Draw on this
        /// instance, so it must be called after Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) => _lastCalculatedArea;

        /// <summary>
        /// Clips the subject polygon by each clip edge in turn, feeding each pass's output into the
        /// next. Each edge acts as a half-plane whose inside lies to its left, which is why the
        /// clip ring is first made counterclockwise.
        /// </summary>
        private List<Point2d> ClipPolygon(List<Point2d> subjectPoly, List<Point2d> clipPoly)
        {
            // Reverses the caller's list in place, so after the first call from Draw the shared
            // vertex list stays counterclockwise and later calls skip this.
            if (IsClockwise(clipPoly)) clipPoly.Reverse();
            List<Point2d> outputList = subjectPoly;

            for (int i = 0; i < clipPoly.Count; i++)
            {
                Point2d cp1 = clipPoly[i];
                Point2d cp2 = clipPoly[(i + 1) % clipPoly.Count];

                List<Point2d> inputList = outputList;
                outputList = new List<Point2d>();

                // Once a pass removes every vertex no later edge can restore any, so the empty
                // result stands.
                if (inputList.Count == 0) break;
                // Starting s at the last vertex makes the closing edge, last to first, part of the
                // walk.
                Point2d s = inputList[inputList.Count - 1];

                for (int j = 0; j < inputList.Count; j++)
                {
                    Point2d e = inputList[j];
                    bool eInside = IsInside(cp1, cp2, e);
                    bool sInside = IsInside(cp1, cp2, s);

                    // Four cases: both inside keeps e; crossing inward adds the crossing then e;
                    // crossing outward adds only the crossing; both outside adds nothing.
                    if (eInside)
                    {
                        if (!sInside) outputList.Add(GetIntersection(cp1, cp2, s, e));
                        outputList.Add(e);
                    }
                    else if (sInside)
                    {
                        outputList.Add(GetIntersection(cp1, cp2, s, e));
                    }
                    s = e;
                }
            }
            return outputList;
        }

        /// <summary>
        /// Sums (x2 - x1)(y2 + y1) over the edges, a positive total meaning clockwise. For the unit
        /// square (0,0),(1,0),(1,1),(0,1) the sum is -2, so it is counterclockwise.
        /// </summary>
        private bool IsClockwise(List<Point2d> polygon)
        {
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Point2d cur = polygon[i];
                Point2d next = polygon[(i + 1) % polygon.Count];
                sum += (next.X - cur.X) * (next.Y + cur.Y);
            }
            return sum > 0;
        }

        /// <summary>
        /// Sign of the cross product of the edge vector and the point's offset from cp1; zero or
        /// positive, within 1e-10, means on or left of the edge, so points lying on a clip edge are
        /// kept.
        /// </summary>
        private bool IsInside(Point2d cp1, Point2d cp2, Point2d p) => ((cp2.X - cp1.X) * (p.Y - cp1.Y) - (cp2.Y - cp1.Y) * (p.X - cp1.X)) >= -1e-10;

        private Point2d GetIntersection(Point2d cp1, Point2d cp2, Point2d s, Point2d e)
        {
            double dcx = cp1.X - cp2.X; double dcy = cp1.Y - cp2.Y;
            double dpx = s.X - e.X; double dpy = s.Y - e.Y;
            double n1 = cp1.X * cp2.Y - cp1.Y * cp2.X; double n2 = s.X * e.Y - s.Y * e.X;
            // Intersection of the infinite lines through the clip edge and s-e by the two-line
            // determinant formula; for nearly parallel lines s is returned instead.
            double n3 = 1.0 / (dcx * dpy - dcy * dpx);
            if (Math.Abs(dcx * dpy - dcy * dpx) < 1e-10) return s;
            return new Point2d((n1 * dpx - n2 * dcx) * n3, (n1 * dpy - n2 * dcy) * n3);
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes the result independent of vertex order.
        /// </summary>
        private double GetPolygonArea(List<Point2d> pts)
        {
            double area = 0; int j = pts.Count - 1;
            for (int i = 0; i < pts.Count; i++) { area += (pts[j].X + pts[i].X) * (pts[j].Y - pts[i].Y); j = i; }
            return Math.Abs(area / 2.0);
        }

        /// <summary>
        /// Closed lightweight polyline with straight segments and zero width.
        /// </summary>
        private Polyline CreatePoly(List<Point2d> pts)
        {
            Polyline p = new Polyline();
            for (int i = 0; i < pts.Count; i++) p.AddVertexAt(i, pts[i], 0, 0, 0);
            p.Closed = true;
            return p;
        }

        /// <summary>
        /// Midpoint of the axis-aligned bounding box of the vertices.
        /// </summary>
        private Point2d GetPolyCenter(Polyline poly)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                Point2d pt = poly.GetPoint2dAt(i);
                if (pt.X < minX) minX = pt.X; if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X; if (pt.Y > maxY) maxY = pt.Y;
            }
            return new Point2d((minX + maxX) / 2.0, (minY + maxY) / 2.0);
        }

        /// <summary>
        /// Corners go start-left, end-left, end-right, start-right, a clockwise ring; shrink moves
        /// both ends inward along the flow and reduces the half-width, and if it consumes the whole
        /// half-width 0.01 m is used.
        /// </summary>
        private Polyline BuildRect(Point2d p1, Point2d p2, Vector2d flowDir, Vector2d perpDir, double totalWidth, double shrink)
        {
            double h = (totalWidth / 2.0) - shrink;
            if (h <= 0) h = 0.01;
            Point2d startP = p1 + (flowDir * shrink);
            Point2d endP = p2 - (flowDir * shrink);
            Polyline poly = new Polyline();
            poly.AddVertexAt(0, startP + (perpDir * h), 0, 0, 0);
            poly.AddVertexAt(1, endP + (perpDir * h), 0, 0, 0);
            poly.AddVertexAt(2, endP - (perpDir * h), 0, 0, 0);
            poly.AddVertexAt(3, startP - (perpDir * h), 0, 0, 0);
            poly.Closed = true;
            return poly;
        }

        /// <summary>
        /// Samples only four corners with Alignment.PointLocation, at the two stations and at
        /// offsets centreOffset plus and minus half the width, so the result is a straight-sided
        /// quadrilateral even along a curve. A width of zero or less falls back to a 0.01 m
        /// half-width.
        /// </summary>
        private Polyline BuildAlignmentPoly(Alignment alignment, double sta1, double sta2, double centerOffset, double width)
        {
            Polyline poly = new Polyline();
            double h = width / 2.0;
            if (h <= 0) h = 0.01;
            double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;
            alignment.PointLocation(sta1, centerOffset + h, ref x1, ref y1);
            alignment.PointLocation(sta2, centerOffset + h, ref x2, ref y2);
            alignment.PointLocation(sta2, centerOffset - h, ref x3, ref y3);
            alignment.PointLocation(sta1, centerOffset - h, ref x4, ref y4);
            poly.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0); poly.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
            poly.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0); poly.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
            poly.Closed = true;
            return poly;
        }
    }
}
