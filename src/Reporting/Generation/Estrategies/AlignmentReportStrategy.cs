/*
 * Builds an alignment report from the first selected object, if it is an Alignment. That object
 * supplies both document-wide tokens and per-station rows, which the engine renders with
 * {{Estaca}} as the repeating-row macro.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Providers;
using Reporting.Models;
using Reporting.Services;
using Reporting.TemplateEngine;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace Reporting.Generation.Estrategies
{
    public class AlignmentReportStrategy : IReportGenerationStrategy
    {
        public bool CanHandle(ICivilObjectTokenProvider provider)
        {
            return provider is AlignmentTokenProvider;
        }

        public FlowDocument Generate(ICivilObjectTokenProvider provider, ITemplateEngine engine, string templateXaml, List<object> civilObjects, ReportFormatSettings settings)
        {
            // CanHandle admits only AlignmentTokenProvider; any other provider type makes this
            // cast throw.
            var alignmentProvider = (AlignmentTokenProvider)provider;
            var alignment = civilObjects.FirstOrDefault() as Alignment;
            // Null when the list is empty or its first item is not an Alignment; other selected
            // objects are ignored.
            if (alignment == null) return null;

            var globalTokens = alignmentProvider.ResolveAll(alignment, settings);
            var stationsData = alignmentProvider.ResolveStations(alignment, settings);

            return engine.RenderRepeatingRows(templateXaml, globalTokens, stationsData, "{{Estaca}}");
        }
    }
}
