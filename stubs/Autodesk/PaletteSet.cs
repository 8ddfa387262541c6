// Stand-in for AutoCAD's palette sets (Autodesk.AutoCAD.Windows.PaletteSet): a plain object holding
// the palettes put in it and the state the code sets; nothing is shown. Not the real API: only what
// the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 2,
        ShowAutoHideButton = 4,
        ShowCloseButton = 8
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000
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
        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public DockSides Dock { get; set; }
        public bool KeepFocus { get; set; }
        public bool Visible { get; set; }

        /// <summary>The palettes in the set, by the name of their tab.</summary>
        public List<(string Name, object Content)> Palettes { get; } = new List<(string, object)>();

        public void AddVisual(string name, System.Windows.Media.Visual control) => Palettes.Add((name, control));
    }
}
