/*
 * Computes pit quantities from a Civil 3D TIN surface. AreasAtInterval slices the surface into
 * contours at a fixed elevation step and totals the closed areas at each level. VolumeByArea turns
 * an ordered elevation–area list into incremental and cumulative volumes using the average
 * end-area rule.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PitModeler.Models;
using System.Collections.Generic;
using System.Windows.Controls;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace PitModeler.Helpers
{
    public class Calculate
    {
        public static List<ElevationArea> VolumeByArea(List<ElevationArea> items)
        {
            List<ElevationArea> resultado = new List<ElevationArea>();

            double delta = 0;
            if (items.Count >= 2)
            {
                // Spacing comes from the first two levels only and is applied to every slab, so
                // the list must be sorted and evenly spaced; with fewer than two items delta stays
                // 0 and the loop never runs.
                delta = items[1].Elevation - items[0].Elevation;
            }

            double acumulado = 0;
            // Volume_i+1 = (A_i + A_i+1)/2 * Delta
            for (int i = 1; i < items.Count; i++)
            {
                double volumenActual = 0;
                double AreaBase = items[i - 1].Area;
                double areaActual = items[i].Area;
                // Example: areas 100 and 200 with delta 2 give (100 + 200) / 2 * 2 = 300 for this
                // slab, and Volume is the running total up to this level.
                volumenActual = (AreaBase + areaActual) / 2 * delta;
                // Results are written back into the input objects, and the first item keeps
                // whatever volumes it already had.
                items[i].VolumeIncremental = volumenActual;
                acumulado += volumenActual;
                items[i].Volume = acumulado;
            }

            foreach (var item in items)
            {

                resultado.Add(new ElevationArea
                {
                    Elevation = item.Elevation,
                    Area = item.Area,
                    VolumeIncremental = item.VolumeIncremental,
                    Volume = item.Volume

                });

            }

            return resultado;
        }


        /// <summary>
        /// Returns the total closed-polyline area keyed by elevation, from the surface minimum up
        /// to its maximum in steps of deltaElevation. A step of zero or less never ends the loop.
        /// </summary>
        public static Dictionary<double, double> AreasAtInterval(TinSurface tin, double deltaElevation)
        {
            Document doc = Manager.DocCAD;
            Database db = doc.Database;
            Editor ed = Manager.DocEditor;
            CivilDocument civilDoc = CivilDocument.GetCivilDocument(db);

            Dictionary<double, double> _ContoursProperties = new Dictionary<double, double>();

            using (Transaction tran = doc.TransactionManager.StartTransaction())
            {

                double minimoElevacion = tin.GetGeneralProperties().MinimumElevation;
                double maximoElevacion = tin.GetGeneralProperties().MaximumElevation;



                for (double elevacion = minimoElevacion; elevacion <= maximoElevacion; elevacion += deltaElevation)
                {
                    ObjectIdCollection _Contour;
                    _Contour = new ObjectIdCollection();
                    _Contour = tin.ExtractContoursAt(elevacion);
                    double TotalArea = 0D;

                    foreach (ObjectId id in _Contour)
                    {
                        Entity ent = tran.GetObject(id, OpenMode.ForRead) as Entity;

                        if (ent is Polyline pl)
                        {
                            // Open or zero-area polylines are still echoed to the editor but add
                            // nothing to the total.
                            if (pl.Closed && pl.Area > 0)
                            {
                                TotalArea += pl.Area;
                            }
                            ed.WriteMessage(string.Format("\nElevation: {0} - Area: {1}", elevacion, pl.Area));
                            // A level gets an entry only once a polyline is found there, so
                            // elevations that yield no polylines are absent from the dictionary.
                            _ContoursProperties[elevacion] = TotalArea;
                        }

                        // Each extracted contour is erased before commit, so only the area figures
                        // remain.
                        ent?.UpgradeOpen();
                        ent?.Erase();
                    }
                }



                tran.Commit();
            }

            return _ContoursProperties;
        }
    }
}
