/*
 * Reads the cell text of a Civil 3D table into a plain title, header and row model, and writes
 * such a model out as CSV. The extractor opens a TableStyleVisibilityScope with one display style
 * type at a time and explodes the table twice under it. It does this first for horizontal borders,
 * which give the column spans, then vertical borders, which give the row spans. It then does the
 * same for the header separator and the data, placing each text piece by the midpoint of its
 * extents. Column spans must be found first, because the row, header and data passes all locate
 * pieces through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Table = Autodesk.Civil.DatabaseServices.Table;
using TableStyle = Autodesk.Civil.DatabaseServices.Styles.TableStyle;
using TableDisplayStyleType = Autodesk.Civil.DatabaseServices.Styles.TableDisplayStyleType;


namespace FenlaTix.Tools.TableExport
{
    public static class C3DTableExtractor
    {
        /// <summary>
        /// Runs the passes in dependency order (columns, rows, headers, data) and copies the 2-D
        /// array into rows, turning null cells into "". With no rows or columns, GetUpperBound
        /// gives -1 and the loops add nothing.
        /// </summary>
        public static TableModel Extract(Autodesk.Civil.DatabaseServices.Table objC3D, Transaction trans)
        {
            // Título (tenta, mas não falha se não houver)
            string titulo = "";
            // The title pass is wrapped so that any exception leaves the title empty instead of
            // stopping the export.
            try { titulo = GetTitle(objC3D, trans); } catch { /* ignora */ }

            // Extensões de grids
            List<Extents3d> listaCols = GetColsExtensions(objC3D, trans);
            // Rows are derived from the pieces that fall in column 0, so they depend on the column
            // list built just above.
            List<Extents3d> listaLinhas = GetRowsExtensions(objC3D, listaCols, trans);

            // Headers e data como hoje, lendo os campos de texto na origem
            string[] headersColuna = GetListHeaders(objC3D, listaCols, trans);
            string[,] dataTable = GetDataArray(objC3D, listaCols, listaLinhas, trans);

            int upperI = dataTable.GetUpperBound(0);
            int upperJ = dataTable.GetUpperBound(1);

            var rows = new List<IReadOnlyList<string>>(upperI + 1);
            for (int i = 0; i <= upperI; i++)
            {
                var row = new List<string>(upperJ + 1);
                for (int j = 0; j <= upperJ; j++)
                    row.Add(dataTable[i, j] ?? "");
                rows.Add(row);
            }

            return new TableModel
            {
                Title = titulo ?? "",
                Headers = headersColuna.Select(h => h ?? "").ToList(),
                Rows = rows
            };
        }

        /// <summary>
        /// Explodes the entity, then explodes each resulting piece into a second collection, so the
        /// returned objects are one level further down than a single explode would give. The caller
        /// owns the returned collection and must pass it to DisposeAll.
        /// </summary>
        private static DBObjectCollection DoubleExplode(Entity obj)
        {
            DBObjectCollection explodeColl = new DBObjectCollection();
            obj.Explode(explodeColl);

            DBObjectCollection explodeCollDbl = new DBObjectCollection();
            foreach (var item in explodeColl)
            {
                ((Entity)item).Explode(explodeCollDbl);
            }
            // The first-level pieces are only intermediates, so they are disposed here once their
            // own pieces have been collected.
            DisposeAll(explodeColl);

            return explodeCollDbl;
        }

        /// <summary>
        /// Disposes each object in the collection and then the collection itself.
        /// </summary>
        private static void DisposeAll(DBObjectCollection coll)
        {
            foreach (DBObject o in coll)
                o.Dispose();
            coll.Dispose();
        }

        /// <summary>
        /// Picks the column span that strictly contains the horizontal midpoint of the piece. For
        /// example, extents 10..14 give a midpoint of 12, and spans [0..10],[10..20] return index
        /// 1. A midpoint lying exactly on a span edge matches no span, so Find returns the default
        /// value and IndexOf gives -1 when that value is not in the list.
        /// </summary>
        private static int FindColIndex(List<Extents3d> lista, Extents3d extents)
        {
            double medio = (extents.MaxPoint.X + extents.MinPoint.X) / 2;
            Extents3d itemProcurado = lista.Find(e => (e.MinPoint.X < medio && e.MaxPoint.X > medio));
            return lista.IndexOf(itemProcurado);
        }

        /// <summary>
        /// Same rule as FindColIndex, applied to the vertical midpoint against the row spans.
        /// </summary>
        private static int FindRowIndex(List<Extents3d> lista, Extents3d extents)
        {
            double medio = (extents.MaxPoint.Y + extents.MinPoint.Y) / 2;
            Extents3d itemProcurado = lista.Find(e => (e.MinPoint.Y < medio && e.MaxPoint.Y > medio));
            return lista.IndexOf(itemProcurado);
        }

        private static string GetValueText(Entity ent)
        {
            // Only MText and DBText carry text; any other piece yields "".
            if (ent is MText mText) return mText.Text;
            if (ent is DBText dbText) return dbText.TextString;
            return "";
        }

        /// <summary>
        /// The array is sized rows × columns from the span lists. A piece is placed only when both
        /// of its indexes are found. If several pieces fall in one cell, the last one enumerated
        /// sets the value, and non-text pieces set "".
        /// </summary>
        private static string[,] GetDataArray(Table tabela, List<Extents3d> listaCols, List<Extents3d> listaLinhas, Transaction trans)
        {
            using (var s = TableStyleVisibilityScope.Apply(
                       (TableStyle)trans.GetObject(tabela.StyleId, OpenMode.ForWrite),
                       TableDisplayStyleType.Data))
            {
                var data = new string[listaLinhas.Count, listaCols.Count];

                DBObjectCollection pecas = DoubleExplode(tabela);
                try
                {
                    foreach (Entity ent in pecas)
                    {
                        int col = FindColIndex(listaCols, ent.GeometricExtents);
                        int row = FindRowIndex(listaLinhas, ent.GeometricExtents);

                        if (row >= 0 && col >= 0)
                            data[row, col] = GetValueText(ent);
                    }
                }
                finally { DisposeAll(pecas); }
                return data;
            }
        }

        /// <summary>
        /// Collects the extents of every exploded piece under the HorizontalBorders scope and sorts
        /// them by left edge, so index 0 is the leftmost column.
        /// </summary>
        private static List<Extents3d> GetColsExtensions(Table tabela, Transaction trans)
        {
            using (TableStyleVisibilityScope.Apply((TableStyle)trans.GetObject(tabela.StyleId, OpenMode.ForWrite),
                TableDisplayStyleType.HorizontalBorders))
            {
                List<Extents3d> list = new List<Extents3d>();
                DBObjectCollection pecas = DoubleExplode(tabela);
                try
                {
                    foreach (Entity ent in pecas)
                        list.Add(ent.GeometricExtents);
                }
                finally { DisposeAll(pecas); }

                list.Sort((a, b) => a.MinPoint.X.CompareTo(b.MinPoint.X));

                return list;
            }
        }

        /// <summary>
        /// Keeps only the pieces whose midpoint lies in column 0, giving one span per row.
        /// </summary>
        private static List<Extents3d> GetRowsExtensions(Table tabela, List<Extents3d> listaCols, Transaction trans)
        {
            using (TableStyleVisibilityScope.Apply((TableStyle)trans.GetObject(tabela.StyleId, OpenMode.ForWrite),
                TableDisplayStyleType.VerticalBorders))
            {
                List<Extents3d> list = new List<Extents3d>();
                DBObjectCollection pecas = DoubleExplode(tabela);
                try
                {
                    foreach (Entity ent in pecas)
                    {
                        int col = FindColIndex(listaCols, ent.GeometricExtents);
                        if (col == 0)
                            list.Add(ent.GeometricExtents);
                    }
                }
                finally { DisposeAll(pecas); }

                // Sorts by MinPoint.Y in descending order, so the highest piece in the drawing
                // becomes row 0.
                list.Sort((a, b) => b.MinPoint.Y.CompareTo(a.MinPoint.Y));

                return list;
            }
        }

        /// <summary>
        /// Indexed by column only: each text piece in a column overwrites the previous one, and
        /// entries stay null where no piece landed, which Extract turns into "".
        /// </summary>
        private static string[] GetListHeaders(Table tabela, List<Extents3d> listaCols, Transaction trans)
        {
            using (TableStyleVisibilityScope.Apply((TableStyle)trans.GetObject(tabela.StyleId, OpenMode.ForWrite),
                TableDisplayStyleType.HeaderDataSeparator))
            {
                string[] headers = new string[listaCols.Count];
                DBObjectCollection dbl = DoubleExplode(tabela);

                try
                {
                    foreach (Entity ent in dbl)
                    {
                        int colIndex = FindColIndex(listaCols, ent.GeometricExtents);
                        if (colIndex >= 0)
                            headers[colIndex] = GetValueText(ent);
                    }
                }
                finally { DisposeAll(dbl); }

                return headers;
            }
        }

        /// <summary>
        /// Takes the text of the first piece in the exploded collection, or "" when the explode
        /// produced nothing.
        /// </summary>
        private static string GetTitle(Table tabela, Transaction trans)
        {
            using (TableStyleVisibilityScope.Apply((TableStyle)trans.GetObject(tabela.StyleId, OpenMode.ForWrite),
                TableDisplayStyleType.Title))
            {
                DBObjectCollection pecas = DoubleExplode(tabela);
                try
                {
                    if (pecas.Count == 0) return "";
                    return GetValueText((Entity)pecas[0]);
                }
                finally { DisposeAll(pecas); }
            }
        }
    }

    /// <summary>
    /// Writes the headers as the first line and then one line per row, with fields joined by
    /// commas.
    /// </summary>
    public sealed class CsvTableExportStrategy : ITableExportStrategy
    {
        public string FormatId => "csv";
        public string DefaultExtension => ".csv";

        public void Export(TableModel model, string outputPath)
        {
            // Quotes a field that contains a comma, quote, CR or LF. The check runs before quotes
            // are doubled, so a"b becomes "a""b" and null becomes an empty field.
            string Esc(string v)
            {
                if (v == null) v = "";
                bool needsQuote = v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r');
                if (v.Contains('"')) v = v.Replace("\"", "\"\"");
                return needsQuote ? $"\"{v}\"" : v;
            }

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", model.Headers.Select(Esc)));
            foreach (var row in model.Rows)
                sb.AppendLine(string.Join(",", row.Select(Esc)));

            // The whole text is built in memory first, then written as UTF-8, replacing any
            // existing file.
            System.IO.File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Holds a single registry with the PDF, CSV and XLSX strategies, built once when the static
    /// field is initialized.
    /// </summary>
    public static class DefaultTableExportRegistry
    {
        private static TableExportRegistry Build()
        {
            return new TableExportRegistry()
                .Register(new PdfTableExportStrategy())
                .Register(new CsvTableExportStrategy())
                .Register(new ConnectPoints.Tools.TableExport.Export.Strategies.XlsxTableExportStrategy());
        }

        // opcional: singleton para usar no comando
        public static readonly TableExportRegistry Instance = Build();
    }
}
