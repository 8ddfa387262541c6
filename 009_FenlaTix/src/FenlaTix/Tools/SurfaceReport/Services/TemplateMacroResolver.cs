using System.Collections.Generic;
using System.Windows.Documents;

namespace FenlaTix.Tools.SurfaceReport.Services
{
    /// <summary>
    /// Replaces [[Key]] or [[Key:Format]] placeholders in a document's plain text with looked-up
    /// values.
    /// </summary>
    public static class TemplateMacroResolver
    {
        // [[Key:Format]] ex: [[SurfaceArea2D:F2]]
        private static readonly System.Text.RegularExpressions.Regex MacroRegex =
            new System.Text.RegularExpressions.Regex(@"\[\[(?<key>[A-Za-z0-9_]+)(:(?<fmt>[^\]]+))?\]\]");

        public static string ToPlainTextAndResolve(FlowDocument doc, IDictionary<string, string> values)
        {
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);
            var text = range.Text;

            return MacroRegex.Replace(
                text,
                m =>
                {
                    // Any ":Format" part is matched but ignored, so the value is inserted exactly
                    // as stored, e.g. [[SurfaceArea2D:F4]] still yields the two-decimal string.
                    var key = m.Groups["key"].Value;
                    // Keys are looked up with the dictionary's own comparer, and an unknown key
                    // leaves the placeholder text unchanged.
                    if (!values.TryGetValue(key, out var val))
                        return m.Value; // mantém placeholder se não achar
                    return val;
                });
        }
    }
}
