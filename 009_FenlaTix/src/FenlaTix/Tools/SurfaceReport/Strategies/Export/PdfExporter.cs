using System.Collections.Generic;
using System.IO;
using FenlaTix.Tools.SurfaceReport.Model;
using FenlaTix.Tools.SurfaceReport.Services;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Export
{
    /// <summary>
    /// Resolves macros in the template and writes the result as plain text to outputPath.
    /// </summary>
    public sealed class PdfExporter : IReportExporterStrategy
    {
        public string Format => "PDF";

        public void Export(ReportTemplate template, string outputPath, IDictionary<string, string> resolvedValues)
        {
            // Formatting is lost here because only the document's plain text is extracted before
            // the macros are replaced.
            var text = TemplateMacroResolver.ToPlainTextAndResolve(template.Document, resolvedValues);

            File.WriteAllText(outputPath, text);
        }
    }
}
