/*
 * Converts a WPF FlowDocument into a .docx file with the Open XML SDK. Export creates the package,
 * keeps its main document part in a field, and walks the top-level blocks. ProcessBlock sends each
 * block to paragraph, table or horizontal-rule code, or flattens it into its child blocks, and
 * ProcessInline turns inlines into Word runs, breaks and embedded pictures. Table cells call back
 * into ProcessBlock for their content. The picture code relies on Export having set the main-part
 * field first. Block and inline types that no branch matches produce no output.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WpfImage = System.Windows.Controls.Image;
using WpfBorder = System.Windows.Controls.Border;
using D = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using Word = DocumentFormat.OpenXml.Wordprocessing;
using Thickness = System.Windows.Thickness;
using TextAlignment = System.Windows.TextAlignment;
using WpfParagraph = System.Windows.Documents.Paragraph;
using WpfRun = System.Windows.Documents.Run;
using WpfTable = System.Windows.Documents.Table;
using WpfTableRow = System.Windows.Documents.TableRow;
using WpfTableCell = System.Windows.Documents.TableCell;

namespace Reporting.Export
{
    public class WordReportExporter : IReportExporter
    {
        public string Name => "Word (.docx)";
        public string DefaultExtension => ".docx";

        /// <summary>
        /// Set by Export to the package being written and read by ProcessInline to add image parts
        /// and get their relationship ids.
        /// </summary>
        private MainDocumentPart _mainPart;

        /// <summary>
        /// Only forwards to Append and adds no checks of its own; every tree-building step in the
        /// class goes through it, so the order of calls is the order of child elements in the
        /// output.
        /// </summary>
        private static void SafeAppend(OpenXmlElement parent, OpenXmlElement child)
        {
            parent.Append(child);
        }

        public void Export(FlowDocument document, string outputPath)
        {
            // Disposing the package at the end of the using block closes it and writes the file.
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                // Stored before any block is processed, because images found inside paragraphs or
                // table cells add their parts through this field.
                _mainPart = mainPart;

                var documentRoot = new Document();
                var body = new Body();
                SafeAppend(documentRoot, body);
                mainPart.Document = documentRoot;

                // Only top-level blocks are walked here; nested blocks are reached by recursion in
                // ProcessBlock.
                foreach (Block block in document.Blocks)
                {
                    ProcessBlock(block, body);
                }

                // Serializes the built tree into the main part before the using block closes the
                // package.
                mainPart.Document.Save();
            }
        }

        /// <summary>
        /// Appends the Word form of one block to parentElement, which is either the body or a table
        /// cell. Sections and lists are flattened: their child blocks go straight into the same
        /// parent, so list items come out as plain paragraphs without bullets or numbering.
        /// </summary>
        private void ProcessBlock(Block block, OpenXmlElement parentElement)
        {
            if (block is WpfParagraph p)
            {
                SafeAppend(parentElement, CreateWordParagraph(p));
            }
            else if (block is Section s)
            {
                foreach (var childBlock in s.Blocks)
                    ProcessBlock(childBlock, parentElement);
            }
            else if (block is WpfTable t)
            {
                SafeAppend(parentElement, CreateWordTable(t));
            }
            else if (block is BlockUIContainer ui && ui.Child is WpfBorder border && border.Tag as string == "HorizontalLine")
            {
                // A rule is recognised only as a container whose child is a Border tagged with the
                // string HorizontalLine; other UI containers are skipped. It becomes an empty
                // paragraph with a grey bottom border of size 12 eighths of a point (1.5 pt), set
                // 1 pt below the text.
                var line = new Word.Paragraph();
                var pPr = new ParagraphProperties();
                var borders = new ParagraphBorders();
                SafeAppend(borders, new BottomBorder()
                {
                    Val = BorderValues.Single,
                    Size = 12,
                    Space = 1,
                    Color = "808080"
                });
                SafeAppend(pPr, borders);
                SafeAppend(line, pPr);
                SafeAppend(parentElement, line);
            }
            else if (block is List list)
            {
                foreach (var item in list.ListItems)
                {
                    foreach (var subBlock in item.Blocks)
                        ProcessBlock(subBlock, parentElement);
                }
            }
        }

        /// <summary>
        /// Paragraph properties are appended before any run, because Word expects them as the
        /// paragraph's first child.
        /// </summary>
        private Word.Paragraph CreateWordParagraph(WpfParagraph wpfParagraph)
        {
            var p = new Word.Paragraph();
            var pPr = new ParagraphProperties();

            SafeAppend(pPr, new Justification()
            {
                Val = GetWordJustification(wpfParagraph.TextAlignment)
            });

            if (!double.IsNaN(wpfParagraph.Margin.Bottom) && wpfParagraph.Margin.Bottom > 0)
            {
                // WPF margins are in 1/96-inch units and Word spacing is in twentieths of a point;
                // one unit is 0.75 pt, which is 15 twentieths. For example, a bottom margin of 10
                // gives After = 150, or 7.5 pt. A zero or NaN margin writes no spacing element.
                int spaceAfter = (int)(wpfParagraph.Margin.Bottom * 15);
                SafeAppend(pPr, new SpacingBetweenLines() { After = spaceAfter.ToString() });
            }

            SafeAppend(p, pPr);

            foreach (var inline in wpfParagraph.Inlines)
            {
                ProcessInline(inline, p);
            }

            return p;
        }

        /// <summary>
        /// Spans, which include WPF Bold, Italic and Hyperlink, are not written themselves; their
        /// children are visited. Because WPF font properties inherit, each inner run already
        /// reports the span's formatting when CreateWordRun reads it. Runs with null or empty text
        /// produce nothing.
        /// </summary>
        private void ProcessInline(Inline inline, Word.Paragraph wordParagraph)
        {
            if (inline is WpfRun run && !string.IsNullOrEmpty(run.Text))
            {
                SafeAppend(wordParagraph, CreateWordRun(run.Text, run));
                return;
            }

            if (inline is Span span)
            {
                foreach (var child in span.Inlines)
                    ProcessInline(child, wordParagraph);
                return;
            }

            if (inline is LineBreak)
            {
                var r = new Word.Run();
                SafeAppend(r, new Break());
                SafeAppend(wordParagraph, r);
                return;
            }

            if (inline is InlineUIContainer uiContainer && uiContainer.Child is WpfImage wpfImage)
            {
                string imgPath = wpfImage.Tag as string;

                if (string.IsNullOrEmpty(imgPath) && wpfImage.Source != null)
                    imgPath = wpfImage.Source.ToString().Replace("file:///", "").Replace("/", "\\");

                // Images whose path is empty or not found on disk are dropped without output.
                if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
                {
                    try
                    {
                        // The image bytes are copied into a new part of the package, and that
                        // part's relationship id is what the picture's blip refers to.
                        ImagePart imagePart = _mainPart.AddImagePart(ImagePartType.Jpeg);
                        using (FileStream stream = new FileStream(imgPath, FileMode.Open, FileAccess.Read))
                        {
                            imagePart.FeedData(stream);
                        }
                        string relId = _mainPart.GetIdOfPart(imagePart);

                        // At 96 DPI one pixel is 914400 / 96 = 9525 EMU. For example, a width of
                        // 100 gives 952500 EMU. An unset (NaN) size takes the image's own.
                        long emuWidth = (long)((double.IsNaN(wpfImage.Width) ? wpfImage.Source.Width : wpfImage.Width) * 9525);
                        long emuHeight = (long)((double.IsNaN(wpfImage.Height) ? wpfImage.Source.Height : wpfImage.Height) * 9525);

                        // The drawing is wrapped in its own run, because a drawing cannot sit
                        // directly in a paragraph.
                        var r = new Word.Run();
                        SafeAppend(r, CreateWordImage(relId, emuWidth, emuHeight));
                        SafeAppend(wordParagraph, r);
                    }
                    catch { /* Ignora erro de imagem */ }
                }
            }
        }

        /// <summary>
        /// Builds an inline DrawingML picture of the given EMU size that shows the image part named
        /// by relationshipId. The same width and height go into both the inline extent, which sets
        /// the space taken in the line, and the picture's transform, which sets the drawn size.
        /// </summary>
        private OpenXmlElement CreateWordImage(string relationshipId, long emuWidth, long emuHeight)
        {
            var element = new Word.Drawing();
            var inline = new DW.Inline()
            {
                DistanceFromTop = 0, DistanceFromBottom = 0,
                DistanceFromLeft = 0, DistanceFromRight = 0
            };

            var extent = new DW.Extent() { Cx = emuWidth, Cy = emuHeight };
            SafeAppend(inline, extent);
            SafeAppend(inline, new DW.EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L });
            SafeAppend(inline, new DW.DocProperties() { Id = 1U, Name = "Logo" });

            var graphic = new D.Graphic();
            var graphicData = new D.GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" };

            var pic = new PIC.Picture();

            var nvPicPr = new PIC.NonVisualPictureProperties();
            SafeAppend(nvPicPr, new PIC.NonVisualDrawingProperties() { Id = 0U, Name = "Imagem" });
            SafeAppend(nvPicPr, new PIC.NonVisualPictureDrawingProperties());
            SafeAppend(pic, nvPicPr);

            var blipFill = new PIC.BlipFill();
            SafeAppend(blipFill, new D.Blip() { Embed = relationshipId });
            // Stretch with a fill rectangle scales the image to fill the extents set below,
            // whatever its pixel size.
            SafeAppend(blipFill, new D.Stretch(new D.FillRectangle()));
            SafeAppend(pic, blipFill);

            var shapeProperties = new PIC.ShapeProperties();
            var xfrm = new D.Transform2D();
            SafeAppend(xfrm, new D.Offset() { X = 0L, Y = 0L });
            SafeAppend(xfrm, new D.Extents() { Cx = emuWidth, Cy = emuHeight });
            SafeAppend(shapeProperties, xfrm);
            SafeAppend(shapeProperties, new D.PresetGeometry(new D.AdjustValueList()) { Preset = D.ShapeTypeValues.Rectangle });
            SafeAppend(pic, shapeProperties);

            SafeAppend(graphicData, pic);
            SafeAppend(graphic, graphicData);
            SafeAppend(inline, graphic);

            SafeAppend(element, inline);
            return element;
        }

        private Word.Run CreateWordRun(string text, TextElement element)
        {
            var run = new Word.Run();
            var runProperties = new RunProperties();

            // A null FontFamily falls back to Arial; the same name is used for ASCII, high-ANSI
            // and complex-script text.
            string fontName = element.FontFamily?.Source ?? "Arial";
            SafeAppend(runProperties, new RunFonts() { Ascii = fontName, HighAnsi = fontName, ComplexScript = fontName });

            // Word sizes are in half-points and a WPF unit is 0.75 pt, so the factor is 1.5:
            // FontSize 16 gives 24, i.e. 12 pt. A NaN or non-positive result falls back to 24.
            double wpfSize = element.FontSize * 1.5;
            if (double.IsNaN(wpfSize) || wpfSize <= 0) wpfSize = 24;

            // The run properties follow the schema's order: fonts, bold, italic, colour, size.
            // Demi-bold and semi-bold weights are also written as bold, because Word has only an
            // on/off bold setting.
            if (element.FontWeight == FontWeights.Bold || element.FontWeight == FontWeights.DemiBold || element.FontWeight == FontWeights.SemiBold)
                SafeAppend(runProperties, new Word.Bold());

            if (element.FontStyle == FontStyles.Italic || element.FontStyle == FontStyles.Oblique)
                SafeAppend(runProperties, new Word.Italic());

            if (element.Foreground is SolidColorBrush fgBrush)
            {
                // Only solid brushes are converted, with alpha dropped: R=255 G=0 B=128 gives
                // FF0080. Other brush types leave the colour unset.
                string hex = string.Format("{0:X2}{1:X2}{2:X2}", fgBrush.Color.R, fgBrush.Color.G, fgBrush.Color.B);
                SafeAppend(runProperties, new Word.Color() { Val = hex });
            }

            SafeAppend(runProperties, new FontSize() { Val = ((int)Math.Round(wpfSize)).ToString() });

            SafeAppend(run, runProperties);

            // \r\n is listed first so a CRLF pair splits once rather than twice. Each line becomes
            // a Text element, with a Break between lines but not after the last one; e.g. a\nb
            // gives a, break, b.
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                string lineText = lines[i];
                var wordText = new Text(lineText);

                // Leading, trailing or doubled spaces are marked preserve, because otherwise XML
                // whitespace handling lets Word trim or collapse them.
                if (lineText.StartsWith(" ") || lineText.EndsWith(" ") || lineText.Contains("  "))
                    wordText.Space = SpaceProcessingModeValues.Preserve;

                SafeAppend(run, wordText);

                if (i < lines.Length - 1)
                    SafeAppend(run, new Break());
            }

            return run;
        }

        /// <summary>
        /// Justify maps to Word's both-sides justification; any other alignment falls back to Left.
        /// </summary>
        private JustificationValues GetWordJustification(TextAlignment wpfAlignment)
        {
            switch (wpfAlignment)
            {
                case TextAlignment.Left: return JustificationValues.Left;
                case TextAlignment.Center: return JustificationValues.Center;
                case TextAlignment.Right: return JustificationValues.Right;
                case TextAlignment.Justify: return JustificationValues.Both;
                default: return JustificationValues.Left;
            }
        }
    
        /// <summary>
        /// Builds a Word table from the first row group only; any further row groups are ignored.
        /// Row spans are carried through mergedCells: a cell that spans down starts a vertical
        /// merge and registers its grid column in each row it covers. Those rows then insert
        /// continuation cells at that column as their own cells are laid out.
        /// </summary>
        private Word.Table CreateWordTable(WpfTable wpfTable)
        {
            var wordTable = new Word.Table();
            var tableProperties = new TableProperties();

            // Pega a cor da borda do WPF ou usa Preto por padrão
            string colorHex = "000000";
            if (wpfTable.BorderBrush is SolidColorBrush bBrush)
            {
                colorHex = string.Format("{0:X2}{1:X2}{2:X2}", bBrush.Color.R, bBrush.Color.G, bBrush.Color.B);
            }

            var borders = new TableBorders();
            // Configura as 6 bordas do padrão Word
            SafeAppend(borders, new TopBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });
            SafeAppend(borders, new BottomBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });
            SafeAppend(borders, new LeftBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });
            SafeAppend(borders, new RightBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });
            SafeAppend(borders, new InsideHorizontalBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });
            SafeAppend(borders, new InsideVerticalBorder() { Val = BorderValues.Single, Size = 4, Color = colorHex });

            // Border size 4 is in eighths of a point, so every table line is 0.5 pt.
            SafeAppend(tableProperties, borders);

            // Ajusta a largura da tabela para ocupar o espaço da página
            SafeAppend(tableProperties, new TableWidth() { Type = TableWidthUnitValues.Pct, Width = "5000" });
            // Table properties are appended before any row, as Word expects them first.
            SafeAppend(wordTable, tableProperties);

            // Dicionário para controlar as células mescladas pra baixo (RowSpan): linha -> coluna -> ColumnSpan
            var mergedCells = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, int>>();

            // A table with no row groups yields a table element with properties but no rows.
            if (wpfTable.RowGroups.Count > 0)
            {
                var wpfRows = wpfTable.RowGroups[0].Rows;

                for (int i = 0; i < wpfRows.Count; i++)
                {
                    var wpfRow = wpfRows[i];
                    var wordRow = new Word.TableRow();

                    // Grid column where the row's next cell starts.
                    int column = 0;

                    // 1. Cria o espaço fantasma para as colunas mescladas da linha que estão "vindas" de cima
                    void AddContinuationCells()
                    {
                        // Declared inside the row loop so it sees the current row index i, the
                        // running column and wordRow. Rows that no earlier cell spans into get no
                        // continuation cells.
                        if (!mergedCells.ContainsKey(i)) return;
                        // Continuation cells are added at the grid column of the spanning cell
                        // above them, before the real cell that would start there.
                        while (mergedCells[i].TryGetValue(column, out int span))
                        {
                            var emptyCell = new Word.TableCell();
                            var cellProps = new TableCellProperties();

                            if (span > 1)
                            {
                                SafeAppend(cellProps, new GridSpan() { Val = span });
                            }

                            // Essa é a mágica do Word: marca a célula de baixo como continuação da de cima
                            // (after GridSpan, in the schema's order)
                            SafeAppend(cellProps, new VerticalMerge() { Val = MergedCellValues.Continue });

                            SafeAppend(emptyCell, cellProps);
                            SafeAppend(emptyCell, new Word.Paragraph()); // Parágrafo vazio obrigatório
                            SafeAppend(wordRow, emptyCell);
                            // Advancing by the span lets the while loop find a second spanned
                            // block directly after the first; e.g. spans registered at columns 0
                            // and 1 give two continuation cells in a row.
                            column += span;
                        }
                    }
                    // Called before the first real cell so that a span registered at grid column 0
                    // is placed first.
                    AddContinuationCells();

                    // 2. Processa as células reais vindas do seu relatório WPF
                    foreach (var wpfCell in wpfRow.Cells)
                    {
                        var wordCell = new Word.TableCell();
                        var cellProps = new TableCellProperties();
                        // Cell properties are appended in schema order: width, grid span, vertical
                        // merge, then shading.
                        SafeAppend(cellProps, new TableCellWidth() { Type = TableWidthUnitValues.Auto });

                        // Aplica mescla HORIZONTAL (Colunas: ex. texto do título atravessando 2 colunas)
                        if (wpfCell.ColumnSpan > 1)
                        {
                            SafeAppend(cellProps, new GridSpan() { Val = wpfCell.ColumnSpan });
                        }

                        // Aplica mescla VERTICAL (Linhas: ex. logotipo atravessando a célula de baixo)
                        if (wpfCell.RowSpan > 1)
                        {
                            SafeAppend(cellProps, new VerticalMerge() { Val = MergedCellValues.Restart });

                            // Registra no dicionário que a PRÓXIMA linha precisa de um buraco nesta coluna
                            for (int r = i + 1; r < i + wpfCell.RowSpan; r++)
                            {
                                if (!mergedCells.ContainsKey(r))
                                {
                                    mergedCells[r] = new System.Collections.Generic.Dictionary<int, int>();
                                }
                                // The rows covered are i+1 up to i+RowSpan-1. For example, a cell
                                // in row 2 at column 1 with RowSpan 3 and ColumnSpan 2 sets
                                // mergedCells[3][1] and mergedCells[4][1] to 2. The key is the
                                // column before it is advanced past this cell.
                                mergedCells[r][column] = wpfCell.ColumnSpan;
                            }
                        }

                        // Aplica a cor de fundo da célula
                        if (wpfCell.Background is SolidColorBrush bgBrush)
                        {
                            string fillHex = string.Format("{0:X2}{1:X2}{2:X2}", bgBrush.Color.R, bgBrush.Color.G, bgBrush.Color.B);
                            SafeAppend(cellProps, new Shading() { Val = ShadingPatternValues.Clear, Fill = fillHex });
                        }

                        SafeAppend(wordCell, cellProps);

                        // Processa o conteúdo de texto/imagem de dentro da célula
                        bool hasContent = false;
                        // Cell content goes through ProcessBlock, so paragraphs, tables and images
                        // are handled the same way as in the body.
                        foreach (var block in wpfCell.Blocks)
                        {
                            ProcessBlock(block, wordCell);
                            hasContent = true;
                        }

                        // Word needs at least one block in every cell, so a cell with no blocks
                        // gets an empty paragraph.
                        if (!hasContent) SafeAppend(wordCell, new Word.Paragraph());

                        SafeAppend(wordRow, wordCell);
                        // The column moves past this cell's full span before the check below runs.
                        column += wpfCell.ColumnSpan;
                        // Fills in any spanned column that starts right after this cell. Example:
                        // row 0 had a RowSpan 2 cell at column 1, and row 1 has cell A at column
                        // 0; after A the column is 1, so a continuation cell follows A.
                        AddContinuationCells();
                    }

                    SafeAppend(wordTable, wordRow);
                }
            }

            return wordTable;
        }
    }

   
}
