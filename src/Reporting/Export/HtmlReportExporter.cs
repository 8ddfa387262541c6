/*
 * Turns a FlowDocument into one self-contained HTML page saved as UTF-8. Export writes a fixed
 * head with base styles, then ProcessBlock walks the blocks recursively. Paragraph inlines go to
 * ProcessInline and tables to ProcessTable, which calls back into ProcessBlock for cell contents.
 * Output builds up in one StringBuilder in document order and reaches disk only at the end. Images
 * are embedded as base64 data URIs, so the page needs no side files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Reporting.Export
{
    public class HtmlReportExporter : IReportExporter
    {
        public string Name => "HTML (.html)";
        public string DefaultExtension => ".html";

        public void Export(FlowDocument document, string outputPath)
        {
            StringBuilder html = new StringBuilder();

            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang=\"pt-BR\">");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset=\"utf-8\">");
            html.AppendLine("    <title>Relatório PitModeler</title>");
            html.AppendLine("    <style>");
            html.AppendLine("        body { font-family: Arial, sans-serif; padding: 30px; color: #333; }");
            html.AppendLine("        table { border-collapse: collapse; width: 100%; margin: 15px 0; }");
            html.AppendLine("        td { padding: 8px; }");
            html.AppendLine("        p { margin: 0 0 10px 0; }");
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");

            foreach (var block in document.Blocks)
            {
                ProcessBlock(block, html);
            }

            html.AppendLine("</body>");
            html.AppendLine("</html>");

            File.WriteAllText(outputPath, html.ToString(), Encoding.UTF8);
        }

        private void ProcessBlock(Block block, StringBuilder html)
        {
            if (block is Paragraph para)
            {
                // Lowercased TextAlignment names match CSS: Left, Right, Center and Justify become
                // left, right, center and justify.
                string textAlign = para.TextAlignment.ToString().ToLower();
                if (textAlign == "justify") textAlign = "justify";

                // Extrai a margem inferior diretamente para que o espaçamento de linha no HTML 
                // seja idêntico ao espaçamento de parágrafo/linha utilizado no AutoCAD
                double marginBottom = !double.IsNaN(para.Margin.Bottom) ? para.Margin.Bottom : 10.0;
                // Invariant culture keeps a dot as the decimal separator, so a 7.5 margin prints
                // as 7.5px and not 7,5px, which CSS would not parse.
                html.Append($"<p style=\"text-align: {textAlign}; margin-bottom: {marginBottom.ToString(System.Globalization.CultureInfo.InvariantCulture)}px;\">");
                foreach (var inline in para.Inlines)
                {
                    ProcessInline(inline, html);
                }
                html.AppendLine("</p>");
            }
            else if (block is Section section)
            {
                // Sections add no markup; their blocks are emitted in place.
                foreach (var innerBlock in section.Blocks)
                {
                    ProcessBlock(innerBlock, html);
                }
            }
            else if (block is Table table)
            {
                ProcessTable(table, html);
            }
            else if (block is BlockUIContainer uiContainer)
            {
                // Retorna a Linha Horizontal para o arquivo HTML
                if (uiContainer.Child is Border border && border.Tag as string == "HorizontalLine")
                {
                    // Any other UI child of a BlockUIContainer produces no output.
                    html.AppendLine("<hr style=\"border: 0; border-top: 1px solid #808080; margin: 15px 0;\" />");
                }
            }
            else if (block is List list)
            {
                // Every List becomes a <ul>, whatever its marker style; items may hold any block,
                // including nested lists.
                html.AppendLine("<ul>");
                foreach (var listItem in list.ListItems)
                {
                    html.AppendLine("<li>");
                    foreach (var innerBlock in listItem.Blocks)
                    {
                        ProcessBlock(innerBlock, html);
                    }
                    html.AppendLine("</li>");
                }
                html.AppendLine("</ul>");
            }
        }

        private void ProcessInline(Inline inline, StringBuilder html)
        {
            if (inline is Run run)
            {
                if (string.IsNullOrEmpty(run.Text)) return;

                // Encoding runs before line breaks become <br/>, so the inserted tags are not
                // escaped. CR is removed afterwards, so CRLF yields a single <br/>.
                string encodedText = System.Net.WebUtility.HtmlEncode(run.Text);
                encodedText = encodedText.Replace("\n", "<br/>").Replace("\r", "");

                var styles = new StringBuilder();

                // FontWeight, FontStyle and Foreground inherit in WPF, so formatting from an
                // enclosing Bold or Italic reaches the run through these values.
                if (run.FontWeight == FontWeights.Bold || run.FontWeight == FontWeights.DemiBold || run.FontWeight == FontWeights.SemiBold)
                    styles.Append("font-weight: bold; ");

                if (run.FontStyle == FontStyles.Italic || run.FontStyle == FontStyles.Oblique)
                    styles.Append("font-style: italic; ");

                // Written as #RRGGBB with alpha dropped; non-solid brushes give no color.
                if (run.Foreground is SolidColorBrush brush)
                    styles.Append($"color: #{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}; ");

                if (run.FontFamily != null)
                    styles.Append($"font-family: '{run.FontFamily.Source}', sans-serif; ");

                // WPF sizes are device-independent units of 1/96 inch, the same length as a CSS
                // pixel, so the number is copied unchanged.
                if (!double.IsNaN(run.FontSize) && run.FontSize > 0)
                    styles.Append($"font-size: {run.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; ");

                html.Append($"<span style=\"{styles}\">{encodedText}</span>");
            }
            else if (inline is Span span)
            {
                // Bold, Italic, Underline and Hyperlink derive from Span, so their text is reached
                // here, though the wrapper adds no tag of its own.
                foreach (var innerInline in span.Inlines)
                    ProcessInline(innerInline, html);
            }
            else if (inline is LineBreak)
            {
                html.Append("<br/>");
            }
            else if (inline is InlineUIContainer cont)
            {
                // Traduzindo as imagens inseridas para Base64 no HTML
                if (cont.Child is Image img)
                {
                    string imgPath = img.Tag as string;
                    if (string.IsNullOrEmpty(imgPath) && img.Source != null)
                        imgPath = img.Source.ToString().Replace("file:///", "").Replace("/", "\\");

                    if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
                    {
                        // Read errors are swallowed, so an unreadable image is simply left out.
                        try
                        {
                            string base64 = Convert.ToBase64String(File.ReadAllBytes(imgPath));
                            // The extension becomes the MIME subtype, with jpg mapped to jpeg.
                            string ext = Path.GetExtension(imgPath).Replace(".", "").ToLower();
                            if (ext == "jpg") ext = "jpeg";
                            string stylesImg = "";
                            // Width and height are emitted only when positive; NaN means auto size
                            // in WPF, so the browser then uses the image's own size.
                            if (!double.IsNaN(img.Width) && img.Width > 0) stylesImg += $"width: {img.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; ";
                            if (!double.IsNaN(img.Height) && img.Height > 0) stylesImg += $"height: {img.Height.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; ";
                            html.Append($"<img src=\"data:image/{ext};base64,{base64}\" style=\"{stylesImg}\" />");
                        }
                        catch { }
                    }
                }
            }
        }

        private void ProcessTable(Table table, StringBuilder html)
        {
            // The default border is 1px black. A solid BorderBrush replaces the color, and the
            // same style is reused for every cell.
            string borderStyle = "1px solid #000000";
            if (table.BorderBrush is SolidColorBrush brBrush)
                borderStyle = $"1px solid #{brBrush.Color.R:X2}{brBrush.Color.G:X2}{brBrush.Color.B:X2}";

            html.AppendLine($"<table style=\"border: {borderStyle};\">");

            foreach (var rowGroup in table.RowGroups)
            {
                html.AppendLine("<tbody>");
                foreach (var row in rowGroup.Rows)
                {
                    html.AppendLine("<tr>");
                    foreach (var cell in row.Cells)
                    {
                        var cellAttributes = new StringBuilder();
                        // Span attributes are written only above 1. The browser lays out spanned
                        // cells itself, so no grid map is needed here.
                        if (cell.ColumnSpan > 1) cellAttributes.Append($" colspan=\"{cell.ColumnSpan}\"");
                        if (cell.RowSpan > 1) cellAttributes.Append($" rowspan=\"{cell.RowSpan}\"");

                        var cellStyles = new StringBuilder();
                        cellStyles.Append($"border: {borderStyle}; ");

                        if (cell.Background is SolidColorBrush bgBrush)
                            cellStyles.Append($"background-color: #{bgBrush.Color.R:X2}{bgBrush.Color.G:X2}{bgBrush.Color.B:X2}; ");

                        html.AppendLine($"<td{cellAttributes} style=\"{cellStyles}\">");

                        foreach (var innerBlock in cell.Blocks)
                        {
                            // Cell blocks go through ProcessBlock, so paragraphs inside cells
                            // become <p> elements with their own alignment and margin.
                            ProcessBlock(innerBlock, html);
                        }

                        html.AppendLine("</td>");
                    }
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</tbody>");
            }
            html.AppendLine("</table>");
        }
    }
}
