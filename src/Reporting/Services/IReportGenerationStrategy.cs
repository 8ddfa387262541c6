/*
 * Contract for one way of building a report. It says which token providers it supports and renders
 * a template with the engine over the given objects and settings.
 */
using Reporting.Models;
using Reporting.Providers;
using Reporting.TemplateEngine;
using System.Collections.Generic;
using System.Windows.Documents;

namespace Reporting.Services
{
    public interface IReportGenerationStrategy
    {
        bool CanHandle(ICivilObjectTokenProvider provider);
        FlowDocument Generate(ICivilObjectTokenProvider provider, ITemplateEngine engine, string templateXaml, List<object> civilObjects, ReportFormatSettings settings);
    }
}
