/*
 * Lists pipe networks as report items. Each id from the document's pipe-network list is opened
 * read-only in the given transaction, and those that open as a Network are yielded with their
 * name, id and type label.
 */
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Reporting.Models;
using System.Collections.Generic;

namespace Reporting.Civil3D.Extractors
{
    public class NetworkExtractor : ICivilObjectExtractor
    {
        public string ObjectTypeName => "Rede de Tubulação";

        /// <summary>
        /// Ids that open as another type are skipped without error. Results are produced lazily, so
        /// the transaction must outlive the enumeration.
        /// </summary>
        public IEnumerable<CivilObjectItem> Extract(Autodesk.AutoCAD.DatabaseServices.Transaction tr, CivilDocument doc)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in doc.GetPipeNetworkIds())
            {
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Network net)
                {
                    yield return new CivilObjectItem
                    {
                        Name = net.Name,
                        ObjectId = id,
                        TypeName = ObjectTypeName
                    };
                }
            }
        }
    }
}
