/*
 * Contract that turns template XAML and token values into a flow document. It renders the template
 * once, repeats blocks once per token set, or repeats rows at a trigger macro while sharing global
 * tokens.
 */
using System.Collections.Generic;
using System.Windows.Documents;

namespace Reporting.TemplateEngine
{
    public interface ITemplateEngine
    {
        FlowDocument Render(string templateXaml, IDictionary<string, string> tokens);
        FlowDocument RenderRepeatingBlocks(string templateXaml, IEnumerable<IDictionary<string, string>> batchTokens);
        FlowDocument RenderRepeatingRows(string templateXaml, IDictionary<string, string> globalTokens, IEnumerable<Dictionary<string, string>> rowTokens, string triggerMacro);
    }
}
