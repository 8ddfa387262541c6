// Stand-in for AutoCAD's palette sets (Autodesk.AutoCAD.Windows): a plain object holding the
// controls and settings the add-in puts in it; nothing is shown. Not the real API: only what the
// add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x2000,
        Right = 0x4000
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x10,
        ShowAutoHideButton = 0x2,
        ShowCloseButton = 0x8
    }

    public class PaletteSet
    {
        public PaletteSet(string name, Guid toolId)
        {
            Name = name;
            Id = toolId;
        }

        public string Name { get; }
        public Guid Id { get; }
        public bool Visible { get; set; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool KeepFocus { get; set; }

        /// <summary>The palettes (WinForms controls or WPF visuals), one tab each, in the order added.</summary>
        public List<(string Name, object Control)> Palettes { get; } = new List<(string, object)>();

        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));

        public void AddVisual(string name, Visual control) => Palettes.Add((name, control));
    }
}
