/*
 * Produces a surface report for a TIN or TIN volume surface. Tokens resolved from the first
 * selected object fill the template in a single render, with no repeated rows.
 */
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;
using Reporting.Services;
using Reporting.TemplateEngine;
using Reporting.Providers;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace Reporting.Generation.Estrategies
{
    public class SurfaceReportStrategy : IReportGenerationStrategy
    {
        public bool CanHandle(ICivilObjectTokenProvider provider)
        {
            return provider is TinSurfaceTokenProvider || provider is TinVolumeSurfaceTokenProvider;
        }

        public FlowDocument Generate(ICivilObjectTokenProvider provider, ITemplateEngine engine, string templateXaml, List<object> civilObjects, ReportFormatSettings settings)
        {
            var surface = civilObjects.FirstOrDefault();
            // Null when nothing is selected; later objects in the list are not used.
            if (surface == null) return null;

            var globalTokens = provider.ResolveAll(surface, settings);

            return engine.Render(templateXaml, globalTokens);
        }
    }
}
