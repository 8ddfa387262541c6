// Stand-in for AutoCAD's layer filters (Autodesk.AutoCAD.LayerManager): a tree of named filters
// that the drawing keeps once it is assigned back. Not the real API: only what the add-in calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.LayerManager
{
    public class LayerFilter
    {
        public string Name { get; set; }
        public string FilterExpression { get; set; }
        public LayerFilterCollection NestedFilters { get; } = new LayerFilterCollection();
    }

    public class LayerFilterCollection : IEnumerable
    {
        private readonly List<LayerFilter> _filters = new List<LayerFilter>();

        public void Add(LayerFilter filter) => _filters.Add(filter);
        public IEnumerator GetEnumerator() => _filters.GetEnumerator();
    }

    public class LayerFilterTree
    {
        public LayerFilterTree(LayerFilter root) { Root = root; }
        public LayerFilter Root { get; }
    }
}
