/*
 * Contract for storing report templates by name in a templates directory, plus separate calls to
 * save or load a template at an explicit file path.
 */
using System.Collections.Generic;
using Reporting.Models;

namespace Reporting.Storage
{
    public interface ITemplateRepository
    {
        string TemplatesDirectory { get; }
        IEnumerable<ReportTemplate> List();
        void Save(ReportTemplate template);
        ReportTemplate Load(string name);
        void SaveToPath(ReportTemplate template, string filePath);
        ReportTemplate LoadFromPath(string filePath);
    }
}
