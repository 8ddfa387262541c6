using System;

namespace Reporting.Models
{
    /// <summary>
    /// Armazena o texto XAML do modelo de relatório (FlowDocumentXaml).
    /// </summary>
    public class ReportTemplate
    {
        /// <summary>
        /// Empty defaults keep consumers from receiving null strings.
        /// </summary>
        public string Name { get; set; } = "";
        public string ReportType { get; set; } = "";
        public string FlowDocumentXaml { get; set; } = "";
        /// <summary>
        /// Local time at construction, not UTC.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
