/*
 * Contract for one Civil object type's template tokens, including resolving every token to a
 * string for a single object under the given format settings.
 */
using Reporting.Models;
using System.Collections.Generic;

namespace Reporting.Providers
{
    public interface ICivilObjectTokenProvider
    {
        string ObjectType { get; }
        bool CanHandle(string civilObjectType);
        IReadOnlyList<TemplateToken> GetTokens();
        IDictionary<string, string> ResolveAll(object civilObject, ReportFormatSettings settings);
    }
}
