/*
 * Runs one export end to end inside a single transaction. It opens the selected object for read,
 * finds an extractor, builds the TableModel, resolves the exporter for the requested format and
 * writes the file. It returns the full path of the written file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ConnectPoints.Tools.TableExport.Extraction;
using ConnectPoints.Tools.TableExport.Utils;
using System;
using FenlaTix.Tools.TableExport;

namespace ConnectPoints.Tools.TableExport.Services
{
    public static class TableExportService
    {
        public static string ProcessExport(Document doc, ObjectId tableId, string formatId)
        {
            using (Transaction trans = doc.TransactionManager.StartTransaction())
            {
                DBObject dbObj = trans.GetObject(tableId, OpenMode.ForRead);

                // The message says the selected object is not a supported table type.
                if (!DefaultTableExtractorRegistry.Instance.TryGetExtractor(dbObj, out ITableExtractor extractor))
                    throw new InvalidOperationException("O objeto selecionado não é um tipo de tabela suportado.");

                TableModel model = extractor.Extract(dbObj, trans);
                var context = new TableExportContext(DefaultTableExportRegistry.Instance.Resolve(formatId));

                // The file name comes from the table title, so two tables with the same title map
                // to the same output path.
                string cleanName = FileIOHelper.CleanFileName(model.Title);
                string outputPath = FileIOHelper.GetOutputPath(doc.Database, cleanName, context.DefaultExtension);

                // Export runs before Commit, so an exception while writing leaves the transaction
                // uncommitted, and the using block disposes it.
                context.Export(model, outputPath);
                trans.Commit();

                return outputPath;
            }
        }
    }
}
