// Stand-in for AutoCAD's colour picker (Autodesk.AutoCAD.Windows.ColorDialog): no one can pick a
// colour here, so the dialog closes unchosen and the colour stays as the caller set it. Not the
// real API: only what the add-in calls.
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.Windows
{
    public class ColorDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public Color Color { get; set; }

        public DialogResult ShowDialog() => DialogResult.Cancel;
    }
}
