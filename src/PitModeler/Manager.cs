using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace PitModeler
{
    /// <summary>
    /// Shortcuts to the active drawing and its command line.
    /// </summary>
    public static class Manager
    {
        public static Document DocCAD => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        public static Editor DocEditor => DocCAD.Editor;
    }
}
