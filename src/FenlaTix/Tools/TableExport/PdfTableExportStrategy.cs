/*
 * Writes a TableModel to an A4 PDF with iTextSharp. The page holds an optional bold centred title,
 * then a full-width table whose header row is shaded grey and whose data rows alternate white and
 * light grey. The file at outputPath is created or overwritten.
 */
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace FenlaTix.Tools.TableExport
{
    public sealed class PdfTableExportStrategy : ITableExportStrategy
    {
        public string FormatId => "pdf";
        public string DefaultExtension => ".pdf";

        public void Export(TableModel model, string outputPath)
        {
            using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                // Margins are 20 points left and right and 30 points top and bottom.
                var doc = new Document(PageSize.A4, 20, 20, 30, 30);
                // The writer must be bound to the document and the stream before Open is called,
                // or nothing reaches the file.
                PdfWriter.GetInstance(doc, fs);
                doc.Open();

                // título opcional
                if (!string.IsNullOrWhiteSpace(model.Title))
                {
                    var f = FontFactory.GetFont("Arial", 14, Font.BOLD, BaseColor.Black);
                    var p = new Paragraph(model.Title, f)
                    {
                        Alignment = Element.ALIGN_CENTER,
                        SpacingAfter = 15
                    };
                    doc.Add(p);
                }

                // Null or empty Headers give zero columns, so only the title, if there is one, is
                // written.
                if (model.ColumnCount > 0)
                {
                    var table = new PdfPTable(model.ColumnCount)
                    {
                        WidthPercentage = 100
                    };

                    var headerFont = FontFactory.GetFont("Arial", 11, Font.BOLD, BaseColor.Black);
                    var cellFont = FontFactory.GetFont("Arial", 10, Font.NORMAL, BaseColor.Black);

                    var headerBg = new BaseColor(210, 210, 210);
                    var altRowBg = new BaseColor(245, 245, 245);
                    var whiteBg = BaseColor.White;
                    var darkBorder = BaseColor.DarkGray;

                    // Header
                    foreach (var h in model.Headers)
                    {
                        var cell = new PdfPCell(new Phrase(h ?? "", headerFont))
                        {
                            BackgroundColor = headerBg,
                            HorizontalAlignment = Element.ALIGN_CENTER,
                            VerticalAlignment = Element.ALIGN_MIDDLE,
                            Padding = 6,
                            BorderColor = darkBorder
                        };
                        // The number of headers equals ColumnCount, so the headers fill exactly
                        // the first table row.
                        table.AddCell(cell);
                    }

                    // Dados
                    var rowIndex = 0;
                    foreach (var row in model.Rows)
                    {
                        // Even rows (0, 2, ...) are white and odd rows are light grey.
                        var rowBg = (rowIndex % 2 == 0) ? whiteBg : altRowBg;

                        for (int c = 0; c < model.ColumnCount; c++)
                        {
                            // The table wraps after every ColumnCount cells, so short rows are
                            // padded with empty cells and long rows are cut at ColumnCount; with 3
                            // columns, the row ["a"] becomes "a", "", "".
                            var v = c < row.Count ? row[c] : "";
                            var cell = new PdfPCell(new Phrase(v ?? "", cellFont))
                            {
                                BackgroundColor = rowBg,
                                HorizontalAlignment = Element.ALIGN_CENTER,
                                VerticalAlignment = Element.ALIGN_MIDDLE,
                                Padding = 5,
                                BorderColor = darkBorder
                            };
                            table.AddCell(cell);
                        }

                        rowIndex++;
                    }

                    doc.Add(table);
                }

                // Closing the document finishes the PDF while the stream is still open.
                doc.Close();
            }
        }
    }
}
