// Stand-in for AutoCAD's palette sets (Autodesk.AutoCAD.Windows.PaletteSet): a plain object that
// holds the WinForms controls and WPF visuals put in it and tells when it is shown or hidden. Not
// the real API: only what the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        Left = 0x2000,
        Right = 0x4000
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowAutoHideButton = 0x2,
        ShowCloseButton = 0x8,
        ShowPropertiesMenu = 0x10
    }

    public class PaletteSetStateEventArgs : EventArgs
    {
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSet
    {
        private bool _visible;

        public PaletteSet(string name) { Name = name; }
        public PaletteSet(string name, Guid id) : this(name) { Id = id; }

        public string Name { get; }
        public Guid Id { get; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool KeepFocus { get; set; }
        public PaletteSetStyles Style { get; set; }

        /// <summary>The palettes, one tab each, in the order added.</summary>
        public List<(string Name, object Control)> Palettes { get; } = new List<(string, object)>();

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs());
            }
        }

        public event PaletteSetStateEventHandler StateChanged;

        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));

        public void AddVisual(string name, System.Windows.Media.Visual control) => Palettes.Add((name, control));
    }
}
