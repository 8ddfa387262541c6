/*
 * Plain table data for the exporters; the column count comes from Headers alone, and a null list
 * counts as zero.
 */
using System.Collections.Generic;

namespace FenlaTix.Tools.TableExport
{
    public sealed class TableModel
    {
        public string Title { get; set; } = "";
        public IReadOnlyList<string> Headers { get; set; } = new List<string>();
        public IReadOnlyList<IReadOnlyList<string>> Rows { get; set; } = new List<IReadOnlyList<string>>();

        public int ColumnCount => Headers?.Count ?? 0;
        public int RowCount => Rows?.Count ?? 0;
    }
}
