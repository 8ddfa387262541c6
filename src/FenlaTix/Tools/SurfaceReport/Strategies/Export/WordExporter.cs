using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;
using FenlaTix.Tools.SurfaceReport.Services;
using Reporting.Export;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Export
{
    /// <summary>
    /// Resolves macros in the template and writes the document as a Word (.docx) file to outputPath.
    /// </summary>
    public sealed class WordExporter : IReportExporterStrategy
    {
        public string Format => "WORD";

        public void Export(ReportTemplate template, string outputPath, IDictionary<string, string> resolvedValues)
        {
            new WordReportExporter().Export(TemplateMacroResolver.Resolve(template.Document, resolvedValues), outputPath);
        }
    }
}
