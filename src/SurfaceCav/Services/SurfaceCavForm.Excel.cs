/*
 * Writes a list of elevation–area–volume rows to an .xlsx report built with the Open XML SDK.
 * ExportToPath validates the rows and the path, builds the whole package in a temporary file
 * beside the target, and then swaps it into place, so an exception before the swap leaves any
 * existing target untouched. The sheet has a fixed block of title, metadata and notes in rows
 * 1–29, a header at HeaderRow and one row per item below it. The private helpers build cells,
 * full-width rows and the stylesheet whose positions the cells' StyleIndex values point to.
 * ExcelCavChart is called once the sheet content is in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutodeskApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using Microsoft.Win32;
using SurfaceCav.Calculation;
using SurfaceCav.Models;
using SurfaceCav.Services;

namespace SurfaceCav.Services
{
    public sealed class ExcelExporter
    {
        /// <summary>
        /// Rows 1–29 hold the title, metadata, a blank band and notes, so the column headers sit on
        /// row 30 and data starts on row 31.
        /// </summary>
        public const int HeaderRow = 30;
        public const int FirstDataRow = HeaderRow + 1;

        public void ExportToPath(IReadOnlyList<ElevationArea> data, string path, CavReportInfo report = null)
        {
            if (data == null || data.Count == 0) throw new ArgumentException("Nenhum dado disponível para exportação.");
            // Excel sheets end at row 1048576, and data begins after the header at row 30, so at
            // most 1048576 - 30 = 1048546 items fit.
            if (data.Count > 1048546) throw new ArgumentException("Limite de linhas do Excel excedido.");
            // The extension check ignores case, so "Report.XLSX" passes.
            if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Escolha um arquivo .xlsx.");
            // Every item is checked before any file is created, so one null or non-finite value
            // rejects the whole export.
            foreach (ElevationArea item in data) if (item == null || !CavCalculator.IsFinite(item.Elevation) || !CavCalculator.IsFinite(item.Area) || !CavCalculator.IsFinite(item.VolumeIncremental) || !CavCalculator.IsFinite(item.Volume)) throw new ArgumentException("A tabela contém valores inválidos.");
            if (report == null) report = new CavReportInfo();
            string final = Path.GetFullPath(path);
            // The temporary file sits in the target's own directory so that the later File.Replace
            // or File.Move stays on one volume. A GUID in "N" form gives a name that will not
            // collide with other exports.
            string temp = Path.Combine(Path.GetDirectoryName(final), ".cav-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // The using block must close before the swap below, because disposing the package
                // flushes it to the temporary file.
                using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(temp, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                {
                    DocumentFormat.OpenXml.Packaging.WorkbookPart workbook = document.AddWorkbookPart(); workbook.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                    DocumentFormat.OpenXml.Packaging.WorkbookStylesPart styles = workbook.AddNewPart<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>();
                    styles.Stylesheet = CreateStyles(); styles.Stylesheet.Save();
                    DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart = workbook.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                    DocumentFormat.OpenXml.Spreadsheet.SheetData sheet = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
                    // The same SheetData instance is placed in the worksheet here, so rows
                    // appended to sheet later end up in this worksheet. FitToPage works together
                    // with FitToWidth = 1 and FitToHeight = 0 below: one page wide, any number of
                    // pages tall.
                    worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(
                        new DocumentFormat.OpenXml.Spreadsheet.SheetProperties(new DocumentFormat.OpenXml.Spreadsheet.PageSetupProperties { FitToPage = true }),
                        new DocumentFormat.OpenXml.Spreadsheet.SheetViews(new DocumentFormat.OpenXml.Spreadsheet.SheetView { WorkbookViewId = 0, ShowGridLines = false, ZoomScale = 85 }),
                        new DocumentFormat.OpenXml.Spreadsheet.SheetFormatProperties { DefaultRowHeight = 20 },
                        new DocumentFormat.OpenXml.Spreadsheet.Columns(
                            new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 1, Max = 3, Width = 21, CustomWidth = true },
                            new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 4, Max = 5, Width = 26, CustomWidth = true }),
                        sheet);
                    // The sheet name must match the quoted name in the print-area and print-title
                    // definitions further down.
                    DocumentFormat.OpenXml.Spreadsheet.Workbook excelBook = workbook.Workbook; excelBook.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheets(new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = workbook.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Relatório CAV" }));

                    // The last two arguments are a CellFormats index from CreateStyles and a row
                    // height in points.
                    AddMergedLine(sheet, 1, "RELATÓRIO COTA–ÁREA–VOLUME", 1, 32);
                    AddMergedLine(sheet, 2, "RENREBEX  |  Análise de superfície", 2, 25);
                    AddMergedLine(sheet, 4, "Superfície: " + report.SurfaceName, 3, 30);
                    AddMergedLine(sheet, 5, "Desenho: " + report.DrawingName, 3, 30);
                    // The interval is formatted with two decimals in Brazilian style, so 0.5
                    // becomes "Intervalo: 0,50 m".
                    DocumentFormat.OpenXml.Spreadsheet.Row metadataA = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = 6, Height = 25, CustomHeight = true }; metadataA.Append(Text("A6", "Intervalo: " + (report.ElevationInterval == null ? "Não informado" : report.ElevationInterval.Value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))) + " m", 3));
                    // Only A6 and D6 get cells. The merge list below joins A6:C6 and D6:E6 to
                    // match.
                    metadataA.Append(Text("D6", "Emissão: " + report.GeneratedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), 3));
                    sheet.Append(metadataA);
                    // Rows 8–26 are written empty with a fixed height, so this band's height does
                    // not depend on the default. Rows 3, 7 and 27 are never emitted and keep the
                    // default height of 20.
                    for (uint row = 8; row <= 26; row++) sheet.Append(new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = row, Height = 18, CustomHeight = true });
                    AddMergedLine(sheet, 28, "Leitura do gráfico: cota no eixo horizontal; área crescente para cima à esquerda e volume crescente para baixo à direita.", 9, 32);
                    AddMergedLine(sheet, 29, "Áreas em hectares: 1 ha = 10.000 m². Volumes calculados pelo método original de curvas de nível.", 9, 28);
                    DocumentFormat.OpenXml.Spreadsheet.Row header = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = HeaderRow, Height = 32, CustomHeight = true };
                    string[] names = { "Cota (m)", "Área (m²)", "Área (ha)", "Vol. incremental (m³)", "Volume acumulado (m³)" };
                    // Reference maps column 0–4 to letters A–E, giving header cells A30 through
                    // E30 in style 4.
                    for (int column = 0; column < names.Length; column++) header.Append(Text(Reference(column, HeaderRow), names[column], 4));
                    sheet.Append(header);

                    for (int index = 0; index < data.Count; index++)
                    {
                        // The first item (index 0) lands on row 31.
                        ElevationArea item = data[index]; int rowNumber = FirstDataRow + index;
                        DocumentFormat.OpenXml.Spreadsheet.Row row = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = (uint)rowNumber, Height = 24, CustomHeight = true };
                        // The hectare value divides square metres by 10000, so an area of 25000
                        // gives 2.5.
                        double[] values = { item.Elevation, item.Area, item.Area / 10000.0, item.VolumeIncremental, item.Volume };
                        for (int column = 0; column < values.Length; column++)
                        {
                            // Column C uses styles 7/8, which carry the four-decimal format 164.
                            // The other columns use 5/6, which carry built-in format 4. Even
                            // indexes take the tinted fill and odd ones the white fill, which
                            // stripes the rows.
                            DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = Reference(column, rowNumber), DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, StyleIndex = column == 2 ? (index % 2 == 0 ? (uint)7 : 8) : (index % 2 == 0 ? (uint)5 : (uint)6) };
                            // The if only governs the formula. Every cell still gets a cached
                            // value written in round-trip invariant form, so column C shows
                            // B/10000 as a live formula alongside the precomputed number.
                            if (column == 2) cell.CellFormula = new DocumentFormat.OpenXml.Spreadsheet.CellFormula(string.Format("B{0}/10000", rowNumber)); cell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(values[column].ToString("R", CultureInfo.InvariantCulture)); row.Append(cell);
                        }
                        sheet.Append(row);
                    }
                    // With three items the data occupies rows 31–33, so lastDataRow is 30 + 3 =
                    // 33.
                    int lastDataRow = HeaderRow + data.Count;
                    worksheetPart.Worksheet.Append(new DocumentFormat.OpenXml.Spreadsheet.AutoFilter { Reference = string.Format("A{0}:E{1}", HeaderRow, lastDataRow) });
                    DocumentFormat.OpenXml.Spreadsheet.MergeCells merged = new DocumentFormat.OpenXml.Spreadsheet.MergeCells();
                    // These ranges pair with the rows written by AddMergedLine and the two cells
                    // of row 6. A merge with no matching row would only show empty cells.
                    foreach (string range in new[] { "A1:E1", "A2:E2", "A4:E4", "A5:E5", "A6:C6", "D6:E6", "A28:E28", "A29:E29" }) merged.Append(new DocumentFormat.OpenXml.Spreadsheet.MergeCell { Reference = range });
                    // These elements follow the autoFilter and mergeCells already appended, which
                    // keeps the worksheet's children in the order the schema requires. The footer
                    // codes put fixed text in the left section (&L) and "page X of Y" in the right
                    // section (&R, &P, &N).
                    worksheetPart.Worksheet.Append(merged, new DocumentFormat.OpenXml.Spreadsheet.PrintOptions { HorizontalCentered = true },
                        new DocumentFormat.OpenXml.Spreadsheet.PageMargins { Left = 0.30, Right = 0.30, Top = 0.40, Bottom = 0.40, Header = 0.20, Footer = 0.20 },
                        new DocumentFormat.OpenXml.Spreadsheet.PageSetup { PaperSize = 9, Orientation = DocumentFormat.OpenXml.Spreadsheet.OrientationValues.Portrait, FitToWidth = 1U, FitToHeight = 0U },
                        new DocumentFormat.OpenXml.Spreadsheet.HeaderFooter(new DocumentFormat.OpenXml.Spreadsheet.OddFooter { Text = "&LRenreBex | CAV&R Página &P de &N" }));
                    // This is called after the layout elements exist and receives the same rows
                    // that were written to the grid.
                    ExcelCavChart.Add(worksheetPart, data);
                    // Print_Area covers A1 to the last data row. Print_Titles repeats header row
                    // 30 on every printed page. LocalSheetId 0 scopes both names to the only
                    // sheet. FullCalculationOnLoad makes Excel recompute the column C formulas
                    // when the file opens.
                    DocumentFormat.OpenXml.Spreadsheet.Workbook workbookPart = excelBook; workbookPart.Append(new DocumentFormat.OpenXml.Spreadsheet.DefinedNames(
                        new DocumentFormat.OpenXml.Spreadsheet.DefinedName { Name = "_xlnm.Print_Area", LocalSheetId = 0, Text = string.Format("'Relatório CAV'!$A$1:$E${0}", lastDataRow) },
                        new DocumentFormat.OpenXml.Spreadsheet.DefinedName { Name = "_xlnm.Print_Titles", LocalSheetId = 0, Text = string.Format("'Relatório CAV'!${0}:${0}", HeaderRow) })); workbookPart.Append(new DocumentFormat.OpenXml.Spreadsheet.CalculationProperties { CalculationId = 191029, FullCalculationOnLoad = true });
                    document.PackageProperties.Title = "Relatório Cota–Área–Volume"; document.PackageProperties.Creator = "RenreBex"; document.PackageProperties.Description = "CAV da superfície " + report.SurfaceName;
                    worksheetPart.Worksheet.Save(); workbook.Workbook.Save();
                }
                // File.Replace is used when the target exists, and File.Move when it does not.
                // After either call the temporary file is gone, so the finally clause only removes
                // it when something failed.
                if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Adding the column to 'A' only yields valid letters for columns 0–25. Callers here pass
        /// 0–4, so (3, 31) gives "D31".
        /// </summary>
        private static string Reference(int column, int row) { return ((char)('A' + column)) + row.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Inline strings keep the text inside the cell itself, so the workbook needs no
        /// shared-string part.
        /// </summary>
        private static DocumentFormat.OpenXml.Spreadsheet.Cell Text(string reference, string value, uint style) { return new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = reference, StyleIndex = style, DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString, InlineString = new DocumentFormat.OpenXml.Spreadsheet.InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(value)) }; }
        /// <summary>
        /// All five cells A–E are written with the same style, with text only in the first, so fill
        /// and font span the full width once the caller adds the matching A:E merge.
        /// </summary>
        private static void AddMergedLine(DocumentFormat.OpenXml.Spreadsheet.SheetData sheet, uint index, string text, uint style, double height) { DocumentFormat.OpenXml.Spreadsheet.Row row = new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = index, Height = height, CustomHeight = true }; for (int i = 0; i < 5; i++) row.Append(Text(Reference(i, (int)index), i == 0 ? text : "", style)); sheet.Append(row); }
        /// <summary>
        /// Each list's position is its id. The CellFormats index is the StyleIndex the cells use:
        /// 1–3 for title, subtitle and metadata, 4 for headers, 5–8 for data and 9 for notes.
        /// Reordering any list changes every cell that refers to it.
        /// </summary>
        private static DocumentFormat.OpenXml.Spreadsheet.Stylesheet CreateStyles()
        {
            DocumentFormat.OpenXml.Spreadsheet.Fonts fonts = new DocumentFormat.OpenXml.Spreadsheet.Fonts(
                    Font("FF444444", 11), Font("FFFFFFFF", 20, true), Font("FF005A9E", 11, true),
                    Font("FFFFFFFF", 11, true), Font("FF666666", 10)) { Count = 5 };
            // Fills 0 and 1 are the None and Gray125 entries that spreadsheet readers expect at
            // those first two positions. The coloured fills therefore start at index 2.
            DocumentFormat.OpenXml.Spreadsheet.Fills fills = new DocumentFormat.OpenXml.Spreadsheet.Fills(
                    new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.None }),
                    new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Gray125 }),
                    Fill("00005A9E"), Fill("00005A9E"), Fill("FFFFFFFF"), Fill("FFF5F9FD")) { Count = 6 };
            DocumentFormat.OpenXml.Spreadsheet.Borders borders = new DocumentFormat.OpenXml.Spreadsheet.Borders(new DocumentFormat.OpenXml.Spreadsheet.Border()) { Count = 1 };
            DocumentFormat.OpenXml.Spreadsheet.CellFormats formats = new DocumentFormat.OpenXml.Spreadsheet.CellFormats(
                    Format(0, 5), Format(1, 2), Format(2, 3), Format(0, 5), Format(3, 2, 0, true),
                    Format(0, 5, 4, true), Format(0, 4, 4, true), Format(0, 5, 164, true), Format(0, 4, 164, true), Format(4, 5)) { Count = 10 };
            // Custom number formats start at id 164 because lower ids are reserved for built-in
            // formats. That is why the data styles use 164 for four decimals.
            return new DocumentFormat.OpenXml.Spreadsheet.Stylesheet(
                    new DocumentFormat.OpenXml.Spreadsheet.NumberingFormats(new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat { NumberFormatId = 164, FormatCode = "#,##0.0000" }) { Count = 1 },
                    fonts, fills, borders,
                    new DocumentFormat.OpenXml.Spreadsheet.CellStyleFormats(new DocumentFormat.OpenXml.Spreadsheet.CellFormat()) { Count = 1 },
                    formats,
                    new DocumentFormat.OpenXml.Spreadsheet.CellStyles(new DocumentFormat.OpenXml.Spreadsheet.CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
        }
        /// <summary>
        /// Bold is added only when requested. Size, colour and the Calibri name are always set.
        /// </summary>
        internal static DocumentFormat.OpenXml.Spreadsheet.Font Font(string color, double size, bool bold = false) { DocumentFormat.OpenXml.Spreadsheet.Font f = new DocumentFormat.OpenXml.Spreadsheet.Font(); if (bold) f.Append(new DocumentFormat.OpenXml.Spreadsheet.Bold()); f.Append(new DocumentFormat.OpenXml.Spreadsheet.FontSize { Val = size }, new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = color }, new DocumentFormat.OpenXml.Spreadsheet.FontName { Val = "Calibri" }); return f; }
        /// <summary>
        /// In a solid pattern the foreground colour is the one shown in the cell.
        /// </summary>
        internal static DocumentFormat.OpenXml.Spreadsheet.Fill Fill(string color) { return new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill(new DocumentFormat.OpenXml.Spreadsheet.ForegroundColor { Rgb = color }, new DocumentFormat.OpenXml.Spreadsheet.BackgroundColor { Indexed = 64 }) { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Solid }); }
        /// <summary>
        /// Every format wraps text and centres it vertically. The number format is applied only
        /// when a non-zero id is given, and border 0 is the single empty border defined in
        /// CreateStyles.
        /// </summary>
        internal static DocumentFormat.OpenXml.Spreadsheet.CellFormat Format(uint font, uint fill, uint number = 0, bool centered = false) { return new DocumentFormat.OpenXml.Spreadsheet.CellFormat(new DocumentFormat.OpenXml.Spreadsheet.Alignment { Horizontal = centered ? DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues.Center : DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues.Left, Vertical = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues.Center, WrapText = true }) { FontId = font, FillId = fill, BorderId = 0, NumberFormatId = number, FormatId = 0, ApplyFont = true, ApplyFill = true, ApplyAlignment = true, ApplyNumberFormat = number != 0 }; }
    }
}
