using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Markup;
using Reporting.TemplateEngine;

namespace FenlaTix.Tools.SurfaceReport.Services
{
    /// <summary>
    /// Replaces [[Key]] or [[Key:Format]] placeholders in a document's text with looked-up values,
    /// keeping its formatting.
    /// </summary>
    public static class TemplateMacroResolver
    {
        // [[Key:Format]] ex: [[SurfaceArea2D:F2]]
        private static readonly System.Text.RegularExpressions.Regex MacroRegex =
            new System.Text.RegularExpressions.Regex(@"\[\[(?<key>[A-Za-z0-9_]+)(:(?<fmt>[^\]]+))?\]\]");

        /// <summary>
        /// Gives a resolved copy of the document; Reporting's FlowDocTemplateEngine replaces each macro
        /// run by run.
        /// </summary>
        public static FlowDocument Resolve(FlowDocument doc, IDictionary<string, string> values)
        {
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);
            var text = range.Text;

            var tokens = new Dictionary<string, string>();
            foreach (System.Text.RegularExpressions.Match m in MacroRegex.Matches(text))
            {
                // Any ":Format" part is matched but ignored, so the value is inserted exactly
                // as stored, e.g. [[SurfaceArea2D:F4]] still yields the two-decimal string.
                var key = m.Groups["key"].Value;
                // Keys are looked up with the dictionary's own comparer, and an unknown key
                // leaves the placeholder text unchanged.
                if (values.TryGetValue(key, out var val))
                    tokens[m.Value] = val;
            }
            return new FlowDocTemplateEngine().Render(XamlWriter.Save(doc), tokens);
        }
    }
}
