/*
 * Static helpers for drawing work: choosing or creating a layer, plane geometry on polyline
 * vertices (orientation, vertex lookup, turning angle, a direction vector at a vertex, line
 * intersection), editor prompts for a polyline, a point or a typed selection, and slope-unit
 * conversion. VectorBetweenTwoNormal calls IsPolylineClockWise to choose its rotation sign, and it
 * shares its vertex wrap-around indexing with AngleBetweenTwoNormal. The prompt helpers use the
 * active document's editor. The layer helper runs its own transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Reflection;

namespace PitModeler
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Utils
    {
        /// <summary>
        /// Returns settingsLayer when it is non-blank and already exists in the drawing. Otherwise
        /// it returns defaultLayer and creates that layer first if needed. For example, with
        /// settingsLayer "X" missing, defaultLayer "Berm" is created and returned. Throws when
        /// there is no active document.
        /// </summary>
        public static string GetOrCreateLayer(string settingsLayer, string defaultLayer)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("No active AutoCAD document available.");
            }

            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    throw new InvalidOperationException("Layer table not found in the current drawing database.");
                }

                if (!string.IsNullOrWhiteSpace(settingsLayer) && layerTable.Has(settingsLayer))
                {
                    tr.Commit();
                    return settingsLayer;
                }

                if (!layerTable.Has(defaultLayer))
                {
                    // The table was opened for read; it must be upgraded before a record can be
                    // added.
                    layerTable.UpgradeOpen();
                    LayerTableRecord layerRecord = new LayerTableRecord { Name = defaultLayer };
                    layerTable.Add(layerRecord);
                    // Registers the new record with the transaction, so it is written on Commit
                    // and discarded if the transaction is aborted.
                    tr.AddNewlyCreatedDBObject(layerRecord, true);
                }

                tr.Commit();
            }

            return defaultLayer;
        }

        /// <summary>
        /// Angle at vertex B between rays B→A and B→C, in degrees. GetAngleTo is unsigned, so the
        /// result lies in 0 to 180. For example, A(1,0), B(0,0), C(0,1) gives 90.
        /// </summary>
        public static double GetAngleBetweenThreePoints(Point2d ptA, Point2d ptB, Point2d ptC)
        {
            Vector2d v1 = ptA - ptB;
            Vector2d v2 = ptC - ptB;

            double angleRad = v1.GetAngleTo(v2);
            double angleDeg = angleRad * (180.0 / Math.PI);

            return angleDeg;
        }

        /// <summary>
        /// Shoelace sum over straight chords between vertices, so bulges are ignored; the last
        /// vertex wraps to the first. For a unit square listed (0,0),(1,0),(1,1),(0,1) the sum is
        /// 2, which gives false. A zero sum, including an empty polyline, also gives false.
        /// </summary>
        public static bool IsPolylineClockWise(Polyline pl)
        {
            double sum = 0.0;
            int nOfVertices = pl.NumberOfVertices;

            for (int i = 0; i < nOfVertices; i++)
            {
                Point2d p1 = pl.GetPoint2dAt(i);
                Point2d p2 = pl.GetPoint2dAt((i + 1) % nOfVertices);
                sum += p1.X * p2.Y - p2.X * p1.Y;
            }

            return sum < 0;
        }

        /// <summary>
        /// Returns the first vertex whose 3D distance to ptSel is under 1e-6, or -1 when none
        /// matches, so a clicked point must land on a vertex almost exactly.
        /// </summary>
        public static int GetIndexVertex(Polyline pl, Point3d ptSel)
        {
            int index = -1;

            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                if (pl.GetPoint3dAt(i).DistanceTo(ptSel) < 0.000001)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Uses the segment from index to the next vertex and the segment after it, with indices
        /// wrapping past the last vertex. A unit perpendicular of the first segment is turned by
        /// half the unsigned angle between the two segments: clockwise for counterclockwise
        /// polylines and counterclockwise otherwise. The result is a unit vector.
        /// </summary>
        public static Vector2d VectorBetweenTwoNormal(Polyline pl, int index)
        {
            int last_item = pl.NumberOfVertices - 1;

            var PtCurr = pl.GetPoint2dAt(index);
            int next_idx = (index == last_item) ? 0 : index + 1;
            var PtNext = pl.GetPoint2dAt(next_idx);
            var v1 = PtNext - PtCurr;
            int after_next_idx = (next_idx == last_item) ? 0 : next_idx + 1;
            var PtAfterNext = pl.GetPoint2dAt(after_next_idx);
            var v2 = PtAfterNext - PtNext;

            double angleBetweenTwoLines = v1.GetAngleTo(v2);
            var v3 = v1.GetPerpendicularVector().GetNormal();
            if (!IsPolylineClockWise(pl))
            {
                v3 = v3.RotateBy(-angleBetweenTwoLines / 2);

            }
            else
            {
                v3 = v3.RotateBy(angleBetweenTwoLines / 2);
            }
            v3 = v3.GetNormal();

            return v3;
        }

        /// <summary>
        /// Same vertex indexing as VectorBetweenTwoNormal. Returns the unsigned angle between the
        /// two segments meeting at the next vertex, in radians from 0 to π; a unit square gives
        /// π/2.
        /// </summary>
        public static double AngleBetweenTwoNormal(Polyline pl, int index)
        {
            int last_item = pl.NumberOfVertices - 1;

            var PtCurr = pl.GetPoint2dAt(index);
            int next_idx = (index == last_item) ? 0 : index + 1;
            var PtNext = pl.GetPoint2dAt(next_idx);
            var v1 = PtNext - PtCurr;
            int after_next_idx = (next_idx == last_item) ? 0 : next_idx + 1;
            var PtAfterNext = pl.GetPoint2dAt(after_next_idx);
            var v2 = PtAfterNext - PtNext;

            double angleBetweenTwoLines = v1.GetAngleTo(v2);

            return angleBetweenTwoLines;
        }

        /// <summary>
        /// Intersects two infinite lines, p1 + t·v1 and p2 + s·v2, using 2D cross products. A cross
        /// product below eps means the lines are parallel; the method then returns false and leaves
        /// the point at the origin. For example, p1 (0,0), v1 (1,0), p2 (2,-1), v2 (0,1) gives t =
        /// 2 and the point (2,0).
        /// </summary>
        public static bool IntersectionPoint(Point2d p1, Vector2d v1, Point2d p2, Vector2d v2, out Point2d intersection, double eps = 1e-12)
        {
            intersection = new Point2d(0, 0);

            double cross = v1.X * v2.Y - v1.Y * v2.X;
            if (Math.Abs(cross) < eps)
                return false;

            var diff = p2 - p1;
            double t = (diff.X * v2.Y - diff.Y * v2.X) / cross;
            intersection = p1 + (v1 * t);

            return true;
        }

        /// <summary>
        /// Returns null, with elevation 0, when the prompt is not OK. The false flag on
        /// AddAllowedClass accepts Polyline itself but not classes derived from it.
        /// </summary>
        public static PromptEntityResult SelectPolyline(out double currentElevation)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            currentElevation = 0.0;

            PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a polyline de base: ");
            peo.SetRejectMessage("\nSomente polylines são aceitas.");
            peo.AddAllowedClass(typeof(Polyline), false);

            PromptEntityResult per = ed.GetEntity(peo);

            if (per.Status != PromptStatus.OK)
            {
                currentElevation = 0.0;
                return null;
            }

            // Reading the entity needs its own transaction; the lock is held around it.
            using (doc.LockDocument())
            {
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(per.ObjectId, OpenMode.ForRead) is Entity ent)
                    {
                        if (ent is Polyline plinha)
                        {
                            currentElevation = plinha.Elevation;
                        }
                    }
                    tr.Commit();
                }
            }

            return per;
        }

        /// <summary>
        /// Any status other than OK, including a plain cancel, becomes an
        /// OperationCanceledException, so callers must catch it.
        /// </summary>
        public static Point3d SelectPoint()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptPointOptions ppo = new PromptPointOptions("\nClique no vértice desejado da polyline: ");

            PromptPointResult ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK)
            {
                throw new OperationCanceledException("Point selection was cancelled.");
            }

            return ppr.Value;
        }

        /// <summary>
        /// Returns a slope as a percentage. "°" uses tan·100, so 45 gives 100. "%" is returned
        /// unchanged. "1:n" gives 100/n, so 2 gives 50, and 0 gives NaN. Any other unit is returned
        /// unchanged.
        /// </summary>
        public static double ConvertAngleToPercent(decimal input, string unit)
        {
            switch (unit)
            {
                case "°":
                    // Convert degrees to radians
                    double radians = (double)input * Math.PI / 180.0;
                    // Calculate tangent of the angle
                    return Math.Tan(radians) * 100.0;

                case "%":
                    return (double)input;

                case "1:n":
                    if (input == 0)
                        return double.NaN;

                    return 100.0 / (double)input;

                default:
                    return (double)input;
            }
        }

        public static PromptSelectionResult SelectObjects(string objectType, string promptObject)
        {

            // DxfCode.Start matches the entity type name, so objectType must be a DXF type name;
            // the editor applies this filter while the user picks.
            TypedValue[] tvs = new TypedValue[] { new TypedValue((int)DxfCode.Start, objectType) };
            SelectionFilter sf = new SelectionFilter(tvs);
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\n" + promptObject;

            PromptSelectionResult psr = Manager.DocEditor.GetSelection(pso, sf);

            return psr;
        }
    }
}
