/*
 * Builds mine ramp outlines in the AutoCAD drawing from a selected base polyline, a clicked vertex
 * on it and a RampParameters set. Each of the four static builders subdivides the first edge if it
 * is longer than the ramp run, then creates a tapered copy of the base through a Border routine.
 * It walks that copy edge by edge from the clicked vertex, collecting a top edge and an inner edge
 * that climb or descend at the ramp slope until the ramp height is reached. The two edges are
 * joined into a Polyline3d on the ramp layer, and the face behind the ramp is offset at the face
 * slope and intersected to return an outline through borderFinal. All edits share one document
 * lock and one transaction, so any return before Commit rolls back the split vertices and the
 * tapered border. After Commit both new entity ids are pushed onto StackManager, ramp first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace PitModeler
{
    /// <summary>
    /// Holds only static builders with no fields; they exchange nothing through this class, only
    /// through the drawing database, StackManager and the borderFinal out list.
    /// </summary>
    public class Ramp
    {
        /// <summary>
        /// Builds an ascending ramp that rises to firstElevation + rampHeight, using
        /// Border.TaperBorder, and returns the face outline at that top elevation through
        /// borderFinal. Top-level angles, corner angle, side normal and face perpendicular all flip
        /// when the base is counter-clockwise.
        /// </summary>
        public static void CreatePitRamp(PromptEntityResult polylineBase, Point3d selectedPoint, out List<Point3d> borderFinal, RampParameters rampParameters)
        {
            // Set first because an out parameter must be assigned on every path; callers receive
            // null from each early return below.
            borderFinal = null;

            // Percent inputs become ratios: a SlopeFace of 70 becomes 0.7 rise per unit of run,
            // and a RampSlope of 10 becomes 0.1.
            double slopeFace = rampParameters.SlopeFace / 100.0;
            double rampHeight = rampParameters.RampHeight;
            double rampSlope = rampParameters.RampSlope / 100.0;
            double rampWidth = rampParameters.RampWidth;            
            // Horizontal run needed to climb rampHeight: a height of 10 at slope 0.1 gives 100. A
            // RampSlope of 0 gives infinity, so the walk then ends only when it wraps back to the
            // clicked vertex.
            double rampLength = rampHeight / rampSlope;

            // Only scales the helper triangle below; it cancels out of the ratio y / h, so its
            // value does not change any angle.
            double verticalOffsetValue = 0.05;

            //Define the distance of the border (H) and the height (Y) of the triangle:
            double y = rampSlope * verticalOffsetValue / slopeFace;
            // With r = rampSlope / slopeFace, y / h reduces to r / sqrt(1 - r²), so Atan2(y / h,
            // 1) below equals asin(r): for 0.1 and 0.7 that is about 0.1433 rad, or 8.2°. When r
            // exceeds 1 the square root argument is negative, and h and every angle derived from
            // it become NaN.
            double h = Math.Sqrt(verticalOffsetValue * verticalOffsetValue - y * y);

            //Angle between H, distance of the border, and X, length of the tapper distance.
            double angleHypotenuse = y / h;
            // Passed straight to the taper routine and used nowhere else in this method.
            double tapperDistance = rampParameters.TapperDistance;


            // The active document supplies the editor used for messages and the database whose
            // model space receives the new entities.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // Becomes the start index of the last edge the walk used, which later marks where
            // copying of border points begins; it stays 0 if the walk breaks on its first pass.
            var firstVertBase = 0;

            var ptResult = polylineBase;
            // A cancelled or failed selection leaves nothing to build, and borderFinal stays null.
            if (ptResult.Status != PromptStatus.OK)
                return;

            Point3d clickedPoint = selectedPoint;

            // The two long sides of the ramp strip. vertexTop follows the border line and
            // vertexBottom follows the line offset by rampWidth. Entries at the same position come
            // from the same pass and share one elevation.
            List<Point3d> vertexTop = new List<Point3d>();
            List<Point3d> vertexBottom = new List<Point3d>();

            // Index of the clicked vertex. It is looked up once on the base polyline and again on
            // the tapered border, because the taper renumbers vertices.
            int lastIndexVertex = -1;

            // The lock covers every write below. The transaction groups them, and leaving its
            // using block without Commit rolls them all back.
            using (doc.LockDocument())
            {
                using (var trans = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Opened for write because both the tapered border and the ramp Polyline3d are
                    // appended to model space.
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // Opened for write because the split step may insert vertices into this
                    // polyline, and those vertices remain after Commit.
                    var poly = (Polyline)trans.GetObject(ptResult.ObjectId, OpenMode.ForWrite);

                    // A negative index means the clicked point did not match a vertex of the base
                    // polyline.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    // Highest vertex index, used to wrap from the last vertex back to 0 so the
                    // polyline is walked as a closed loop.
                    var maxIndexVert = poly.NumberOfVertices - 1;

                    // The clicked vertex's elevation is the ramp's start height; every ramp and
                    // face elevation below is measured from it.
                    double firstElevation = poly.GetPoint3dAt(lastIndexVertex).Z;

                    //====================================

                    int index1, index2;
                    index1 = lastIndexVertex;
                    // The vertex after the clicked one, wrapping to 0 after the last vertex, so
                    // the ramp starts on the edge leaving the clicked vertex.
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    //Ângulo que depende da proporção entre a tapper e o slopeRamp (angle XZ):
                    double directionFactor = Math.Atan2(angleHypotenuse, 1);

                    // Start of the top edge. Later splits insert only after index1, so this point
                    // stays a vertex of the polyline.
                    var directionFirstSegment = poly.GetPoint2dAt(index1);
                    // Vector of the first edge, compared with the ramp run to decide whether the
                    // edge must be split.
                    var derivative0 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);

                    //Verifica se o primeiro segmento é maior que a rampa
                    if (derivative0.Length > rampLength)
                    {
                        ed.WriteMessage("\nO primeiro segmento é maior que o comprimento da rampa. Inserindo vértice intermediário.");
                        if (poly != null)
                        {
                            int i = 0;
                            // Halves the first edge by inserting its midpoint after index1 until
                            // the edge is no longer than rampLength / 2. With an edge of 100 and a
                            // run of 30, the lengths go 100, 50, 25, 12.5, so three vertices are
                            // inserted. The 10000 cap bounds the loop.
                            for (; i < 10000; ++i)
                            {
                                var start = poly.GetPoint2dAt(index1);
                                // Re-read on each pass because NumberOfVertices grows. When index1
                                // was the last vertex, the first insertion appends, so from then
                                // on index1 + 1 names the newest midpoint rather than vertex 0.
                                var end = (index1 == poly.NumberOfVertices - 1) ? poly.GetPoint2dAt(0) : poly.GetPoint2dAt(index1 + 1);
                                // This builder splits down to half the run; the other three stop
                                // at the full run.
                                if(start.GetDistanceTo(end) <= rampLength / 2.0) { break; }
                                var mid = new Point2d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);
                                
                                // Inserting at index1 + 1 keeps vertex index1 in place, and zero
                                // bulge and widths keep the new segment straight.
                                poly.AddVertexAt(index1 + 1, mid, 0.0, 0.0, 0.0);
                            }
                           
                            // i equals the number of inserted vertices, because the pass that
                            // finds the edge short enough breaks before inserting.
                            ed.WriteMessage($"\nProcesso concluído. {i} novos vértices criados.");                                                                          
                        }                        
                    }

                    //===================================

                    var rotationDirFactor = Math.PI / 2.0;
                    

                    // The angles are negated when IsPolylineClockWise returns false. CreateDumpRamp and
                    // CreatePitRampUpDown negate on true instead, so each method keeps its own
                    // convention and this sign must not be copied between them.
                    bool clockwise = Utils.IsPolylineClockWise(poly);

                    // Orientation is tested after the split, which only adds points on an existing
                    // edge. Negating both angles mirrors every rotation below about the edge
                    // direction.
                    if (!clockwise)
                    {
                        directionFactor = -directionFactor;
                        rotationDirFactor = -rotationDirFactor;
                    }

                    //Direção do primeiro segmento da fase relativo a borda (ida e volta):
                    var derivative = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                    // Turns the first edge by 90° plus directionFactor. For an edge along +X on a
                    // clockwise base that is about 1.714 rad, which normalizes to roughly (-0.143,
                    // 0.990).
                    derivative = derivative.RotateBy(rotationDirFactor + directionFactor);
                    var perpendicularDir = derivative.GetNormal();

                    // Start of the inner edge, rampWidth from the clicked vertex. With a width of
                    // 10 and the vector above, it lies about (-1.43, 9.90) from that vertex.
                    var refPoint = directionFirstSegment + perpendicularDir * rampWidth;

                    // Receives the orientation-adjusted angles computed above. It returns a new
                    // Polyline, which must be appended and registered with the transaction before
                    // Commit; the base polyline itself is left in the drawing.
                    Polyline taperedBorder = Border.TaperBorder(poly, lastIndexVertex, tapperDistance, rampWidth, directionFactor, rotationDirFactor);

                    btr.AppendEntity(taperedBorder);
                    trans.AddNewlyCreatedDBObject(taperedBorder, true);
                    // From here on, the walk and the face offsets use the tapered border, not the
                    // base polyline.
                    poly = taperedBorder;

                    // The tapered border has its own numbering, so the clicked vertex is found
                    // again. A negative result returns before Commit, which discards the tapered
                    // border and any split vertices.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);

                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    // The bounds and the first edge are reset for the tapered border before the
                    // walk starts again from the clicked vertex.
                    maxIndexVert = poly.NumberOfVertices - 1;
                    index1 = lastIndexVertex;
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    // Both strip edges start at the clicked elevation: the top edge at the clicked
                    // vertex and the inner edge at refPoint.
                    vertexTop.Add(new Point3d(directionFirstSegment.X, directionFirstSegment.Y, firstElevation));
                    vertexBottom.Add(new Point3d(refPoint.X, refPoint.Y, firstElevation));

                    double totalLength = 0.0;
                    // Each pass walks one border edge and appends one point to each strip edge,
                    // until the accumulated top-edge run passes rampLength. The last pass clamps
                    // its points to the exact run.
                    while (totalLength <= rampLength)
                    {
                        // index2 is back at the clicked vertex, so the whole border was used
                        // without reaching the height. The points gathered so far are still drawn
                        // below.
                        if (lastIndexVertex == index2)
                        {
                            MessageBox.Show("\nA rampa não atingi a cota desejada com essa geometria");
                            break;
                        }

                        // End vertex of the current edge; the side line for this pass passes
                        // through it.
                        var SelectedVert = poly.GetPoint2dAt(index2);

                        var derivative1 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                        // Direction of the top edge for this pass: the border edge turned by
                        // directionFactor.
                        var direction1 = derivative1.RotateBy(directionFactor);

                        //Rotacionar a referência da direção conforme o ângulo entre a atual o próxima borda da polyline para ambos os lados (se for polyline clockwise):
                        double angleSideBorder = Utils.AngleBetweenTwoNormal(poly, index1);

                        // The corner angle that Utils reports for the edge starting at index1 is
                        // sign-flipped for counter-clockwise input, like the other angles; half of
                        // it is applied below.
                        if (!clockwise)
                        {
                            angleSideBorder = -angleSideBorder;
                        }

                        derivative = derivative1.GetPerpendicularVector();
                        // Turning the edge perpendicular by half the corner angle gives the side
                        // line through SelectedVert on which this pass's top point is placed.
                        derivative = derivative.RotateBy(-angleSideBorder / 2.0);
                        var sideBorderNormal = derivative.GetNormal();

                        if (!clockwise)
                        {
                            // Flipped for counter-clockwise input, matching the sign changes
                            // above.
                            sideBorderNormal = sideBorderNormal.Negate();
                        }

                        //Ponto de encontro do lado inferior/direito:
                        Point2d interPointDir = directionFirstSegment;
                        // Top point for this pass: where the top edge, leaving
                        // directionFirstSegment along direction1, meets the side line through
                        // SelectedVert.
                        Utils.IntersectionPoint(directionFirstSegment, direction1, SelectedVert, sideBorderNormal, out interPointDir);

                        derivative = sideBorderNormal.RotateBy(directionFactor);
                        // The inner side line is the side direction turned by the same
                        // directionFactor, so it meets the inner edge at the same skew that the
                        // top edge has against the border.
                        var direction3 = derivative.GetNormal();

                        //Ponto de encontro do lado interno/esquerdo:
                        Point2d interPointInd = refPoint;
                        // Bottom point: where the inner edge, leaving refPoint parallel to the top
                        // edge, meets the skewed side line through the new top point.
                        Utils.IntersectionPoint(refPoint, direction1, interPointDir, direction3, out interPointInd);

                        derivative = interPointDir - directionFirstSegment;
                        // Only the plan length of the top edge counts toward the run; the inner
                        // edge's length is never measured.
                        double tempLength = derivative.Length;
                        totalLength += tempLength;

                        if (totalLength <= rampLength)
                        {
                            // Elevation grows linearly with run: after 40 units at slope 0.1 both
                            // points sit 4 above firstElevation.
                            double rampPositionZ = rampSlope * totalLength;
                            vertexTop.Add(new Point3d(interPointDir.X, interPointDir.Y, firstElevation + rampPositionZ));
                            vertexBottom.Add(new Point3d(interPointInd.X, interPointInd.Y, firstElevation + rampPositionZ));
                        }
                        else
                        {
                            // This pass overshot the run, so both points are pulled back to end
                            // exactly at rampLength. With 80 before the pass, a 30-unit pass and a
                            // run of 100, cutLength is 10 and newTempLength is 20.
                            double cutLength = totalLength - rampLength;
                            double newTempLength = tempLength - cutLength;

                            // Placed newTempLength from the previous top point toward the
                            // intersection, at the full ramp height.
                            var topPoint = directionFirstSegment + (interPointDir - directionFirstSegment).GetNormal() * newTempLength;
                            vertexTop.Add(new Point3d(topPoint.X, topPoint.Y, firstElevation + rampHeight));

                            // The bottom point is pulled back to the same distance along its own
                            // edge, not to a proportion of that edge.
                            var bottomPoint = refPoint + (interPointInd - refPoint).GetNormal() * newTempLength;
                            vertexBottom.Add(new Point3d(bottomPoint.X, bottomPoint.Y, firstElevation + rampHeight));
                        }

                        // Start of the edge just walked; after the loop, it is the last edge the
                        // ramp reached.
                        firstVertBase = index1;
                        // The new points start the next pass. After an overshoot these are the
                        // unclamped intersections, but totalLength already exceeds the run, so the
                        // loop ends.
                        directionFirstSegment = interPointDir;
                        refPoint = interPointInd;

                        // Moves on to the next border edge, wrapping past the last vertex.
                        index1 = index2;
                        index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);
                    }

                    //===================================

                    var border = new List<Point3d>();

                    //Plot all the borders between the first and last vertices of the dump:
                    var it = firstVertBase;
                    // Copies tapered-border vertices from the last walked edge start forward,
                    // wrapping at the end, up to but not including the clicked vertex.
                    maxIndexVert = poly.NumberOfVertices - 1;

                    // If firstVertBase already equals lastIndexVertex, nothing is copied.
                    while (it != lastIndexVertex)
                    {
                        border.Add(poly.GetPoint3dAt(it));
                        it = (it == maxIndexVert) ? 0 : (it + 1);
                    }

                    // An empty copy only writes a message; the face edges are then built from the
                    // inner edge points alone.
                    if (border.Count == 0)
                    {
                        ed.WriteMessage("\nNão foi possível criar a borda da rampa.");
                    }
                    else
                    {
                        // Drops the last copied vertex, the one just before the clicked vertex.
                        border.RemoveAt(border.Count - 1);
                    }

                    // The inner edge points follow in walk order, so the point chain runs from the
                    // border into the ramp's inner edge.
                    border.AddRange(vertexBottom);

                    List<Point3d> vertexFace = new List<Point3d>();

                    //Criar lógica para locar vértices na face:
                    for (int i = 0; i < border.Count - 1; ++i)
                    {
                        // Each consecutive pair forms one face edge. The loop stops one short of
                        // the end, so the modulo never wraps, and Count points give Count - 1
                        // edges.
                        Point3d p0 = border[i];
                        Point3d p1 = border[(i + 1) % border.Count];

                        Vector3d xDir = p1 - p0;
                        // Unit perpendicular of the edge, flipped for counter-clockwise input;
                        // both end points are pushed along it.
                        Vector3d perpendicular = xDir.GetPerpendicularVector().GetNormal();

                        if (!clockwise)
                        {
                            perpendicular = perpendicular.Negate();
                        }

                        // Offset needed to reach the ramp top at the face slope. With a start of
                        // 100, a height of 10, p.Z of 100 and a slopeFace of 0.7, the offset is
                        // 14.29; a point already at the top gets 0.
                        double distance2RampTop = (firstElevation + rampHeight - p0.Z) / slopeFace;
                        double distance2RampBot = (firstElevation + rampHeight - p1.Z) / slopeFace;

                        // Each end moves by its own distance, so an edge whose ends differ in
                        // elevation is skewed by the offset.
                        Point3d limitP0 = p0 + perpendicular * distance2RampTop;
                        Point3d limitP1 = p1 + perpendicular * distance2RampBot;

                        // Stored in pairs, edge start then edge end, which the stride-2 loop below
                        // depends on.
                        vertexFace.Add(limitP0);
                        vertexFace.Add(limitP1);
                    }

                    List<Point3d> pointsLine = new List<Point3d>();

                    // Intersects each offset edge with the next one in plan to get face corners. n
                    // edges give at most n - 1 corners, and the modulo indices never wrap because
                    // i stays below Count - 2.
                    for (int i = 0; i < vertexFace.Count - 2; i += 2)
                    {
                        Point3d p0l = vertexFace[i];
                        Point3d p1l = vertexFace[i + 1];

                        Point2d l0 = new Point2d(p0l.X, p0l.Y);
                        // Edge direction from start to end, projected to XY for the 2D
                        // intersection.
                        Vector2d dirL = new Vector2d(p1l.X - p0l.X, p1l.Y - p0l.Y);

                        // Start index of the next offset edge's pair.
                        int ii = (i + 2) % vertexFace.Count;
                        Point3d p0r = vertexFace[ii];
                        Point3d p1r = vertexFace[(ii + 1) % vertexFace.Count];

                        Point2d l1 = new Point2d(p0r.X, p0r.Y);
                        Vector2d dirR = new Vector2d(p1r.X - p0r.X, p1r.Y - p0r.Y);

                        // When no intersection is reported, as with parallel edges, no corner is
                        // added.
                        if (Utils.IntersectionPoint(l0, dirL, l1, dirR, out Point2d intersection))
                        {
                            // Every corner gets the ramp top elevation rather than an interpolated
                            // one.
                            pointsLine.Add(new Point3d(intersection.X, intersection.Y, firstElevation + rampHeight));
                        }

                    }

                    // The outline ends with the ramp's last inner point, then its last top point.
                    pointsLine.Add(vertexBottom.Last());
                    pointsLine.Add(vertexTop.Last());
                    // Assigned only here, once the outline is complete.
                    borderFinal = pointsLine;

                    // A copy, so the append below leaves vertexTop untouched.
                    var vertexRampCollector = vertexTop.ToList();

                    // Reversing the inner edge makes the ring run out along the top edge and back
                    // along the inner edge without crossing itself.
                    vertexBottom.Reverse();

                    vertexRampCollector.AddRange(vertexBottom);
                    // The ring closes by repeating its first point, because the Polyline3d below
                    // is created with closed set to false.
                    vertexRampCollector.Add(vertexRampCollector[0]); //Fechamento

                    // SimplePoly joins the collected points with straight segments.
                    var polylineRamp = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vertexRampCollector.ToArray()), false);
                    polylineRamp.Layer = GlobalSettings.RampLayer;

                    btr.AppendEntity(polylineRamp);
                    trans.AddNewlyCreatedDBObject(polylineRamp, true);

                    // Commits the split base vertices, the tapered border and the ramp together.
                    trans.Commit();

                    // Pushed after Commit, ramp first and tapered border second, while the ids
                    // remain valid after the transaction ends.
                    StackManager.AddToStack(polylineRamp.ObjectId);
                    StackManager.AddToStack(taperedBorder.ObjectId);
                }

                // Reached only when the transaction block ends normally; early returns skip this
                // message.
                ed.WriteMessage("\nRampa criada com sucesso.");
            }
        }

        /// <summary>
        /// Ascending builder like CreatePitRamp, but it uses Border.TaperDumpBorder, splits the
        /// first edge only down to the full run, and flips the top-level angles and the face
        /// perpendicular for a clockwise base. The corner angle and the side normal still flip for
        /// a counter-clockwise base.
        /// </summary>
        public static void CreateDumpRamp(PromptEntityResult polylineBase, Point3d selectedPoint, out List<Point3d> borderFinal, RampParameters rampParameters)
        {
            // Stays null on every early return, so callers must check it.
            borderFinal = null;

            double slopeFace = rampParameters.SlopeFace / 100.0;
            double rampHeight = rampParameters.RampHeight;
            double rampSlope = rampParameters.RampSlope / 100.0;
            double rampWidth = rampParameters.RampWidth;
            // Run needed for the climb: a height of 15 at slope 0.08 gives 187.5.
            double rampLenght = rampHeight / rampSlope;

            double verticalOffsetValue = 0.05;

            //Define the distance of the border (H) and the height (Y) of the triangle:
            double y = rampSlope * verticalOffsetValue / slopeFace;
            // Same triangle as CreatePitRamp: y / h is r / sqrt(1 - r²) with r = rampSlope /
            // slopeFace, and it becomes NaN when r exceeds 1.
            double h = Math.Sqrt(verticalOffsetValue * verticalOffsetValue - y * y);

            //Angle between H, distance of the border, and X, length of the tapper distance.
            double angleHypotenuse = y / h;
            double tapperDistance = rampParameters.TapperDistance;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var firstVertBase = 0;

            var ptResult = polylineBase;
            // Nothing is built for a failed selection.
            if (ptResult.Status != PromptStatus.OK)
                return;

            Point3d clickedPoint = selectedPoint;

            List<Point3d> vertexTop = new List<Point3d>();
            List<Point3d> vertexBottom = new List<Point3d>();

            int lastIndexVertex = -1;

            // The lock and transaction cover every edit below; a return before Commit rolls back
            // the split vertices and the tapered border.
            using (doc.LockDocument())
            {
                using (var trans = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // Opened for write because the split step may add vertices to the user's
                    // polyline.
                    var poly = (Polyline)trans.GetObject(ptResult.ObjectId, OpenMode.ForWrite);

                    // Clicked vertex on the base polyline; a negative index stops the method with
                    // a message box.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    var maxIndexVert = poly.NumberOfVertices - 1;
                    // The clicked vertex's elevation is the base elevation for the whole ramp.
                    double firstElevation = poly.GetPoint3dAt(lastIndexVertex).Z;

                    //====================================

                    int index1, index2;
                    index1 = lastIndexVertex;
                    // The vertex after the clicked one, wrapping to 0, so the first edge leaves
                    // the clicked vertex.
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    //Ângulo que depende da proporção entre a tapper e o slopeRamp (angle XZ):
                    double directionFactor = Math.Atan2(angleHypotenuse, 1);

                    // Top edge start. Splits insert only after index1, so this point remains a
                    // vertex.
                    var directionFirstSegment = poly.GetPoint2dAt(index1);
                    var derivative0 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);

                    //Verifica se o primeiro segmento é maior que a rampa
                    if (derivative0.Length > rampLenght)
                    {
                        ed.WriteMessage("\nO primeiro segmento é maior que o comprimento da rampa. Inserindo vértice intermediário.");
                        if (poly != null)
                        {
                            int i = 0;
                            // Halves the first edge until it is no longer than rampLenght. An edge
                            // of 250 with a run of 187.5 needs one insertion, leaving 125.
                            for (; i < 10000; ++i)
                            {
                                var start = poly.GetPoint2dAt(index1);
                                // Re-read each pass because the vertex count grows and the end
                                // moves onto the newest midpoint.
                                var end = (index1 == poly.NumberOfVertices - 1) ? poly.GetPoint2dAt(0) : poly.GetPoint2dAt(index1 + 1);
                                if (start.GetDistanceTo(end) <= rampLenght) { break; }
                                var mid = new Point2d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);

                                poly.AddVertexAt(index1 + 1, mid, 0.0, 0.0, 0.0);
                            }

                            // Reports how many midpoints were inserted.
                            ed.WriteMessage($"\nProcesso concluído. {i} novos vértices criados.");
                        }
                    }

                    //===================================

                    var rotationDirFactor = Math.PI / 2.0;

                    bool clockwise = Utils.IsPolylineClockWise(poly);
                    // In this builder, a clockwise base negates both angles.
                    if (clockwise == true)
                    {
                        directionFactor = -directionFactor;
                        rotationDirFactor = -rotationDirFactor;
                    }

                    //Direção do primeiro segmento da fase relativo a borda (ida e volta):
                    var derivative = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                    // First edge turned by ±(90° + directionFactor), following the sign rule just
                    // applied, then normalized to offset the inner edge start.
                    derivative = derivative.RotateBy(rotationDirFactor + directionFactor);
                    var perpendicularDir = derivative.GetNormal();

                    // Inner edge start, rampWidth from the clicked vertex.
                    var refPoint = directionFirstSegment + perpendicularDir * rampWidth;

                    // Dump taper routine, called with the same arguments the pit builder passes to
                    // TaperBorder.
                    Polyline taperedBorder = Border.TaperDumpBorder(poly, lastIndexVertex, tapperDistance, rampWidth, directionFactor, rotationDirFactor);

                    btr.AppendEntity(taperedBorder);
                    trans.AddNewlyCreatedDBObject(taperedBorder, true);
                    poly = taperedBorder;

                    // The tapered border has its own numbering, so the clicked vertex is found
                    // again on it.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    maxIndexVert = poly.NumberOfVertices - 1;

                    //---------------------------------------
                    index1 = lastIndexVertex;
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    vertexTop.Add(new Point3d(directionFirstSegment.X, directionFirstSegment.Y, firstElevation));
                    // Both strip edges begin at firstElevation.
                    vertexBottom.Add(new Point3d(refPoint.X, refPoint.Y, firstElevation));

                    double totalLength = 0.0;
                    // One border edge per pass until the accumulated run passes rampLenght.
                    while (totalLength <= rampLenght)
                    {
                        // The walk came back to the clicked vertex before reaching the run; the
                        // partial strip is still drawn.
                        if (lastIndexVertex == index2)
                        {
                            MessageBox.Show("\nA rampa não atingi a cota desejada com essa geometria");
                            break;
                        }

                        var SelectedVert = poly.GetPoint2dAt(index2);

                        var derivative1 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                        // Top edge direction: the current border edge turned by directionFactor,
                        // whose sign was set above.
                        var direction1 = derivative1.RotateBy(directionFactor);

                        //Rotacionar a referência da direção conforme o ângulo entre a atual o próxima borda da polyline para ambos os lados (se for polyline clockwise):
                        double angleSideBorder = Utils.AngleBetweenTwoNormal(poly, index1);

                        // This corner angle and the side normal flip for counter-clockwise input,
                        // the reverse of this method's top-level rule.
                        if (!clockwise)
                        {
                            angleSideBorder = -angleSideBorder;
                        }

                        derivative = derivative1.GetPerpendicularVector();
                        // Half the corner angle turns the edge perpendicular into the side line
                        // through the edge's end vertex.
                        derivative = derivative.RotateBy(-angleSideBorder / 2.0);
                        var sideBorderNormal = derivative.GetNormal();

                        if (!clockwise)
                        {
                            sideBorderNormal = sideBorderNormal.Negate();
                        }

                        //Ponto de encontro do lado inferior/direito:
                        Point2d interPointDir = directionFirstSegment;
                        // Top point where the top edge meets the side line through SelectedVert.
                        Utils.IntersectionPoint(directionFirstSegment, direction1, SelectedVert, sideBorderNormal, out interPointDir);

                        derivative = sideBorderNormal.RotateBy(directionFactor);
                        var direction3 = derivative.GetNormal();

                        //Ponto de encontro do lado interno/esquerdo:
                        Point2d interPointInd = refPoint;
                        // Bottom point where the inner edge meets the skewed side line through the
                        // top point.
                        Utils.IntersectionPoint(refPoint, direction1, interPointDir, direction3, out interPointInd);

                        derivative = interPointDir - directionFirstSegment;
                        double tempLength = derivative.Length;
                        // The run grows by the plan length of the top segment only.
                        totalLength += tempLength;

                        if (totalLength <= rampLenght)
                        {
                            // Elevation rises with run: 50 units at 0.08 puts both points 4 above
                            // the start.
                            double rampPositionZ = rampSlope * totalLength;
                            vertexTop.Add(new Point3d(interPointDir.X, interPointDir.Y, firstElevation + rampPositionZ));
                            vertexBottom.Add(new Point3d(interPointInd.X, interPointInd.Y, firstElevation + rampPositionZ));
                        }
                        else
                        {
                            // Trims the overshoot: with a run of 187.5, a total of 200 and a
                            // 60-unit pass, cutLength is 12.5 and both points sit 47.5 along their
                            // segments.
                            double cutLength = totalLength - rampLenght;
                            double newTempLength = tempLength - cutLength;

                            var topPoint = directionFirstSegment + (interPointDir - directionFirstSegment).GetNormal() * newTempLength;
                            vertexTop.Add(new Point3d(topPoint.X, topPoint.Y, firstElevation + rampHeight));

                            var bottomPoint = refPoint + (interPointInd - refPoint).GetNormal() * newTempLength;
                            vertexBottom.Add(new Point3d(bottomPoint.X, bottomPoint.Y, firstElevation + rampHeight));
                        }

                        // Remembers the start of the edge just walked, for the border copy below.
                        firstVertBase = index1;
                        directionFirstSegment = interPointDir;
                        refPoint = interPointInd;

                        index1 = index2;
                        // Next edge, wrapping after the last vertex.
                        index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);
                    }

                    //===================================

                    var border = new List<Point3d>();

                    //Plot all the borders between the first and last vertices of the dump:
                    var it = firstVertBase;
                    // Copies border points from the last walked edge start up to the clicked
                    // vertex, wrapping at the end.
                    maxIndexVert = poly.NumberOfVertices - 1;

                    while (it != lastIndexVertex)
                    {
                        border.Add(poly.GetPoint3dAt(it));
                        it = (it == maxIndexVert) ? 0 : (it + 1);
                    }

                    if (border.Count == 0)
                    {
                        ed.WriteMessage("\nNão foi possível criar a borda da rampa.");
                    }
                    else
                    {
                        // Drops the copied vertex just before the clicked one.
                        border.RemoveAt(border.Count - 1);
                    }

                    // The inner edge follows the border points in walk order.
                    border.AddRange(vertexBottom);

                    List<Point3d> vertexFace = new List<Point3d>();

                    //Criar lógica para locar vértices na face:
                    for (int i = 0; i < border.Count - 1; ++i)
                    {
                        // Consecutive list points form the face edges; the loop never reaches the
                        // modulo wrap.
                        Point3d p0 = border[i];
                        Point3d p1 = border[(i + 1) % border.Count];

                        Vector3d xDir = p1 - p0;
                        Vector3d perpendicular = xDir.GetPerpendicularVector().GetNormal();

                        // The face perpendicular flips for clockwise input here, following this
                        // method's top-level rule.
                        if (clockwise)
                        {
                            perpendicular = perpendicular.Negate();
                        }

                        // Offset to reach the ramp top at the face slope: a start of 100, a height
                        // of 15, p.Z of 108 and a slopeFace of 0.7 give 10.
                        double distance2RampTop = (firstElevation + rampHeight - p0.Z) / slopeFace;
                        double distance2RampBot = (firstElevation + rampHeight - p1.Z) / slopeFace;

                        Point3d limitP0 = p0 + perpendicular * distance2RampTop;
                        Point3d limitP1 = p1 + perpendicular * distance2RampBot;

                        vertexFace.Add(limitP0);
                        vertexFace.Add(limitP1);
                    }

                    List<Point3d> pointsLine = new List<Point3d>();

                    // Adjacent offset edges are intersected in plan; each hit becomes a corner at
                    // the ramp top elevation.
                    for (int i = 0; i < vertexFace.Count - 2; i += 2)
                    {
                        Point3d p0l = vertexFace[i];
                        Point3d p1l = vertexFace[i + 1];

                        Point2d l0 = new Point2d(p0l.X, p0l.Y);
                        Vector2d dirL = new Vector2d(p1l.X - p0l.X, p1l.Y - p0l.Y);

                        int ii = (i + 2) % vertexFace.Count;
                        Point3d p0r = vertexFace[ii];
                        Point3d p1r = vertexFace[(ii + 1) % vertexFace.Count];

                        Point2d l1 = new Point2d(p0r.X, p0r.Y);
                        Vector2d dirR = new Vector2d(p1r.X - p0r.X, p1r.Y - p0r.Y);

                        // No corner is added when the two lines have no intersection.
                        if (Utils.IntersectionPoint(l0, dirL, l1, dirR, out Point2d intersection))
                        {
                            pointsLine.Add(new Point3d(intersection.X, intersection.Y, firstElevation + rampHeight));
                        }
                    }

                    // The outline closes onto the ramp end: last inner point, then last top point.
                    pointsLine.Add(vertexBottom.Last());
                    pointsLine.Add(vertexTop.Last());
                    borderFinal = pointsLine;

                    // Copies the top edge so that vertexTop keeps its order.
                    var vertexRampCollector = vertexTop.ToList();

                    // Reversed so that the ring returns along the inner edge.
                    vertexBottom.Reverse();

                    vertexRampCollector.AddRange(vertexBottom);
                    vertexRampCollector.Add(vertexRampCollector[0]); //Fechamento

                    var polylineRamp = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vertexRampCollector.ToArray()), false);
                    polylineRamp.Layer = GlobalSettings.RampLayer;

                    btr.AppendEntity(polylineRamp);
                    trans.AddNewlyCreatedDBObject(polylineRamp, true);

                    // Commits the base split, the tapered border and the ramp as one unit.
                    trans.Commit();

                    // Ramp id first, tapered border second, after Commit.
                    StackManager.AddToStack(polylineRamp.ObjectId);
                    StackManager.AddToStack(taperedBorder.ObjectId);
                }

                // Skipped by every early return.
                ed.WriteMessage("\nRampa criada com sucesso.");
            }
        }

        /// <summary>
        /// Descending builder: the strip drops by rampSlope per unit of run to firstElevation -
        /// rampHeight, and the face is offset toward that lower elevation. It uses
        /// Border.TaperBorder and flips the top-level angles, corner angle and side normal for a
        /// counter-clockwise base, but the face perpendicular for a clockwise one.
        /// </summary>
        public static void CreateDumpRampUpDown(PromptEntityResult polylineBase, Point3d selectedPoint, out List<Point3d> borderFinal, RampParameters rampParameters)
        {
            // Null until the outline is complete.
            borderFinal = null;

            double slopeFace = rampParameters.SlopeFace / 100.0;
            double rampHeight = rampParameters.RampHeight;
            double rampSlope = rampParameters.RampSlope / 100.0;
            double rampWidth = rampParameters.RampWidth;
            // Horizontal run needed to descend rampHeight at rampSlope.
            double rampLenght = rampHeight / rampSlope;

            double verticalOffsetValue = 0.05;

            //Define the distance of the border (H) and the height (Y) of the triangle:
            double y = rampSlope * verticalOffsetValue / slopeFace;
            // Same helper triangle as the other builders; only the ratio rampSlope / slopeFace
            // affects the angle.
            double h = Math.Sqrt(verticalOffsetValue * verticalOffsetValue - y * y);

            //Angle between H, distance of the border, and X, length of the tapper distance.
            double angleHypotenuse = y / h;
            double tapperDistance = rampParameters.TapperDistance;


            // The document comes from Manager.DocCAD here, not from the DocumentManager call the
            // other builders use.
            var doc = Manager.DocCAD;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var firstVertBase = 0;

            var ptResult = polylineBase;
            // A failed selection returns with borderFinal still null.
            if (ptResult.Status != PromptStatus.OK)
                return;

            Point3d clickedPoint = selectedPoint;

            List<Point3d> vertexTop = new List<Point3d>();
            // In this builder, elevations in both lists decrease along the walk.
            List<Point3d> vertexBottom = new List<Point3d>();

            int lastIndexVertex = -1;

            // One lock and one transaction; any return before Commit rolls back the split and the
            // tapered border.
            using (doc.LockDocument())
            {
                using (var trans = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    var poly = (Polyline)trans.GetObject(ptResult.ObjectId, OpenMode.ForWrite);

                    // A negative index means the click matched no vertex of the base.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    var maxIndexVert = poly.NumberOfVertices - 1;

                    // Start elevation; the ramp goes down from here.
                    double firstElevation = poly.GetPoint3dAt(lastIndexVertex).Z;

                    //---------------------
                    //CORREÇÃO DA DISTÂNCIA
                    //Verifica se o primeiro segmento é maior que a rampa
                    int index1, index2;
                    index1 = lastIndexVertex;
                    // The first edge is the one leaving the clicked vertex, wrapping to 0 after
                    // the last vertex.
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    // Equals asin(rampSlope / slopeFace), about 0.1433 rad for 0.1 and 0.7.
                    double directionFactor = Math.Atan2(angleHypotenuse, 1); //angle formed by hypotenuse triangle created between the slopeRamp and tapperDistance (bissection of the angle between I and II)

                    // Stays a vertex through the split, since insertions go after index1.
                    var directionFirstSegment = poly.GetPoint2dAt(index1);
                    var derivative0 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);

                    // Splits the first edge by repeated halving while it is longer than the run.
                    if (derivative0.Length > rampLenght)
                    {
                        ed.WriteMessage("\nO primeiro segmento é maior que o comprimento da rampa. Inserindo vértice intermediário.");
                        if (poly != null)
                        {
                            int i = 0;
                            for (; i < 10000; ++i)
                            {
                                var start = poly.GetPoint2dAt(index1);
                                // Re-read each pass because the vertex count changes.
                                var end = (index1 == poly.NumberOfVertices - 1) ? poly.GetPoint2dAt(0) : poly.GetPoint2dAt(index1 + 1);
                                if (start.GetDistanceTo(end) <= rampLenght) { break; }
                                var mid = new Point2d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);

                                // A straight midpoint inserted after index1.
                                poly.AddVertexAt(index1 + 1, mid, 0.0, 0.0, 0.0);
                            }

                            ed.WriteMessage($"\nProcesso concluído. {i} novos vértices criados.");
                        }
                    }
                    //---------------------

                    var rotationDirFactor = Math.PI / 2.0;

                    //Direção da reta infinita esquerda da base:
                    bool clockwise = Utils.IsPolylineClockWise(poly);

                    // A counter-clockwise base flips both angles, as in CreatePitRamp.
                    if (clockwise == false)
                    {
                        directionFactor = -directionFactor;
                        rotationDirFactor = -rotationDirFactor;
                    }

                    //Direção do primeiro segmento da fase relativo a borda (ida e volta):
                    var derivative = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                    // The first edge turned by 90° plus directionFactor gives the direction from
                    // the clicked vertex to the inner edge start.
                    derivative = derivative.RotateBy(rotationDirFactor + directionFactor);
                    var perpendicularDir = derivative.GetNormal();

                    // Inner edge start, rampWidth away.
                    var refPoint = directionFirstSegment + perpendicularDir * rampWidth;

                    // The pit taper routine also serves this descending builder.
                    Polyline taperedBorder = Border.TaperBorder(poly, lastIndexVertex, tapperDistance, rampWidth, directionFactor, rotationDirFactor);

                    btr.AppendEntity(taperedBorder);
                    trans.AddNewlyCreatedDBObject(taperedBorder, true);
                    // The walk and the face offsets now use the tapered border.
                    poly = taperedBorder;

                    // The clicked vertex is found again on the renumbered tapered border.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }
                    maxIndexVert = poly.NumberOfVertices - 1;

                    //---------------------------------------
                    index1 = lastIndexVertex;
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    vertexTop.Add(new Point3d(directionFirstSegment.X, directionFirstSegment.Y, firstElevation));
                    // Both edges start at firstElevation.
                    vertexBottom.Add(new Point3d(refPoint.X, refPoint.Y, firstElevation));

                    double totalLength = 0.0;
                    // Walks border edges until the run passes rampLenght.
                    while (totalLength <= rampLenght)
                    {
                        // A full lap without reaching the run; the points gathered so far are
                        // kept.
                        if (lastIndexVertex == index2)
                        {
                            MessageBox.Show("\nA rampa não atingi a cota desejada com essa geometria");
                            break;
                        }

                        var SelectedVert = poly.GetPoint2dAt(index2);

                        var derivative1 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                        // The border edge turned by directionFactor gives the top edge direction.
                        var direction1 = derivative1.RotateBy(directionFactor);

                        //Rotacionar a referência da direção conforme o ângulo entre a atual o próxima borda da polyline para ambos os lados (se for polyline clockwise):
                        double angleSideBorder = Utils.AngleBetweenTwoNormal(poly, index1);

                        // The corner angle flips for counter-clockwise input.
                        if (clockwise == false)
                        {
                            angleSideBorder = -angleSideBorder;
                        }

                        derivative = derivative1.GetPerpendicularVector();
                        derivative = derivative.RotateBy(-angleSideBorder / 2.0);
                        // The perpendicular turned by half the corner angle gives the side line
                        // through the edge end.
                        var sideBorderNormal = derivative.GetNormal();

                        if (clockwise == false)
                        {
                            // Flipped for counter-clockwise input to match the angles above.
                            sideBorderNormal = sideBorderNormal.Negate();
                        }

                        //Ponto de encontro do lado inferior/direito:
                        Point2d interPointDir = directionFirstSegment;
                        // Top point on the side line.
                        Utils.IntersectionPoint(directionFirstSegment, direction1, SelectedVert, sideBorderNormal, out interPointDir);

                        derivative = sideBorderNormal.RotateBy(directionFactor);
                        // Side direction skewed by directionFactor for the inner edge.
                        var direction3 = derivative.GetNormal();

                        //Ponto de encontro do lado interno/esquerdo:
                        Point2d interPointInd = refPoint;
                        // Bottom point where the inner edge meets that skewed line.
                        Utils.IntersectionPoint(refPoint, direction1, interPointDir, direction3, out interPointInd);

                        derivative = interPointDir - directionFirstSegment;
                        double tempLength = derivative.Length;
                        // Only the top edge's plan length adds to the run.
                        totalLength += tempLength;

                        if (totalLength <= rampLenght)
                        {
                            // Subtracted rather than added, so 30 units of run at slope 0.1 put
                            // both points 3 below firstElevation.
                            double rampPositionZ = rampSlope * totalLength;
                            vertexTop.Add(new Point3d(interPointDir.X, interPointDir.Y, firstElevation - rampPositionZ));
                            vertexBottom.Add(new Point3d(interPointInd.X, interPointInd.Y, firstElevation - rampPositionZ));
                        }
                        else
                        {
                            // Overshoot is trimmed as in the ascending builders, with the end
                            // points at firstElevation - rampHeight.
                            double cutLength = totalLength - rampLenght;
                            double newTempLength = tempLength - cutLength;

                            var topPoint = directionFirstSegment + (interPointDir - directionFirstSegment).GetNormal() * newTempLength;
                            // Top end point at the full descent.
                            vertexTop.Add(new Point3d(topPoint.X, topPoint.Y, firstElevation - rampHeight));

                            var bottomPoint = refPoint + (interPointInd - refPoint).GetNormal() * newTempLength;
                            vertexBottom.Add(new Point3d(bottomPoint.X, bottomPoint.Y, firstElevation - rampHeight));
                        }

                        //Prepara a próxima interação:
                        firstVertBase = index1;
                        // The next pass starts from this pass's points.
                        directionFirstSegment = interPointDir;
                        refPoint = interPointInd;

                        index1 = index2;
                        // Advances one edge, wrapping after the last vertex.
                        index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);
                    }

                    //---------------------------------------
                    //Create the borderFinals between the overhangAngle and the face of dump:
                    var border = new List<Point3d>();

                    //Plot all the borders between the first and last vertices of the dump:
                    var it = firstVertBase;
                    // The vertex bound is re-read before copying border points from firstVertBase
                    // up to the clicked vertex.
                    maxIndexVert = poly.NumberOfVertices - 1;

                    while (it != lastIndexVertex)
                    {
                        border.Add(poly.GetPoint3dAt(it));
                        it = (it == maxIndexVert) ? 0 : (it + 1);
                    }

                    // An empty copy only produces a message.
                    if (border.Count == 0)
                    {
                        ed.WriteMessage("\nNão foi possível criar a borda da rampa.");
                    }
                    else
                    {
                        // Drops the copied vertex just before the clicked one.
                        border.RemoveAt(border.Count - 1);
                    }

                    // Appends the inner edge in walk order.
                    border.AddRange(vertexBottom);

                    List<Point3d> vertexFace = new List<Point3d>();

                    //Criar lógica para locar vértices na face:
                    for (int i = 0; i < border.Count - 1; ++i)
                    {
                        // One face edge per consecutive pair of points.
                        Point3d p0 = border[i];
                        Point3d p1 = border[(i + 1) % border.Count];

                        Vector3d xDir = p1 - p0;
                        Vector3d perpendicular = xDir.GetPerpendicularVector().GetNormal();

                        // The face perpendicular flips for clockwise input in this builder.
                        if (clockwise)
                        {
                            perpendicular = perpendicular.Negate();
                        }

                        // The target is the ramp bottom. A point at 100, with a start of 100, a
                        // height of 10 and a slopeFace of 0.7, gets -14.29 and so moves 14.29
                        // against the perpendicular.
                        double distance2RampTop = (firstElevation - rampHeight - p0.Z) / slopeFace;
                        double distance2RampBot = (firstElevation - rampHeight - p1.Z) / slopeFace;

                        Point3d limitP0 = p0 + perpendicular * distance2RampTop;
                        Point3d limitP1 = p1 + perpendicular * distance2RampBot;

                        vertexFace.Add(limitP0);
                        // Pairs are kept together for the stride-2 loop.
                        vertexFace.Add(limitP1);
                    }

                    List<Point3d> pointsLine = new List<Point3d>();

                    // Consecutive offset edges are intersected in plan to give the face corners.
                    for (int i = 0; i < vertexFace.Count - 2; i += 2)
                    {
                        Point3d p0l = vertexFace[i];
                        Point3d p1l = vertexFace[i + 1];

                        Point2d l0 = new Point2d(p0l.X, p0l.Y);
                        Vector2d dirL = new Vector2d(p1l.X - p0l.X, p1l.Y - p0l.Y);

                        // Start of the next pair; the modulo never wraps within this loop's range.
                        int ii = (i + 2) % vertexFace.Count;
                        Point3d p0r = vertexFace[ii];
                        Point3d p1r = vertexFace[(ii + 1) % vertexFace.Count];

                        Point2d l1 = new Point2d(p0r.X, p0r.Y);
                        Vector2d dirR = new Vector2d(p1r.X - p0r.X, p1r.Y - p0r.Y);

                        // Lines without an intersection contribute no corner.
                        if (Utils.IntersectionPoint(l0, dirL, l1, dirR, out Point2d intersection))
                        {
                            // Corners sit at the bottom elevation firstElevation - rampHeight.
                            pointsLine.Add(new Point3d(intersection.X, intersection.Y, firstElevation - rampHeight));
                        }
                    }

                    // Ends the outline with the last inner and last top points.
                    pointsLine.Add(vertexBottom.Last());
                    pointsLine.Add(vertexTop.Last());
                    // The outline is handed back to the caller.
                    borderFinal = pointsLine;

                    //---------------------------------------

                    //Criar uma lista de vértices que receberá os vertices do "top", "base" e do "face":
                    var vertexRampCollector = vertexTop.ToList();

                    // Reversed so that the ring goes out along the top edge and back along the
                    // inner edge.
                    vertexBottom.Reverse();

                    vertexRampCollector.AddRange(vertexBottom);
                    vertexRampCollector.Add(vertexRampCollector[0]); //Fechamento

                    //Cria a Polyline 3D com todos os vertices anteriores:
                    var polylineRamp = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vertexRampCollector.ToArray()), false);
                    // Placed on the configured ramp layer.
                    polylineRamp.Layer = GlobalSettings.RampLayer; 

                    btr.AppendEntity(polylineRamp);
                    trans.AddNewlyCreatedDBObject(polylineRamp, true);

                    // All edits become permanent together.
                    trans.Commit();

                    // Pushed after Commit so the ids refer to committed entities.
                    StackManager.AddToStack(polylineRamp.ObjectId);
                    StackManager.AddToStack(taperedBorder.ObjectId); //Adiciona o objeto polyline inicial temporário em relação criação das rampas na stack
                }

                // Printed only after a normal exit from the transaction.
                ed.WriteMessage("\nRampa criada com sucesso.");
            }
        }

        /// <summary>
        /// Descending builder that goes down to firstElevation - rampHeight using
        /// Border.TaperDumpBorder. Top-level angles flip for a clockwise base, while the corner
        /// angle, side normal and face perpendicular flip for a counter-clockwise base.
        /// </summary>
        public static void CreatePitRampUpDown(PromptEntityResult polylineBase, Point3d selectedPoint, out List<Point3d> borderFinal, RampParameters rampParameters)
        {
            // Null on every early return.
            borderFinal = null;

            double slopeFace = rampParameters.SlopeFace / 100.0;
            double rampHeight = rampParameters.RampHeight;
            double rampSlope = rampParameters.RampSlope / 100.0;
            double rampWidth = rampParameters.RampWidth;
            // Run needed for the descent.
            double rampLenght = rampHeight / rampSlope;

            double verticalOffsetValue = 0.05;

            //Define the distance of the border (H) and the height (Y) of the triangle:
            double y = rampSlope * verticalOffsetValue / slopeFace;
            // Same helper triangle as the other builders; it becomes NaN when rampSlope exceeds
            // slopeFace.
            double h = Math.Sqrt(verticalOffsetValue * verticalOffsetValue - y * y);

            //Angle between H, distance of the border, and X, length of the tapper distance.
            double angleHypotenuse = y / h;
            double tapperDistance = rampParameters.TapperDistance;


            // Active document, database and editor.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var firstVertBase = 0;

            var ptResult = polylineBase;
            // Nothing is built for a failed selection.
            if (ptResult.Status != PromptStatus.OK)
                return;

            Point3d clickedPoint = selectedPoint;

            List<Point3d> vertexTop = new List<Point3d>();
            // Strip edges that step downward as the walk proceeds.
            List<Point3d> vertexBottom = new List<Point3d>();

            int lastIndexVertex = -1;

            // Lock and transaction; returning before Commit undoes the split and the tapered
            // border.
            using (doc.LockDocument())
            {
                using (var trans = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // Write access for the split step.
                    var poly = (Polyline)trans.GetObject(ptResult.ObjectId, OpenMode.ForWrite);

                    // The click must match a base vertex, otherwise the method stops.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }

                    var maxIndexVert = poly.NumberOfVertices - 1;

                    // Elevation the descent starts from.
                    double firstElevation = poly.GetPoint3dAt(lastIndexVertex).Z;

                    //---------------------
                    //CORREÇÃO DA DISTÂNCIA
                    //Verifica se o primeiro segmento é maior que a rampa
                    int index1, index2;
                    index1 = lastIndexVertex;
                    // The first edge leaves the clicked vertex, wrapping after the last one.
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    // Equals asin(rampSlope / slopeFace).
                    double directionFactor = Math.Atan2(angleHypotenuse, 1); //angle formed by hypotenuse triangle created between the slopeRamp and tapperDistance (bissection of the angle between I and II)

                    // Remains a vertex through the split, which inserts only after index1.
                    var directionFirstSegment = poly.GetPoint2dAt(index1);
                    var derivative0 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);

                    // Splits the first edge while it exceeds the run; an edge of 120 with a run of
                    // 100 needs one insertion, leaving 60.
                    if (derivative0.Length > rampLenght)
                    {
                        ed.WriteMessage("\nO primeiro segmento é maior que o comprimento da rampa. Inserindo vértice intermediário.");
                        if (poly != null)
                        {
                            int i = 0;
                            for (; i < 10000; ++i)
                            {
                                var start = poly.GetPoint2dAt(index1);
                                // Re-read as vertices are added.
                                var end = (index1 == poly.NumberOfVertices - 1) ? poly.GetPoint2dAt(0) : poly.GetPoint2dAt(index1 + 1);
                                if (start.GetDistanceTo(end) <= rampLenght) { break; }
                                var mid = new Point2d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);

                                // Midpoint inserted after index1 with no bulge.
                                poly.AddVertexAt(index1 + 1, mid, 0.0, 0.0, 0.0);
                            }

                            // i is the number of inserted midpoints.
                            ed.WriteMessage($"\nProcesso concluído. {i} novos vértices criados.");
                        }
                    }
                    //---------------------

                    var rotationDirFactor = Math.PI / 2.0;

                    //Direção da reta infinita esquerda da base:
                    bool clockwise = Utils.IsPolylineClockWise(poly); 

                    // A clockwise base flips both angles, as in CreateDumpRamp.
                    if (clockwise)
                    {
                        directionFactor = -directionFactor;
                        rotationDirFactor = -rotationDirFactor;
                    }

                    //Direção do primeiro segmento da fase relativo a borda (ida e volta):
                    var derivative = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                    // The first edge turned by ±(90° + directionFactor) points toward the inner
                    // edge start.
                    derivative = derivative.RotateBy(rotationDirFactor + directionFactor);
                    var perpendicularDir = derivative.GetNormal();

                    // Inner edge start, rampWidth from the clicked vertex.
                    var refPoint = directionFirstSegment + perpendicularDir * rampWidth;

                    // Dump taper routine used for this pit builder.
                    Polyline taperedBorder = Border.TaperDumpBorder(poly, lastIndexVertex, tapperDistance, rampWidth, directionFactor, rotationDirFactor);

                    btr.AppendEntity(taperedBorder);
                    trans.AddNewlyCreatedDBObject(taperedBorder, true);
                    // From here on the tapered border drives the walk.
                    poly = taperedBorder;

                    // The clicked vertex is found again on the tapered border.
                    lastIndexVertex = Utils.GetIndexVertex(poly, clickedPoint);
                    if (lastIndexVertex < 0)
                    {
                        MessageBox.Show("\nNão foi possível identificar o vértice clicado.");
                        return;
                    }
                    // Bounds for the tapered border.
                    maxIndexVert = poly.NumberOfVertices - 1;

                    //---------------------------------------
                    index1 = lastIndexVertex;
                    // The walk restarts on the edge leaving the clicked vertex.
                    index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);

                    vertexTop.Add(new Point3d(directionFirstSegment.X, directionFirstSegment.Y, firstElevation));
                    // Both edges start at firstElevation.
                    vertexBottom.Add(new Point3d(refPoint.X, refPoint.Y, firstElevation));

                    double totalLength = 0.0;
                    // Walks until the run passes rampLenght.
                    while (totalLength <= rampLenght)
                    {
                        // Stops when the walk laps back to the clicked vertex.
                        if (lastIndexVertex == index2)
                        {
                            // In this builder the message goes to the command line instead of a
                            // message box; the partial strip is still built.
                            ed.WriteMessage("\nA rampa não atingi a cota desejada com essa geometria");
                            break;
                        }

                        var SelectedVert = poly.GetPoint2dAt(index2);

                        var derivative1 = poly.GetPoint2dAt(index2) - poly.GetPoint2dAt(index1);
                        // Top edge direction for this pass.
                        var direction1 = derivative1.RotateBy(directionFactor);

                        //Rotacionar a referência da direção conforme o ângulo entre a atual o próxima borda da polyline para ambos os lados (se for polyline clockwise):
                        double angleSideBorder = Utils.AngleBetweenTwoNormal(poly, index1);

                        // The corner angle flips for counter-clockwise input, the reverse of this
                        // method's top-level rule.
                        if (!clockwise)
                        {
                            angleSideBorder = -angleSideBorder;
                        }

                        derivative = derivative1.GetPerpendicularVector();
                        derivative = derivative.RotateBy(-angleSideBorder / 2.0);
                        // The side line through the edge end comes from turning the perpendicular
                        // by half the corner angle.
                        var sideBorderNormal = derivative.GetNormal();

                        if (!clockwise)
                        {
                            sideBorderNormal = sideBorderNormal.Negate();
                        }

                        //Ponto de encontro do lado inferior/direito:
                        Point2d interPointDir = directionFirstSegment;
                        // Top point on that side line.
                        Utils.IntersectionPoint(directionFirstSegment, direction1, SelectedVert, sideBorderNormal, out interPointDir);

                        derivative = sideBorderNormal.RotateBy(directionFactor);
                        // Skewed inner side direction.
                        var direction3 = derivative.GetNormal();

                        //Ponto de encontro do lado interno/esquerdo:
                        Point2d interPointInd = refPoint;
                        // Bottom point on the inner edge.
                        Utils.IntersectionPoint(refPoint, direction1, interPointDir, direction3, out interPointInd);

                        derivative = interPointDir - directionFirstSegment;
                        double tempLength = derivative.Length;
                        // The run grows by the top segment's plan length.
                        totalLength += tempLength;

                        if (totalLength <= rampLenght)
                        {
                            // Points drop by rampSlope times the run so far.
                            double rampPositionZ = rampSlope * totalLength;
                            vertexTop.Add(new Point3d(interPointDir.X, interPointDir.Y, firstElevation - rampPositionZ));
                            vertexBottom.Add(new Point3d(interPointInd.X, interPointInd.Y, firstElevation - rampPositionZ));
                        }
                        else
                        {
                            // Trims the overshoot: a total of 105 with a 20-unit pass and a run of
                            // 100 leaves 15 along each segment.
                            double cutLength = totalLength - rampLenght;
                            double newTempLength = tempLength - cutLength;

                            var topPoint = directionFirstSegment + (interPointDir - directionFirstSegment).GetNormal() * newTempLength;
                            vertexTop.Add(new Point3d(topPoint.X, topPoint.Y, firstElevation - rampHeight));

                            var bottomPoint = refPoint + (interPointInd - refPoint).GetNormal() * newTempLength;
                            vertexBottom.Add(new Point3d(bottomPoint.X, bottomPoint.Y, firstElevation - rampHeight));
                        }

                        //Prepara a próxima interação:
                        firstVertBase = index1;
                        // Advances the edge starts for the next pass.
                        directionFirstSegment = interPointDir;
                        refPoint = interPointInd;

                        index1 = index2;
                        // Next edge, wrapping at the end.
                        index2 = (index1 == maxIndexVert) ? 0 : (index1 + 1);
                    }

                    //---------------------------------------
                    //Create the borderFinals between the overhangAngle and the face of dump:
                    var border = new List<Point3d>();

                    //Plot all the borders between the first and last vertices of the dump:
                    var it = firstVertBase;
                    // Copies border points up to the clicked vertex, starting from the last walked
                    // edge.
                    maxIndexVert = poly.NumberOfVertices - 1;

                    // Adds nothing when the walk ended at the clicked vertex.
                    while (it != lastIndexVertex)
                    {
                        border.Add(poly.GetPoint3dAt(it));
                        it = (it == maxIndexVert) ? 0 : (it + 1);
                    }

                    // Only a message on an empty copy.
                    if (border.Count == 0)
                    {
                        ed.WriteMessage("\nNão foi possível criar a borda da rampa.");
                    }
                    else
                    {
                        // Drops the vertex just before the clicked one.
                        border.RemoveAt(border.Count - 1);
                    }

                    // Inner edge appended after the border points.
                    border.AddRange(vertexBottom);

                    List<Point3d> vertexFace = new List<Point3d>();

                    //Criar lógica para locar vértices na face:
                    for (int i = 0; i < border.Count - 1; ++i)
                    {
                        // One face edge per consecutive pair.
                        Point3d p0 = border[i];
                        Point3d p1 = border[(i + 1) % border.Count];

                        Vector3d xDir = p1 - p0;
                        Vector3d perpendicular = xDir.GetPerpendicularVector().GetNormal();

                        // The face perpendicular flips for counter-clockwise input here.
                        if (!clockwise)
                        {
                            perpendicular = perpendicular.Negate();
                        }

                        // A negative distance, for points above the ramp bottom, moves the point
                        // against the perpendicular.
                        double distance2RampTop = (firstElevation - rampHeight - p0.Z) / slopeFace;
                        double distance2RampBot = (firstElevation - rampHeight - p1.Z) / slopeFace;

                        Point3d limitP0 = p0 + perpendicular * distance2RampTop;
                        // Each end is offset by its own distance.
                        Point3d limitP1 = p1 + perpendicular * distance2RampBot;

                        vertexFace.Add(limitP0);
                        vertexFace.Add(limitP1);
                    }

                    List<Point3d> pointsLine = new List<Point3d>();

                    // Intersects adjacent offset edges in plan.
                    for (int i = 0; i < vertexFace.Count - 2; i += 2)
                    {
                        Point3d p0l = vertexFace[i];
                        Point3d p1l = vertexFace[i + 1];

                        Point2d l0 = new Point2d(p0l.X, p0l.Y);
                        Vector2d dirL = new Vector2d(p1l.X - p0l.X, p1l.Y - p0l.Y);

                        // Start index of the next pair.
                        int ii = (i + 2) % vertexFace.Count;
                        Point3d p0r = vertexFace[ii];
                        Point3d p1r = vertexFace[(ii + 1) % vertexFace.Count];

                        Point2d l1 = new Point2d(p0r.X, p0r.Y);
                        Vector2d dirR = new Vector2d(p1r.X - p0r.X, p1r.Y - p0r.Y);

                        // No corner is added when there is no intersection.
                        if (Utils.IntersectionPoint(l0, dirL, l1, dirR, out Point2d intersection))
                        {
                            // Corner at the bottom elevation.
                            pointsLine.Add(new Point3d(intersection.X, intersection.Y, firstElevation - rampHeight));
                        }
                    }

                    // Closes the outline onto the ramp end.
                    pointsLine.Add(vertexBottom.Last());
                    pointsLine.Add(vertexTop.Last());
                    // Returned to the caller.
                    borderFinal = pointsLine;

                    //---------------------------------------

                    //Criar uma lista de vértices que receberá os vertices do "top", "base" e do "face":
                    var vertexRampCollector = vertexTop.ToList();

                    // Reversed to form the return leg of the ring.
                    vertexBottom.Reverse();

                    vertexRampCollector.AddRange(vertexBottom);
                    // Repeated first point, since the polyline is not flagged closed.
                    vertexRampCollector.Add(vertexRampCollector[0]); //Fechamento

                    //Cria a Polyline 3D com todos os vertices anteriores:
                    var polylineRamp = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vertexRampCollector.ToArray()), false);
                    // Ramp layer from settings.
                    polylineRamp.Layer = GlobalSettings.RampLayer;

                    btr.AppendEntity(polylineRamp);
                    trans.AddNewlyCreatedDBObject(polylineRamp, true);

                    // Commits every edit at once.
                    trans.Commit();

                    // Ramp id pushed first.
                    StackManager.AddToStack(polylineRamp.ObjectId);
                    StackManager.AddToStack(taperedBorder.ObjectId); //Adiciona o objeto polyline inicial temporário em relação criação das rampas na stack
                }

                // Skipped by the early returns.
                ed.WriteMessage("\nRampa criada com sucesso.");
            }
        }
    }
}
