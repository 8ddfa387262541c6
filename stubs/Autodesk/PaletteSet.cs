// Stand-in for AutoCAD's palette sets (Autodesk.AutoCAD.Windows): a plain object holding the
// controls the add-in puts in it. Not the real API: only what the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x2000,
        Right = 0x4000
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

        /// <summary>The palettes, one tab each, in the order added.</summary>
        public List<(string Name, System.Windows.Forms.Control Control)> Palettes { get; } = new List<(string, System.Windows.Forms.Control)>();

        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));
    }
}
