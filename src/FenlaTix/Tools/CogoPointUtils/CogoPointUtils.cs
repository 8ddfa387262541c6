/*
 * Groups selected block references or COGO points by description and orders each group into a
 * nearest-neighbour path. Both grouping methods read through the document's top transaction, so
 * the caller must already have one open. With no transaction, or a non-OK selection, they return
 * an empty dictionary. Each group starts from its first selected point and always steps to the
 * closest remaining point in the XY plane. A runtime error is shown in a message box, and the
 * dictionary as filled so far is returned.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace FenlaTix.Tools.CogoPointUtils
{
    public class CogoPointUtils
    {
        /// <summary>
        /// Keys are the block's DESC attribute text, found case-insensitively by tag, or else the
        /// block's Name. The default string comparison is case-sensitive, so "Poste" and "POSTE"
        /// form separate groups.
        /// </summary>
        public static Dictionary<string, List<Point3d>> OrganizePoints(Autodesk.AutoCAD.EditorInput.PromptSelectionResult Blocks)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            Database db = doc.Database;
            Dictionary<string, List<Point3d>> points = new Dictionary<string, List<Point3d>>();
            Dictionary<string, List<Point3d>> orderedPoints = new Dictionary<string, List<Point3d>>();
            if (Blocks.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                // The method never starts, commits or disposes a transaction; it borrows the
                // caller's top transaction.
                if (doc.TransactionManager.NumberOfActiveTransactions > 0)
                {
                    try
                    {
                        Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = doc.TransactionManager.TopTransaction;
                        {
                            foreach (Autodesk.AutoCAD.EditorInput.SelectedObject acSSObj in Blocks.Value)
                            {
                                BlockReference blkRef = acTrans.GetObject(acSSObj.ObjectId, OpenMode.ForRead) as BlockReference;

                                Point3d pos = blkRef.Position;
                                string desc = blkRef.Name;

                                foreach (ObjectId attId in blkRef.AttributeCollection)
                                {
                                    Autodesk.AutoCAD.DatabaseServices.AttributeReference attRef = acTrans.GetObject(attId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.AttributeReference;
                                    if (attRef != null && attRef.Tag.ToUpper() == "DESC")
                                    {
                                        desc = attRef.TextString;
                                        break;
                                    }
                                }

                                if (!points.ContainsKey(desc))
                                {
                                    points[desc] = new List<Point3d>();
                                }

                                points[desc].Add(pos);
                            }

                            foreach (var entry in points)
                            {
                                if (!orderedPoints.ContainsKey(entry.Key))
                                {
                                    orderedPoints[entry.Key] = new List<Point3d>();
                                }

                                List<Point3d> currentPoints = entry.Value;

                                // Every list holds at least one point, because a list is created
                                // only when a point is added. The first selected point of the
                                // group becomes the path's start.
                                Point3d current = currentPoints[0];
                                currentPoints.RemoveAt(0);
                                orderedPoints[entry.Key].Add(current);

                                // Greedy ordering, quadratic in group size. For points selected as
                                // (0,0), (5,0), (1,0): start (0,0), then (1,0) at squared distance
                                // 1 beats (5,0) at 25, then (5,0).
                                while (currentPoints.Count > 0)
                                {
                                    Point3d nearest = currentPoints[0];
                                    double shortestDistance = CalculateSquaredDistance(current, nearest);

                                    foreach (Point3d point in currentPoints)
                                    {
                                        double distance = CalculateSquaredDistance(current, point);
                                        // The strict comparison keeps the earlier point in the
                                        // list when two are equally near.
                                        if (distance < shortestDistance)
                                        {
                                            shortestDistance = distance;
                                            nearest = point;
                                        }
                                    }

                                    orderedPoints[entry.Key].Add(nearest);
                                    current = nearest;
                                    // Remove drops only the first equal value, so coincident
                                    // points are each visited once.
                                    currentPoints.Remove(nearest);
                                }
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            }
            return orderedPoints;
        }

        //Function to Calculate Distance too fast then find the neares in the loop
        public static double CalculateSquaredDistance(Point3d p1, Point3d p2)
        {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;

            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Same grouping and greedy ordering as OrganizePoints, but for COGO points. Each point is
        /// keyed by its raw description, case-sensitively, and placed at its Location.
        /// </summary>
        public static Dictionary<string, List<Point3d>> OrganizeCogoPoints(Autodesk.AutoCAD.EditorInput.PromptSelectionResult selectCogoPoints)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            Database db = doc.Database;
            Dictionary<string, List<Point3d>> points = new Dictionary<string, List<Point3d>>();
            Dictionary<string, List<Point3d>> orderedPoints = new Dictionary<string, List<Point3d>>();

            if (selectCogoPoints.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                if (doc.TransactionManager.NumberOfActiveTransactions > 0)
                {
                    try
                    {
                        Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = doc.TransactionManager.TopTransaction;
                        {
                            // Each selected object is read through the caller's transaction and
                            // added to the list for its raw description.
                            for (int i = 0; i < selectCogoPoints.Value.Count; i++)
                            {
                                Autodesk.Civil.DatabaseServices.CogoPoint cg = acTrans.GetObject(selectCogoPoints.Value[i].ObjectId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.CogoPoint;

                                if (!points.ContainsKey(cg.RawDescription))
                                {
                                    points[cg.RawDescription] = new List<Point3d>();
                                }

                                points[cg.RawDescription].Add(cg.Location);
                            }

                            foreach (var entry in points)
                            {
                                if (!orderedPoints.ContainsKey(entry.Key))
                                {
                                    orderedPoints[entry.Key] = new List<Point3d>();
                                }

                                List<Point3d> currentPoints = entry.Value;

                                Point3d current = currentPoints[0];
                                currentPoints.RemoveAt(0);
                                orderedPoints[entry.Key].Add(current);

                                while (currentPoints.Count > 0)
                                {
                                    Point3d nearest = currentPoints[0];
                                    double shortestDistance = CalculateSquaredDistance(current, nearest);

                                    foreach (Point3d point in currentPoints)
                                    {
                                        double distance = CalculateSquaredDistance(current, point);
                                        if (distance < shortestDistance)
                                        {
                                            shortestDistance = distance;
                                            nearest = point;
                                        }
                                    }

                                    orderedPoints[entry.Key].Add(nearest);
                                    current = nearest;
                                    currentPoints.Remove(nearest);
                                }
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            }
            return orderedPoints;
        }

    }
}
