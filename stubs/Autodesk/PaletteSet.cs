// Stand-in for AutoCAD's palette set (Autodesk.AutoCAD.Windows.PaletteSet): a plain object holding
// the palettes and settings the add-in gives it; nothing is shown. Not the real API: only what the
// add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x10,
        ShowAutoHideButton = 0x2,
        ShowCloseButton = 0x8
    }

    public class PaletteSet
    {
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }

        public string Name { get; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public bool KeepFocus { get; set; }
        public bool Visible { get; set; }

        /// <summary>The palettes added, by name, in order.</summary>
        public List<(string Name, Visual Control)> Palettes { get; } = new List<(string, Visual)>();

        public void AddVisual(string name, Visual control) => Palettes.Add((name, control));
    }
}
