/*
 * For each elevation level of a TIN surface, extracts contours as drawing entities and adds up the
 * areas of the closed polylines. After reading each extracted entity, it erases it. The whole pass
 * runs in one transaction that is committed at the end, which keeps those erasures.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace SurfaceCav.Calculation
{
    public class CavContourCalculator
    {
        /// <summary>
        /// Returns the summed closed-contour area at each elevation from the minimum up in steps of
        /// deltaElevation; the returned dictionary has no guaranteed order.
        /// </summary>
        public static Dictionary<double, double> AreasAtInterval(TinSurface tin,
    double deltaElevation, Document doc)
        {
            Database db = doc.Database;
            CivilDocument civilDoc = CivilDocument.GetCivilDocument(db);
            Dictionary<double, double> areas = new();

            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                // The level range comes from the surface's own lowest and highest points.
                var min = tin.GetGeneralProperties().MinimumElevation;
                var max = tin.GetGeneralProperties().MaximumElevation;

                // Elevations build up by repeated addition. For a minimum of 100 and a step of 3
                // with a maximum of 110, the levels are 100, 103, 106 and 109, so the top level
                // can fall short of the maximum.
                for (double elevation = min; elevation <= max; elevation = elevation + deltaElevation)
                {
                    ObjectIdCollection contours = new ObjectIdCollection();

                    // The loop below erases every entity this call returns, so only the areas
                    // outlive the pass.
                    contours = tin.ExtractContoursAt(elevation);
                    double areaTotal = 0.0;
                    foreach (ObjectId contourId in contours)
                    {
                        Entity entity = tr.GetObject(contourId, OpenMode.ForRead) as Entity;
                        if (entity is Polyline polyline)
                        {
                            // Some Civil 3D contour results are open polylines.
                            // Area is meaningful only for closed boundaries.
                            if (polyline.Closed && polyline.Area > 0)
                            {
                                areaTotal += polyline.Area;
                            }

                            // A message is written for every polyline, open or closed. The open
                            // ones still show their Area value here even though it is not added to
                            // the total.
                            doc.Editor.WriteMessage($"\nElevation: {elevation} - Area: {polyline.Area}");
                            // This runs after each polyline, so the last write holds the full
                            // total for the level. A level that returns no polylines gets no key
                            // at all.
                            areas[elevation] = areaTotal;
                        }

                        // The entity was opened for read and must be upgraded before it can be
                        // erased. The null-conditional calls skip ids that did not open as
                        // entities.
                        entity?.UpgradeOpen();
                        entity?.Erase();
                    }
                }

                // Without this commit, disposing the transaction would roll back the erasures.
                tr.Commit();
            }

            return areas;
        }
    }
}
