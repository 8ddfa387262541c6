using System.Windows;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RoadMarking.Commands
{
    public class SpecialAreaCommands
    {
        /// <summary>
        /// Currently this only checks for an active document and prints a banner line.
        /// </summary>
        [CommandMethod("SINAL_AREA")]
        public void ShowSpecialAreaPanel()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;

            if (doc == null) return;

            doc.Editor.WriteMessage("\n--- Iniciando Painel de Áreas Especiais (Zebrados) ---\n");
        }
    }
}
