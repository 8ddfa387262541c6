/*
 * Converts a WPF FlowDocument into an A4 PDF with iTextSharp. Export opens the output file and a
 * PDF document, then hands each top-level block to ProcessBlock, which recurses into sections and
 * list items, turns paragraphs and tables into iText elements, and draws a rule for a Border
 * tagged "HorizontalLine". Paragraph text goes through ProcessInline, which flattens spans, maps
 * line breaks and tagged images, and turns each run into a chunk whose font, size and colour come
 * from CreatePdfChunk. WPF lengths in 1/96-inch units are multiplied by 0.75 to give PDF points,
 * and fonts are looked up by name in directories registered once by the static constructor.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Documents;
using System.Windows.Media;
using Paragraph = System.Windows.Documents.Paragraph;
using Section = System.Windows.Documents.Section;
using Table = System.Windows.Documents.Table;
using List = System.Windows.Documents.List;

namespace Reporting.Export
{
    public class PdfReportExporter : IReportExporter
    {
        public string Name => "PDF (.pdf)";
        public string DefaultExtension => ".pdf";

        /// <summary>
        /// Runs once before the type is first used, registering the system font directories so
        /// FontFactory.GetFont can later find fonts by the family names WPF reports.
        /// </summary>
        static PdfReportExporter()
        {
            iTextSharp.text.FontFactory.RegisterDirectories();
        }

        public void Export(FlowDocument document, string outputPath)
        {
            // FileMode.Create replaces any existing file at outputPath; the stream is disposed
            // when the using block ends, so the document must be closed inside it.
            using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                var pdfDoc = new Document(PageSize.A4, 36, 36, 36, 36); // 0.5 inch margins
                // The returned writer is not kept; binding it to pdfDoc and the stream is enough,
                // but it has to happen before Open or nothing is written to the file.
                PdfWriter.GetInstance(pdfDoc, stream);
                pdfDoc.Open();

                foreach (var block in document.Blocks)
                {
                    ProcessBlock(block, pdfDoc);
                }

                // Close writes the remaining PDF structure to the stream, so it must come before
                // the stream is disposed.
                pdfDoc.Close();
            }
        }

        /// <summary>
        /// Picks the output by block type; any other block type, and any container that is not a
        /// tagged Border, produces nothing. Sections and lists recurse to any depth, and list items
        /// are written as plain blocks with no bullet or number.
        /// </summary>
        private void ProcessBlock(Block block, Document pdfDoc)
        {
            if (block is Paragraph paragraph)
            {
                var pdfParagraph = CreatePdfParagraph(paragraph);
                pdfDoc.Add(pdfParagraph);
            }
            else if (block is Section section)
            {
                foreach (var subBlock in section.Blocks)
                {
                    ProcessBlock(subBlock, pdfDoc);
                }
            }
            else if (block is BlockUIContainer container)
            {
                // Handle specialized containers
                if (container.Child is System.Windows.Controls.Border border && border.Tag as string == "HorizontalLine")
                {
                    // A 1-point gray rule across 100 percent of the text width, centered, drawn 5
                    // points below the baseline.
                    var line = new iTextSharp.text.pdf.draw.LineSeparator(1f, 100f, BaseColor.Gray, Element.ALIGN_CENTER, -5);
                    pdfDoc.Add(new Chunk(line));
                }
            }
            else if (block is Table table)
            {
                var pdfTable = CreatePdfTable(table);
                pdfDoc.Add(pdfTable);
            }
            else if (block is List list)
            {
                 foreach (var item in list.ListItems)
                 {
                     foreach (var subBlock in item.Blocks)
                     {
                         ProcessBlock(subBlock, pdfDoc);
                     }
                 }
            }
        }

        /// <summary>
        /// Turns WPF margins into paragraph spacing at 0.75 points per unit: a bottom margin of 20
        /// becomes SpacingAfter 15. A NaN bottom margin gives 10 points and a NaN top margin gives
        /// 0.
        /// </summary>
        private iTextSharp.text.Paragraph CreatePdfParagraph(Paragraph wpfParagraph)
        {
            var pdfParagraph = new iTextSharp.text.Paragraph();
            pdfParagraph.Alignment = GetPdfAlignment(wpfParagraph.TextAlignment);
            // Spacing logic is tricky because PDF paragraph spacing is usually handled by SpacingBefore/After on the paragraph object
            
            double margin = wpfParagraph.Margin.Bottom;
             // approx conversion
            pdfParagraph.SpacingAfter = double.IsNaN(margin) ? 10f : (float)(margin * 0.75);
            
            double topMargin = wpfParagraph.Margin.Top;
            pdfParagraph.SpacingBefore = double.IsNaN(topMargin) ? 0f : (float)(topMargin * 0.75);

            foreach (var inline in wpfParagraph.Inlines)
            {
                ProcessInline(inline, pdfParagraph);
            }
            return pdfParagraph;
        }

        private void ProcessInline(Inline inline, iTextSharp.text.Paragraph pdfParagraph)
        {
            // Runs with null or empty text are skipped, so no empty chunk is added.
            if (inline is Run run && !string.IsNullOrEmpty(run.Text))
            {
                pdfParagraph.Add(CreatePdfChunk(run.Text, run));
            }
            else if (inline is Span span)
            {
                foreach (var subInline in span.Inlines)
                {
                    ProcessInline(subInline, pdfParagraph);
                }
            }
            else if (inline is LineBreak)
            {
                pdfParagraph.Add(Chunk.Newline);
            }
            else if (inline is InlineUIContainer container)
            {
                if (container.Child is System.Windows.Controls.Image wpfImage)
                {
                    // The image file path is read from the Tag, not from the image source. A
                    // non-string or empty tag, or a file that does not exist, drops the image with
                    // no output.
                    string path = wpfImage.Tag as string;
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    {
                        try 
                        {
                            var img = iTextSharp.text.Image.GetInstance(path);
                            // WPF units are 1/96 inch, PDF points are 1/72 inch,
                            // so WPF size * 0.75 = PDF size.
                            
                            float w = (float)(wpfImage.Width * 0.75); 
                            // An unset WPF Width or Height is NaN, so the scaled size is NaN too.
                            // In that case the image is added at its own size without scaling.
                            float h = (float)(wpfImage.Height * 0.75);
                            
                            if (!float.IsNaN(w) && !float.IsNaN(h)) img.ScaleAbsolute(w, h);
                            // The zero offsets keep the image on the baseline, and the final true
                            // lets the line's leading grow to fit the image height.
                            pdfParagraph.Add(new Chunk(img, 0, 0, true));
                        } 
                        catch { /* Ignore image errors */ }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one chunk for a run. Size, colour, bold and italic come from the element, and the
        /// font falls back through several names.
        /// </summary>
        private iTextSharp.text.Chunk CreatePdfChunk(string text, TextElement element)
        {
            // Map font properties
             // WPF size is in device-independent pixels (1/96 inch),
             // PDF size is in points (1/72 inch).
             // Size_pdf = Size_wpf * 0.75
            
            float fontSize = (float)(element.FontSize * 0.75); 
            // For example, a WPF size of 16 becomes 12 points; a NaN or non-positive size falls
            // back to 12.
            if (double.IsNaN(element.FontSize) || fontSize <= 0) fontSize = 12f; 

            BaseColor color = BaseColor.Black;
            if (element.Foreground is SolidColorBrush brush)
            {
                // Alpha is passed through. Gradients and other brushes that are not solid leave
                // the text black.
                color = new BaseColor(brush.Color.R, brush.Color.G, brush.Color.B, brush.Color.A);
            }

            // Basic font mapping
            int style = 0;
            // Only these weights turn on bold, so heavier ones such as ExtraBold stay regular.
            if (element.FontWeight == System.Windows.FontWeights.Bold || element.FontWeight == System.Windows.FontWeights.DemiBold || element.FontWeight == System.Windows.FontWeights.SemiBold)
                style |= iTextSharp.text.Font.BOLD;
            if (element.FontStyle == System.Windows.FontStyles.Italic || element.FontStyle == System.Windows.FontStyles.Oblique)
                style |= iTextSharp.text.Font.ITALIC;

            string family = element.FontFamily?.Source ?? "Arial";
            iTextSharp.text.Font pdfFont = null;
            
            try 
            {
                // FontFactory.GetFont(family, encoding, bool embedded, float size, int style, BaseColor color)
                // Use Cp1252 encoding to support general characters
                pdfFont = FontFactory.GetFont(family, "Cp1252", true, fontSize, style, color);
            }
            catch 
            {
                // Fallback to "Arial" then "Helvetica"
            }

            // FontFactory gives back a font with no BaseFont when a name is not registered, so
            // that is checked along with null. The order is the requested family, then Arial
            // embedded, then the built-in Helvetica.
            if (pdfFont == null || pdfFont.BaseFont == null)
            {
                 pdfFont = FontFactory.GetFont("Arial", "Cp1252", true, fontSize, style, color);
                 if (pdfFont == null || pdfFont.BaseFont == null)
                 {
                     // Helvetica is one of the PDF standard fonts, so it needs no font file and no
                     // embedding.
                     pdfFont = FontFactory.GetFont("Helvetica", fontSize, style, color);
                 }
            }

            return new iTextSharp.text.Chunk(text, pdfFont);
        }

        /// <summary>
        /// Justify maps to full justification; any other value falls back to left.
        /// </summary>
        private int GetPdfAlignment(System.Windows.TextAlignment wpfAlignment)
        {
            switch (wpfAlignment)
            {
                case System.Windows.TextAlignment.Left: return Element.ALIGN_LEFT;
                case System.Windows.TextAlignment.Center: return Element.ALIGN_CENTER;
                case System.Windows.TextAlignment.Right: return Element.ALIGN_RIGHT;
                case System.Windows.TextAlignment.Justify: return Element.ALIGN_JUSTIFIED;
                default: return Element.ALIGN_LEFT;
            }
        }
        
        /// <summary>
        /// The column count is the sum of ColumnSpan over the first row of the first row group. For
        /// example, cells spanning 1, 2 and 1 give 4 columns. A table with no rows gets 1 column.
        /// </summary>
        private PdfPTable CreatePdfTable(Table wpfTable)
        {
            // Determine column count
            int colCount = 0;
            if (wpfTable.RowGroups.Count > 0 && wpfTable.RowGroups[0].Rows.Count > 0)
            {
                 foreach(var cell in wpfTable.RowGroups[0].Rows[0].Cells)
                     colCount += cell.ColumnSpan;
            }
            if (colCount == 0) colCount = 1; // Fallback
            
            var pdfTable = new PdfPTable(colCount);
            // Spans the full text width, with the columns sharing it equally because no relative
            // widths are set.
            pdfTable.WidthPercentage = 100;
            pdfTable.SpacingBefore = 10f;
            pdfTable.SpacingAfter = 10f;

            BaseColor borderColor = BaseColor.Black;
            if (wpfTable.BorderBrush is SolidColorBrush brush)
            {
                 borderColor = new BaseColor(brush.Color.R, brush.Color.G, brush.Color.B, brush.Color.A);
            }

            foreach (var group in wpfTable.RowGroups)
            {
                foreach (var row in group.Rows)
                {
                    foreach (var cell in row.Cells)
                    {
                        // PdfPTable fills cells in order and starts a new row after colCount
                        // columns, so the layout follows the count worked out above rather than
                        // WPF row boundaries.
                        var pdfCell = new PdfPCell(); // Content setup below
                        pdfCell.Padding = 5f; // Default Padding
                        pdfCell.BorderColor = borderColor;
                        
                        if (cell.ColumnSpan > 1) pdfCell.Colspan = cell.ColumnSpan;
                        if (cell.RowSpan > 1) pdfCell.Rowspan = cell.RowSpan;
                        
                        if (cell.Background is SolidColorBrush cbrush)
                        {
                             pdfCell.BackgroundColor = new BaseColor(cbrush.Color.R, cbrush.Color.G, cbrush.Color.B, cbrush.Color.A);
                        }

                        // Add cell content
                        foreach (var block in cell.Blocks)
                        {
                             // Only paragraphs are rendered inside a cell; lists, nested tables
                             // and other blocks in a cell are left out.
                             if (block is Paragraph p)
                             {
                                 // Simplest: add paragraph to cell
                                 pdfCell.AddElement(CreatePdfParagraph(p));
                             }
                        }
                        
                        pdfTable.AddCell(pdfCell);
                    }
                }
            }

            return pdfTable;
        }
    }
}
