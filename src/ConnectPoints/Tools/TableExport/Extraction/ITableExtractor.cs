using Autodesk.AutoCAD.DatabaseServices;
using FenlaTix.Tools.TableExport;

namespace ConnectPoints.Tools.TableExport.Extraction
{
    /// <summary>
    /// Extrator concreto capaz de transformar um DBObject em um TableModel.
    /// Cada implementação cobre um tipo de entidade específico.
    /// </summary>
    public interface ITableExtractor
    {
        /// <summary>
        /// Lets a caller find the implementation for a given entity type before calling Extract.
        /// </summary>
        bool CanExtract(DBObject obj);
        TableModel Extract(DBObject obj, Transaction trans);
    }
}
