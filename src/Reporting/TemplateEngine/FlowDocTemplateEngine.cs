/*
 * Fills FlowDocument templates written as XAML by replacing dictionary keys found in Run text with
 * their values. Each public method parses the template afresh with LoadFlowDocument, so every call
 * works on its own tree. Render prunes tables whose keys carry no data and then replaces keys;
 * RenderRepeatingBlocks stacks one Render result per token set into a single document;
 * RenderRepeatingRows replaces shared keys and then expands each table row holding a trigger text
 * into one cloned row per row dictionary. All text lookups go through FindRuns, which walks the
 * element tree down to its Run elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;
using System.Windows.Media;

namespace Reporting.TemplateEngine
{
    public class FlowDocTemplateEngine : ITemplateEngine
    {
        public FlowDocument Render(string templateXaml, IDictionary<string, string> tokens)
        {
            var doc = LoadFlowDocument(templateXaml);
            // Pruning has to come before replacement, because it recognises dynamic tables by the
            // dictionary keys still present in the text, and replacement removes them.
            PruneDeadTables(doc.Blocks, tokens);
            var blocks = doc.Blocks.ToList();
            foreach (var block in blocks)
            {
                ReplaceTokensInRow(block, tokens);
            }
            return doc;
        }

        /// <summary>
        /// An empty batch gives an empty document with a white background; every record, the last
        /// included, is followed by a spacer paragraph with 15 units of top and bottom margin.
        /// </summary>
        public FlowDocument RenderRepeatingBlocks(string templateXaml, IEnumerable<IDictionary<string, string>> batchTokens)
        {
            var combinedDoc = new FlowDocument 
            { 
                Background = Brushes.White
            };
            
            foreach (var tokens in batchTokens)
            {
                var singleDoc = Render(templateXaml, tokens);
                var blocksToMove = singleDoc.Blocks.ToList();
                
                if (blocksToMove.Count > 0)
                {
                    // The blocks are cleared from the rendered document first, so each one is
                    // detached from its source before it is added to the combined document.
                    singleDoc.Blocks.Clear();
                    bool hasContent = false;
                    foreach (var block in blocksToMove)
                    {
                        combinedDoc.Blocks.Add(block);
                        hasContent = true;
                    }

                    // Add a spacer paragraph between record iterations
                    if (hasContent)
                    {
                        var spacer = new Paragraph
                        {
                            Margin = new Thickness(0, 15, 0, 15)
                        };
                        combinedDoc.Blocks.Add(spacer);
                    }
                }
            }
            return combinedDoc;
        }

        /// <summary>
        /// triggerMacro must not be null, since it is passed to string.Contains. Global keys are
        /// replaced before rows are cloned, so every copy already carries those values; if the
        /// trigger text is itself a global key it is replaced first and no row expands.
        /// </summary>
        public FlowDocument RenderRepeatingRows(string templateXaml, IDictionary<string, string> globalTokens, IEnumerable<Dictionary<string, string>> rowTokens, string triggerMacro)
        {
            var doc = LoadFlowDocument(templateXaml);

            // 1. Perform common replacements first
            foreach (var block in doc.Blocks.ToList())
            {
                ReplaceTokensInRow(block, globalTokens);
            }

            // 2. Find the table containing the trigger macro and duplicate rows
            var allTables = new List<Table>();
            // Only tables at the top level or inside Sections are collected, so a trigger row in a
            // table nested in a cell is not expanded.
            GetTablesRecursively(doc.Blocks, allTables);

            foreach (var table in allTables)
            {
                foreach (var rowGroup in table.RowGroups)
                {
                    // The snapshot keeps inserted clones from being revisited and lets the
                    // template row be removed without disturbing the loop.
                    var rows = rowGroup.Rows.ToList();
                    foreach (var row in rows)
                    {
                        // TextRange text spans every run of the row, so the trigger is found even
                        // when it is split across runs, unlike the per-Run key replacement.
                        var range = new TextRange(row.ContentStart, row.ContentEnd);
                        if (range.Text.Contains(triggerMacro))
                        {
                            // This is the trigger row; duplicated rows are inserted in its place
                            int rowIndex = rowGroup.Rows.IndexOf(row);

                            // Create a copy and replace tokens for each lot
                            foreach (var lotTokens in rowTokens)
                            {
                                // Clone the template row
                                string xaml = System.Windows.Markup.XamlWriter.Save(row);
                                // Round-tripping through XamlWriter and XamlReader yields a new,
                                // detached row with its own cells and content.
                                var clonedRow = (TableRow)System.Windows.Markup.XamlReader.Parse(xaml);

                                // Replace the lot-specific tokens
                                ReplaceTokensInRow(clonedRow, lotTokens);

                                // Clean up trigger macros if still there
                                CleanUnusedDynamicTokens(clonedRow);

                                // Insert the new row
                                rowGroup.Rows.Insert(rowIndex, clonedRow);
                                // Example: with the trigger row at index 2 and three row
                                // dictionaries, the clones land at 2, 3 and 4, the template row is
                                // pushed to 5 and then removed. With no dictionaries the template
                                // row is simply removed.
                                rowIndex++;
                            }

                            // Remove the template trigger row
                            rowGroup.Rows.Remove(row);
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Throws if the XAML does not parse, or, through the cast, if its root is not a
        /// FlowDocument.
        /// </summary>
        private FlowDocument LoadFlowDocument(string xaml)
        {
            using (var stringReader = new StringReader(xaml))
            using (var xmlReader = XmlReader.Create(stringReader))
            {
                return (FlowDocument)XamlReader.Load(xmlReader);
            }
        }

        /// <summary>
        /// A key is replaced only where it lies whole inside one Run, so a key split across
        /// formatted runs stays as it is. Keys are applied one after another in the dictionary's
        /// order, so a value containing a later key is replaced again; a null value becomes an
        /// empty string.
        /// </summary>
        private void ReplaceTokensInRow(TextElement element, IDictionary<string, string> dict)
        {
            var runs = FindRuns(element).ToList();
            foreach (var run in runs)
            {
                if (!string.IsNullOrEmpty(run.Text))
                {
                    string newText = run.Text;
                    foreach (var kvp in dict)
                    {
                        newText = newText.Replace(kvp.Key, kvp.Value ?? "");
                    }
                    run.Text = newText;
                }
            }
        }

        /// <summary>
        /// A run holding both "{{" and "}}" anywhere has its whole text, not only the token, set to
        /// "-"; a run "Lot {{N}}" becomes "-".
        /// </summary>
        private void CleanUnusedDynamicTokens(TableRow row)
        {
            var runs = FindRuns(row).ToList();
            foreach (var run in runs)
            {
                if (run.Text.Contains("{{") && run.Text.Contains("}}"))
                {
                    run.Text = "-";
                }
            }
        }

        /// <summary>
        /// A table is dynamic when any of its runs contains a key, and it has data when at least
        /// one such key maps to a value that is not null, blank or "-" after trimming. Dynamic
        /// tables without data are removed; otherwise rows whose keys all lack data are removed,
        /// while rows with no keys, such as headers, stay.
        /// </summary>
        private void PruneDeadTables(BlockCollection blocks, IDictionary<string, string> dict)
        {
            var tables = new List<Table>();
            GetTablesRecursively(blocks, tables);

            foreach (var table in tables)
            {
                bool isDynamicTable = false;
                bool hasData = false;

                // Check for any field tokens to identify this as a dynamic table
                var runs = FindRuns(table).ToList();
                foreach (var run in runs)
                {
                    if (!string.IsNullOrEmpty(run.Text))
                    {
                        foreach (var kvp in dict)
                        {
                            if (run.Text.Contains(kvp.Key))
                            {
                                isDynamicTable = true;
                                // Values such as "  - " or "   " count as no data, while "0"
                                // counts as data.
                                string val = kvp.Value?.Trim();
                                if (!string.IsNullOrEmpty(val) && val != "-")
                                {
                                    hasData = true;
                                }
                            }
                        }
                    }
                }

                if (isDynamicTable)
                {
                    if (!hasData)
                    {
                        // Prune completely out of the document so nothing remains (not even the table layout box)
                        if (table.Parent is FlowDocument doc)
                        {
                            doc.Blocks.Remove(table);
                        }
                        else if (table.Parent is Section sec)
                        {
                            sec.Blocks.Remove(table);
                        }
                    }
                    else
                    {
                        // Prune individual rows that don't have corresponding data
                        foreach (var rowGroup in table.RowGroups.ToList())
                        {
                            foreach (var row in rowGroup.Rows.ToList())
                            {
                                bool rowHasTokens = false;
                                bool rowHasData = false;

                                var rowRuns = FindRuns(row).ToList();
                                foreach (var run in rowRuns)
                                {
                                    if (!string.IsNullOrEmpty(run.Text))
                                    {
                                        foreach (var kvp in dict)
                                        {
                                            if (run.Text.Contains(kvp.Key))
                                            {
                                                rowHasTokens = true;
                                                string val = kvp.Value?.Trim();
                                                if (!string.IsNullOrEmpty(val) && val != "-")
                                                {
                                                    rowHasData = true;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (rowHasTokens && !rowHasData)
                                {
                                    rowGroup.Rows.Remove(row);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recurses only into Sections; tables in cells or other containers are not collected,
        /// though their runs still count toward an enclosing table that is.
        /// </summary>
        private void GetTablesRecursively(BlockCollection blocks, List<Table> result)
        {
            foreach (var block in blocks)
            {
                if (block is Table table)
                {
                    result.Add(table);
                }
                else if (block is Section section)
                {
                    GetTablesRecursively(section.Blocks, result);
                }
            }
        }

        /// <summary>
        /// Runs are yielded lazily in document order, so callers materialise the sequence before
        /// changing Run text. Bold, Italic and Hyperlink are Spans and are searched; other
        /// elements, such as List, Figure or BlockUIContainer, yield nothing, so keys in them are
        /// neither found nor replaced.
        /// </summary>
        private IEnumerable<Run> FindRuns(TextElement element)
        {
            if (element is Run run)
            {
                yield return run;
            }
            else if (element is Span span)
            {
                foreach (var inline in span.Inlines)
                {
                    foreach (var r in FindRuns(inline))
                        yield return r;
                }
            }
            else if (element is Paragraph paragraph)
            {
                foreach (var inline in paragraph.Inlines)
                {
                    foreach (var r in FindRuns(inline))
                        yield return r;
                }
            }
            else if (element is Section section)
            {
                foreach (var block in section.Blocks)
                {
                    foreach (var r in FindRuns(block))
                        yield return r;
                }
            }
            else if (element is Table table)
            {
                foreach (var rowGroup in table.RowGroups)
                {
                    foreach (var row in rowGroup.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            foreach (var r in FindRuns(cell))
                                yield return r;
                        }
                    }
                }
            }
            else if (element is TableCell cell)
            {
                foreach (var block in cell.Blocks)
                {
                    foreach (var r in FindRuns(block))
                        yield return r;
                }
            }
            else if (element is TableRow row)
            {
                foreach (var rowCell in row.Cells)
                {
                    foreach (var r in FindRuns(rowCell))
                        yield return r;
                }
            }
        }
    }
}
