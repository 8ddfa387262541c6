/*
 * Registers SINAL_TRANSVERSAL, which opens a modeless TransversalView so the user can keep working
 * in the drawing. The window is kept in a static field, so running the command again focuses the
 * open window instead of creating a second one. Strategies are loaded only when the factory
 * returns none.
 */
using System.Linq;
using System.Windows.Interop;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Models;
using RoadMarking.Core.Models.Symbols;
using RoadMarking.Core.Interfaces;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.Views;
using RoadMarking.UI.ViewModels;

namespace RoadMarking.Commands
{
    public class TransversalCommands
    {
        /// <summary>
        /// Static, so it is shared by every run of the command in the session and outlives each
        /// invocation.
        /// </summary>
        private static RoadMarking.UI.Views.TransversalView? _view;

        [CommandMethod("SINAL_TRANSVERSAL")]
        public void ShowTransversalPanel()
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            doc.Editor.WriteMessage("\n--- Iniciando Painel de Sinalização Transversal ---\n");

            // Garante que as estratégias foram carregadas antes de abrir o painel
            if (!MarkingFactory.GetAllMarkings().Any())
            {
                MarkingFactory.LoadStrategies();
            }

            // A closed window reports IsLoaded as false, so closing the panel makes the next run
            // create a fresh one.
            if (_view == null || !_view.IsLoaded)
            {
                _view = new RoadMarking.UI.Views.TransversalView();
                // Mostrar como janela modeless (permite interagir com o CAD)
                Application.ShowModelessWindow(_view);
            }
            else
            {
                _view.Focus();
            }
        }
    }
}
