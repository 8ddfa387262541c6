/*
 * Contract for providers whose token set is loaded from a list of actual objects.
 */
using System.Collections.Generic;

namespace Reporting.Providers
{
    public interface IDynamicTokenProvider
    {
        void LoadDynamicTokens(List<object> civilObjects);
    }
}
