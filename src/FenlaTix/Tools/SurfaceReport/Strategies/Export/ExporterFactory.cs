/*
 * Finds the report exporter whose Format matches while ignoring case, so "pdf" selects the
 * exporter whose Format is "PDF". The first match wins, and finding none throws
 * InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Export
{
    public sealed class ExporterFactory
    {
        private readonly List<IReportExporterStrategy> _strategies;

        public ExporterFactory(IEnumerable<IReportExporterStrategy> strategies)
        {
            _strategies = strategies.ToList();
        }

        public IReportExporterStrategy Get(string format)
        {
            return _strategies.First(s => s.Format.Equals(format, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
