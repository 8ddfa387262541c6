/*
 * Collects the name of each layer in the active drawing's layer table, in table order. It does
 * this under a document lock and one read-only transaction, which is committed before the list is
 * returned.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace PitModeler
{
    public static class CivilUtils
    {
        /// <summary>
        /// Names of the layers of the active drawing.
        /// </summary>
        public static List<string> GetAllLayerNames()
        {
            var names = new List<string>();
            Document doc = Manager.DocCAD;

            // The lock lets this read run from a palette outside any command.
            using (doc.LockDocument())
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in layerTable)
                {
                    names.Add(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                }
                tr.Commit();
            }

            return names;
        }
    }
}
