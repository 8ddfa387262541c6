/*
 * Converts a plain AutoCAD Table into a TableModel by position. Cell (0,0) becomes the title, row
 * 1 supplies the headers and rows 2 onward the data. Each cell is read as its TextString, with
 * null turned into an empty string.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using FenlaTix.Tools.TableExport;

namespace ConnectPoints.Tools.TableExport.Extraction
{
    public class AutoCADTableExtractor : ITableExtractor
    {
        public bool CanExtract(DBObject obj) => obj is Table;

        public TableModel Extract(DBObject obj, Transaction trans)
        {
            if (!(obj is Table table)) return null;

            var model = new TableModel();
            int rowCount = table.Rows.Count;
            int colCount = table.Columns.Count;

            // An empty table yields a model with no title, headers or rows rather than null; null
            // is returned only for non-Table input.
            if (rowCount == 0 || colCount == 0) return model;

            model.Title = table.Cells[0, 0].TextString ?? "";

            // Headers
            var headers = new List<string>(colCount);
            if (rowCount > 1)
            {
                for (int c = 0; c < colCount; c++) headers.Add(table.Cells[1, c].TextString ?? "");
                model.Headers = headers;
            }

            // Rows
            var rows = new List<IReadOnlyList<string>>();
            // For example, a 5-row table takes its title from row 0, its headers from row 1 and
            // its data from rows 2, 3 and 4.
            if (rowCount > 2)
            {
                for (int r = 2; r < rowCount; r++)
                {
                    var cells = new List<string>(colCount);
                    for (int c = 0; c < colCount; c++) cells.Add(table.Cells[r, c].TextString ?? "");
                    rows.Add(cells);
                }
                model.Rows = rows;
            }
            return model;
        }
    }
}
