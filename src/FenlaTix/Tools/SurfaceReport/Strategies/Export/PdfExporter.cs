using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;
using FenlaTix.Tools.SurfaceReport.Services;
using Reporting.Export;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Export
{
    /// <summary>
    /// Resolves macros in the template and writes the document as a PDF to outputPath.
    /// </summary>
    public sealed class PdfExporter : IReportExporterStrategy
    {
        public string Format => "PDF";

        public void Export(ReportTemplate template, string outputPath, IDictionary<string, string> resolvedValues)
        {
            new PdfReportExporter().Export(TemplateMacroResolver.Resolve(template.Document, resolvedValues), outputPath);
        }
    }
}
