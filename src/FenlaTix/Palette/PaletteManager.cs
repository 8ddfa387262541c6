/*
 * Creates the single "Connect CogoPoints" palette set on first call, holding one WpfHostControl,
 * and afterwards only makes that same set visible. The static field keeps the control and its view
 * model alive between calls.
 */
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using System.Windows.Forms.Integration;
using FenlaTix.Host;
using WinForms = System.Windows.Forms;

namespace FenlaTix.Palette
{
    public static class PaletteManager
    {
        private static PaletteSet _paletteSet;

        public static void ShowPalette()
        {
            if (_paletteSet == null)
            {
                _paletteSet = new PaletteSet("Connect CogoPoints")
                {
                    Style = PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton |
                            PaletteSetStyles.ShowPropertiesMenu,
                    DockEnabled = DockSides.Left | DockSides.Right
                };
                _paletteSet.MinimumSize = new Size(600, 800);

                var wpfHost = new WpfHostControl();

                _paletteSet.Add("ConnectCogoPoints", wpfHost);
            }

            // Runs on every call, so reopening after the user closed the palette shows it again.
            _paletteSet.Visible = true; // Abre o PaletteSet e exibe o WpfHostControl
        }
    }
}
