/*
 * Opens the main category panel as a modeless window preset to the special-areas category, after
 * writing a banner to the command line. Strategies are loaded only when the factory reports none,
 * so repeated runs reuse them. A static view keeps one window: it is rebuilt when closed and
 * otherwise just focused.
 */
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.Views;
using RoadMarking.UI.ViewModels;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RoadMarking.Commands
{
    public class SpecialAreaCommands
    {
        private static MainView _view;

        /// <summary>
        /// Opens the panel of every category (MainView over MainViewModel) as a modeless window,
        /// with "Áreas Especiais" selected.
        /// </summary>
        [CommandMethod("SINAL_AREA")]
        public void ShowSpecialAreaPanel()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;

            if (doc == null) return;

            doc.Editor.WriteMessage("\n--- Iniciando Painel de Áreas Especiais (Zebrados) ---\n");

            // Any() on an empty factory triggers the single load, and later calls skip it.
            if (!MarkingFactory.GetAllMarkings().Any())
            {
                MarkingFactory.LoadStrategies();
            }

            if (_view == null || !_view.IsLoaded)
            {
                _view = new MainView();
                _view.DataContext = new MainViewModel { SelectedCategory = "Áreas Especiais" };
                AcAp.ShowModelessWindow(_view);
            }
            else
            {
                _view.Focus();
            }
        }
    }
}
