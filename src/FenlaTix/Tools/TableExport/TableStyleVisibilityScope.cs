/*
 * Temporarily shows only one display style type of a Civil 3D table style. The constructor records
 * every type's Visible flag and then hides all types but the chosen one. Disposing, as at the end
 * of a using block, writes the recorded flags back.
 */
using System;
using System.Collections.Generic;
using Autodesk.Civil.DatabaseServices.Styles;

namespace FenlaTix.Tools.TableExport
{
    public sealed class TableStyleVisibilityScope : IDisposable
    {
        private readonly TableStyle _style;
        private readonly Dictionary<TableDisplayStyleType, bool> _original;
        private bool _disposed;

        public TableStyleVisibilityScope(TableStyle style, TableDisplayStyleType onlyVisible)
        {
            _style = style ?? throw new ArgumentNullException(nameof(style));
            // Capture must run before ApplyOnly, or the flags restored later would be the altered
            // ones.
            _original = Capture(_style);
            ApplyOnly(_style, onlyVisible);
        }

        public static TableStyleVisibilityScope Apply(TableStyle style, TableDisplayStyleType onlyVisible)
            => new TableStyleVisibilityScope(style, onlyVisible);

        public void Dispose()
        {
            // Restoring happens once, and later Dispose calls do nothing.
            if (_disposed) return;
            _disposed = true;
            Restore(_style, _original);
        }

        private static Dictionary<TableDisplayStyleType, bool> Capture(TableStyle style)
        {
            var dict = new Dictionary<TableDisplayStyleType, bool>();
            // Reads the plan for every value of the enum, so no type is left out of the restore.
            foreach (TableDisplayStyleType t in Enum.GetValues(typeof(TableDisplayStyleType)))
                dict[t] = style.GetDisplayStylePlan(t).Visible;
            return dict;
        }

        private static void ApplyOnly(TableStyle style, TableDisplayStyleType onlyVisible)
        {
            foreach (TableDisplayStyleType t in Enum.GetValues(typeof(TableDisplayStyleType)))
                style.GetDisplayStylePlan(t).Visible = (t == onlyVisible);
        }

        private static void Restore(TableStyle style, Dictionary<TableDisplayStyleType, bool> original)
        {
            foreach (var kv in original)
                style.GetDisplayStylePlan(kv.Key).Visible = kv.Value;
        }
    }
}
