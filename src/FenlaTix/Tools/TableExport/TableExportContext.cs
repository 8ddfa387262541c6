/*
 * Holds one export strategy fixed at construction and forwards Export, DefaultExtension and
 * FormatId to it; a null strategy is rejected at once.
 */
using System;

namespace FenlaTix.Tools.TableExport
{
    public sealed class TableExportContext
    {
        private readonly ITableExportStrategy _strategy;

        public TableExportContext(ITableExportStrategy strategy)
        {
            _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        }

        public void Export(TableModel model, string outputPath)
        {
            _strategy.Export(model, outputPath);
        }

        public string DefaultExtension => _strategy.DefaultExtension;
        public string FormatId => _strategy.FormatId;
    }
}
