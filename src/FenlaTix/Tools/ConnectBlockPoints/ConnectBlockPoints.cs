/*
 * Draws one 3D polyline for each group of points that CogoPointUtils.OrganizePoints builds from a
 * selection of block references. ConnectBlock prompts for INSERT entities, opens a transaction and
 * passes the grouped points to CreatePolyline. CreatePolyline writes into model space through
 * whatever transaction is on top, so it has to be called while one is open. The outer Commit in
 * ConnectBlock is what keeps the polylines.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FenlaTix.Tools.CogoPointUtils;
using System;
using System.Collections.Generic;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;


namespace FenlaTix.Tools.ConnectBlockPoints
{
    public class ConnectBlockPoints
    {
        public static void CreatePolyline(Dictionary<string, List<Point3d>> dicPoints)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;

            // CreatePolyline uses the caller's transaction instead of opening its own; if no
            // transaction is active, it returns without drawing anything.
            if (doc.TransactionManager.NumberOfActiveTransactions > 0)
            {
                Transaction tr = doc.TransactionManager.TopTransaction;
                {
                    try
                    {
                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        foreach (var item in dicPoints)
                        {
                            Polyline3d acPoly = new Polyline3d();
                            // The polyline is added to model space before any vertices, because
                            // AppendVertex only works on a polyline that already belongs to the
                            // database.
                            btr.AppendEntity(acPoly);
                            // Each dictionary entry becomes its own polyline, and its vertices
                            // follow the list order. The key only separates the groups, and an
                            // empty list produces a polyline with no vertices.
                            foreach (Point3d point in item.Value)
                            {
                                PolylineVertex3d acVertice = new PolylineVertex3d(point);
                                acPoly.AppendVertex(acVertice);
                                tr.AddNewlyCreatedDBObject(acVertice, true);
                            }
                            tr.AddNewlyCreatedDBObject(acPoly, true);
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ez)
                    {
                        // Only AutoCAD runtime errors are caught here. Polylines created before
                        // the error stay in the transaction and are kept if the caller commits.
                        MessageBox.Show(ez.Message);
                    }
                }
            }
        }

        public static void ConnectBlock()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            PromptSelectionOptions blockOpts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Block References:"
            };
            // DXF start code "INSERT" limits the pick to block references.
            SelectionFilter blockFilter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") });
            PromptSelectionResult blockRes = ed.GetSelection(blockOpts, blockFilter);

            using (Transaction tx = doc.TransactionManager.StartTransaction())
            {
                Dictionary<string, List<Point3d>> dicPoints = CogoPointUtils.CogoPointUtils.OrganizePoints(blockRes);

                // A null dictionary skips drawing; the transaction below is committed either way.
                if (dicPoints != null)
                    CreatePolyline(dicPoints);

                tx.Commit();
            }
        }
    }
}
