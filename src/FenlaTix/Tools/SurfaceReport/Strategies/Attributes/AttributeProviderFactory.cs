/*
 * Picks the attribute provider whose SurfaceType equals the given string exactly, with case
 * counted. With duplicates the first registered wins, and no match makes First throw
 * InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenlaTix.Tools.SurfaceReport.Strategies.Attributes
{
    public sealed class AttributeProviderFactory
    {
        private readonly List<IAttributeProviderStrategy> _strategies;

        public AttributeProviderFactory(IEnumerable<IAttributeProviderStrategy> strategies)
        {
            _strategies = strategies.ToList();
        }

        public IAttributeProviderStrategy Get(string surfaceType)
        {
            return _strategies.First(s => s.SurfaceType == surfaceType);
        }
    }
}
