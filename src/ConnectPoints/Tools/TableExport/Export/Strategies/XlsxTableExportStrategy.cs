/*
 * Writes a TableModel to an .xlsx workbook with ClosedXML. The workbook gets one worksheet named
 * after the title, then an optional merged bold title row, an optional shaded header row, and the
 * data rows formatted as text. A running row counter moves down only for sections that are
 * present, so a model with no title starts its headers on row 1. Every cell value goes through a
 * reflection helper that works whether the cell's Value property is typed XLCellValue or accepts a
 * plain value. When that helper fails, it reports the error to the active AutoCAD document's
 * command line and the export continues.
 */
using ClosedXML.Excel;
using System;
using System.Linq;
using System.Reflection;
using FenlaTix.Tools.TableExport;

namespace ConnectPoints.Tools.TableExport.Export.Strategies
{
    public sealed class XlsxTableExportStrategy : ITableExportStrategy
    {
        public string FormatId => "excel";
        public string DefaultExtension => ".xlsx";

        public void Export(TableModel model, string outputPath)
        {
            using (var wb = new XLWorkbook())
            {
                string safeSheetName = SanitizeSheetName(model.Title);
                var ws = wb.Worksheets.Add(safeSheetName);

                int writeRow = 1;

                if (!string.IsNullOrWhiteSpace(model.Title))
                {
                    var c = ws.Cell(writeRow, 1);
                    SetCellValueSafe(c, model.Title);
                    c.Style.Font.Bold = true;
                    c.Style.Font.FontSize = 14;
                    // The merge spans the model's column count so the title sits above the full
                    // table width; with a single column there is nothing to merge.
                    if (model.ColumnCount > 1) ws.Range(writeRow, 1, writeRow, model.ColumnCount).Merge();
                    writeRow++;
                }

                if (model.Headers != null && model.Headers.Any())
                {
                    for (int c = 0; c < model.Headers.Count; c++)
                    {
                        var cell = ws.Cell(writeRow, c + 1);
                        SetCellValueSafe(cell, model.Headers[c] ?? "");

                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                        cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    }
                    writeRow++;
                }

                if (model.Rows != null)
                {
                    foreach (var row in model.Rows)
                    {
                        for (int c = 0; c < model.ColumnCount; c++)
                        {
                            // Short rows are padded with empty strings up to ColumnCount, so every
                            // row fills the same columns; cells beyond ColumnCount are not
                            // written.
                            string val = c < row.Count ? row[c] : "";
                            var cell = ws.Cell(writeRow, c + 1);

                            // Text format "@" keeps the source strings as written, so Excel does
                            // not reinterpret values such as numbers with leading zeros or
                            // date-like text.
                            cell.Style.NumberFormat.Format = "@";

                            SetCellValueSafe(cell, val ?? "");
                        }
                        writeRow++;
                    }
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(outputPath);
            }
        }

        private string SanitizeSheetName(string rawName)
        {
            // Excel forbids \ / ? * [ ] : in sheet names, forbids a leading or trailing
            // apostrophe, and limits names to 31 characters; these steps apply those limits. For
            // example, "Quadro: Lotes [2]" becomes "Quadro Lotes 2".
            if (string.IsNullOrWhiteSpace(rawName)) return "Tabela";
            string safe = rawName;
            foreach (char c in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                safe = safe.Replace(c.ToString(), string.Empty);

            safe = safe.Trim('\'', ' ');

            if (string.IsNullOrWhiteSpace(safe)) return "Tabela";
            // Excel reserves "History" as a sheet name, so that name is replaced.
            if (safe.Equals("History", StringComparison.OrdinalIgnoreCase)) safe = "History_Export";
            // The Trim after the cut removes a space that ends up at the new end.
            if (safe.Length > 31) safe = safe.Substring(0, 31).Trim();

            return safe;
        }

        private void SetCellValueSafe(IXLCell cell, string text)
        {
            try
            {
                // Value is looked up by reflection so the same code works whether the property is
                // typed XLCellValue or accepts the string directly.
                var prop = cell.GetType().GetProperty("Value");
                if (prop != null)
                {
                    if (prop.PropertyType.Name == "XLCellValue")
                    {
                        // The string-to-XLCellValue implicit conversion is fetched and invoked
                        // explicitly, because PropertyInfo.SetValue does not apply user-defined
                        // conversions.
                        var implicitOp = prop.PropertyType.GetMethod("op_Implicit", new Type[] { typeof(string) });
                        if (implicitOp != null)
                        {
                            var xlCellValue = implicitOp.Invoke(null, new object[] { text });
                            prop.SetValue(cell, xlCellValue, null);
                            return;
                        }
                    }
                    else
                    {
                        prop.SetValue(cell, text, null);
                        return;
                    }
                }

                // This is the fallback when there is no Value property or XLCellValue has no
                // string conversion: the first generic SetValue found is closed over string and
                // called.
                var methods = cell.GetType().GetMethods();
                foreach (var method in methods)
                {
                    if (method.Name == "SetValue" && method.IsGenericMethod)
                    {
                        var generic = method.MakeGenericMethod(typeof(string));
                        generic.Invoke(cell, new object[] { text });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only reported, so a failed cell stays empty and the export continues;
                // with no active document, the message is dropped.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\n[RenreBex Warning] Falha na Reflection do Excel: {ex.Message}");
            }
        }
    }
}
