/*
 * Adapts Civil 3D Table objects to the extractor interface by passing them, with the caller's
 * transaction, to C3DTableExtractor.Extract; any other object gives null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using FenlaTix.Tools.TableExport;

namespace ConnectPoints.Tools.TableExport.Extraction
{
    public class Civil3DTableExtractor : ITableExtractor
    {
        public bool CanExtract(DBObject obj) => obj is Autodesk.Civil.DatabaseServices.Table;

        public TableModel Extract(DBObject obj, Transaction trans)
        {
            if (!(obj is Autodesk.Civil.DatabaseServices.Table c3dTable)) return null;
            return C3DTableExtractor.Extract(c3dTable, trans);
        }
    }
}
