/*
 * Writes a FlowDocument into a one-sheet Excel workbook, with one row per non-blank paragraph and
 * a block of rows per table. Export walks the top-level blocks and passes a running row number
 * through ProcessBlock, which recurses into sections and hands tables to ProcessTable. Each call
 * returns the next free row, so blocks keep their top-to-bottom order. ProcessTable places cells
 * on the grid built by BuildTableMap, then copies text, merges, fills, fonts and borders from the
 * WPF cells. Every value is written through SetCellValueSafe.
 */
using Autodesk.AutoCAD.ApplicationServices;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Reporting.Export
{
    public class ExcelReportExporter : IReportExporter
    {
        public string Name => "Excel (.xlsx)";
        public string DefaultExtension => ".xlsx";

        public void Export(FlowDocument document, string outputPath)
        {
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Relatório");
                int currentRow = 1;

                foreach (var block in document.Blocks)
                {
                    currentRow = ProcessBlock(block, worksheet, currentRow);
                }

                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(outputPath);
            }
        }

        /// <summary>
        /// Assigns a string to a cell by reflection, trying three paths in order. First, a Value
        /// property of type XLCellValue, filled through that type's implicit conversion from
        /// string. Second, any other Value property, set with the string directly. Third, when
        /// there is no Value property, the first generic SetValue method, closed over string.
        /// Errors are caught, so one bad cell does not stop the export. They are written to the
        /// active drawing's command line, or dropped when no drawing is open.
        /// </summary>
        private void SetCellValueSafe(IXLCell cell, string text)
        {
            try
            {
                Type cellType = cell.GetType();

                PropertyInfo valueProp = cellType.GetProperty("Value");
                if (valueProp != null)
                {
                    if (valueProp.PropertyType.Name == "XLCellValue")
                    {
                        MethodInfo implicitOp = valueProp.PropertyType.GetMethod("op_Implicit", new[] { typeof(string) });
                        if (implicitOp != null)
                        {
                            object cellValueObj = implicitOp.Invoke(null, new object[] { text });
                            valueProp.SetValue(cell, cellValueObj);
                            return;
                        }
                    }

                    // Reached when Value is not XLCellValue or has no string conversion; a
                    // property type that cannot take a string makes SetValue throw into the catch
                    // below.
                    valueProp.SetValue(cell, text);
                    return;
                }

                foreach (var method in cellType.GetMethods())
                {
                    if (method.Name == "SetValue" && method.IsGenericMethod)
                    {
                        method.MakeGenericMethod(typeof(string)).Invoke(cell, new object[] { text });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\n[RenreBex Warning] Falha na Reflection do Excel: {ex.Message}");
            }
        }
        // --- O SEGREDO: MÉTODOS RECURSIVOS ---

        private int ProcessBlock(Block block, IXLWorksheet ws, int currentRow)
        {
            // 1. Parágrafos Normais
            if (block is Paragraph para)
            {
                // Trailing whitespace, including the closing line break, is trimmed, and blank
                // paragraphs take no row.
                var text = new TextRange(para.ContentStart, para.ContentEnd).Text.TrimEnd();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    SetCellValueSafe(ws.Cell(currentRow, 1), text);

                    // Bold is judged from the first inline only, and only when it is a Run of Bold
                    // or SemiBold weight; a paragraph that opens with a Span stays regular.
                    var firstRun = para.Inlines.FirstOrDefault() as Run;
                    if (firstRun != null && (firstRun.FontWeight == FontWeights.Bold || firstRun.FontWeight == FontWeights.SemiBold))
                    {
                        ws.Cell(currentRow, 1).Style.Font.Bold = true;
                    }
                    currentRow++;
                }
            }
            // 2. Tags Dinâmicas ({{ }})
            else if (block is Section section)
            {
                foreach (var innerBlock in section.Blocks)
                {
                    currentRow = ProcessBlock(innerBlock, ws, currentRow);
                }
            }
            // 3. Tabelas
            else if (block is Table table)
            {
                currentRow = ProcessTable(table, ws, currentRow);
                // Leaves one blank row after each table. Example: a two-row table starting at row
                // 5 fills rows 5–6, ProcessTable returns 7, and the next block starts at row 8.
                currentRow++;
            }
            // 4. Imagens e outros blocos ignorados para manter relatório limpo

            return currentRow;
        }

        private int ProcessTable(Table table, IXLWorksheet ws, int startRow)
        {
            // With no row groups nothing is written, but the caller still skips one row.
            if (table.RowGroups.Count == 0) return startRow;

            var cellMap = BuildTableMap(table);
            int maxRowUsed = startRow - 1;

            foreach (var info in cellMap)
            {
                int r = startRow + info.RowIndex;
                // Grid indices are zero-based while worksheet rows and columns start at 1, so grid
                // column 0 lands in column A.
                int c = 1 + info.VisualColIndex;

                if (r > maxRowUsed) maxRowUsed = r;

                var cell = ws.Cell(r, c);
                string cellText = ExtractTextFromCell(info.Cell);
                SetCellValueSafe(cell, cellText);
                cell.Style.Alignment.WrapText = true;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                // The text sits in the top-left cell, which is the value Excel shows after the
                // merge.
                if (info.RowSpan > 1 || info.ColSpan > 1)
                {
                    int mergedRow = r + info.RowSpan - 1;
                    int mergedCol = c + info.ColSpan - 1;
                    ws.Range(r, c, mergedRow, mergedCol).Merge();
                }

                if (info.Cell.Background is SolidColorBrush bgBrush)
                {
                    // Colors become #RRGGBB from the red, green and blue bytes, dropping alpha;
                    // R=255, G=128, B=0 gives #FF8000. Non-solid brushes are not copied.
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml($"#{bgBrush.Color.R:X2}{bgBrush.Color.G:X2}{bgBrush.Color.B:X2}");
                }

                var firstRun = GetFirstRun(info.Cell);
                if (firstRun != null)
                {
                    if (firstRun.FontWeight == FontWeights.Bold || firstRun.FontWeight == FontWeights.SemiBold)
                        cell.Style.Font.Bold = true;

                    if (firstRun.Foreground is SolidColorBrush fgBrush)
                        cell.Style.Font.FontColor = XLColor.FromHtml($"#{fgBrush.Color.R:X2}{fgBrush.Color.G:X2}{fgBrush.Color.B:X2}");
                }

                // Thin borders go around and inside the cell's whole span, so a merged block gets
                // a single outline.
                var borderRange = ws.Range(r, c, r + info.RowSpan - 1, c + info.ColSpan - 1);
                borderRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                borderRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                if (table.BorderBrush is SolidColorBrush brBrush)
                {
                    var borderColor = XLColor.FromHtml($"#{brBrush.Color.R:X2}{brBrush.Color.G:X2}{brBrush.Color.B:X2}");
                    borderRange.Style.Border.OutsideBorderColor = borderColor;
                    borderRange.Style.Border.InsideBorderColor = borderColor;
                }
            }
            // The next free row. A table with row groups but no rows gives startRow.
            return maxRowUsed + 1;
        }

        private class CellInfo
        {
            public TableCell Cell;
            public int RowIndex;
            public int VisualColIndex;
            public int RowSpan => Cell.RowSpan;
            public int ColSpan => Cell.ColumnSpan;
        }

        // --- Helpers de Extração ---

        private List<CellInfo> BuildTableMap(Table table)
        {
            var cellsList = new List<CellInfo>();
            var occupied = new HashSet<(int row, int col)>();

            // Only rows of the first row group are laid out.
            var rows = table.RowGroups[0].Rows;

            for (int rIdx = 0; rIdx < rows.Count; rIdx++)
            {
                int cIdx = 0;
                foreach (var cell in rows[rIdx].Cells)
                {
                    while (occupied.Contains((rIdx, cIdx))) cIdx++;

                    // Before this, the column index moved past slots claimed by row spans from
                    // rows above, so each cell takes the first free slot.
                    cellsList.Add(new CellInfo { Cell = cell, RowIndex = rIdx, VisualColIndex = cIdx });

                    // Each cell claims every slot it spans. Example: row 0 holds A (RowSpan 2) and
                    // B; A claims (0,0) and (1,0), and B lands at column 1. In row 1 the first
                    // cell skips (1,0) and also lands at column 1.
                    for (int dr = 0; dr < cell.RowSpan; dr++)
                        for (int dc = 0; dc < cell.ColumnSpan; dc++)
                            occupied.Add((rIdx + dr, cIdx + dc));

                    cIdx += cell.ColumnSpan;
                }
            }
            return cellsList;
        }

        private string ExtractTextFromCell(TableCell cell)
        {
            var sb = new StringBuilder();
            foreach (var block in cell.Blocks)
            {
                if (block is Paragraph p)
                {
                    // Only paragraphs count; each loses its trailing CR/LF, empty ones are
                    // skipped, and the rest are joined as lines.
                    string text = new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
                    if (!string.IsNullOrEmpty(text)) sb.AppendLine(text);
                }
            }
            return sb.ToString().TrimEnd();
        }

        private Run GetFirstRun(TableCell cell)
        {
            foreach (var block in cell.Blocks)
            {
                if (block is Paragraph p)
                {
                    // Only direct Run children are checked, so runs inside a Span are not found;
                    // whitespace-only runs are skipped so styling comes from visible text.
                    foreach (var run in p.Inlines)
                        if (run is Run r && !string.IsNullOrWhiteSpace(r.Text)) return r;
                }
            }
            return null;
        }
    }
}
