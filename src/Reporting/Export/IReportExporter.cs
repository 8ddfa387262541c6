/*
 * Contract for writing a rendered flow document to a file path, exposing a display name and a
 * default file extension.
 */
using System.Windows.Documents;

namespace Reporting.Export
{
    public interface IReportExporter
    {
        string Name { get; }
        string DefaultExtension { get; }
        void Export(FlowDocument document, string outputPath);
    }
}
