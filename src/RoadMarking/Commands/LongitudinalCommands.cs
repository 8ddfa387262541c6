/*
 * Opens the longitudinal-marking window as a modeless AutoCAD window. Each run reloads the marking
 * strategies through the factory and logs how many there are. A static field keeps one window per
 * session: a closed or never-opened window is rebuilt with a fresh view model, and an open one
 * only gets focus. Any exception is logged and swallowed, so it does not leave the command.
 */
using Autodesk.AutoCAD.Runtime;
using RoadMarking.UI.Views;
using RoadMarking.UI.ViewModels;
using RoadMarking.Infrastructure;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RoadMarking.Commands
{
    public class LongitudinalCommands
    {
        /// <summary>
        /// Shared across invocations. IsLoaded turns false once the window has been closed, which
        /// makes the next run build a new one.
        /// </summary>
        private static LongitudinalView _longitudinalView;

        [CommandMethod("CALDEBEX_LONGITUDINAIS")]
        public void ShowLongitudinalMarkingWindow()
        {
            try
            {
                Logger.Info("Comando CALDEBEX_LONGITUDINAIS iniciado.");
                RoadMarking.Infrastructure.Factories.MarkingFactory.LoadStrategies();
                Logger.Info("Estratégias de marcação carregadas: " + System.Linq.Enumerable.Count(RoadMarking.Infrastructure.Factories.MarkingFactory.GetAllMarkings()).ToString());

                var doc = AcAp.DocumentManager.MdiActiveDocument;
                // Strategies are loaded before this check, so they are reloaded even when no
                // drawing is active.
                if (doc == null) return;

                if (_longitudinalView == null || !_longitudinalView.IsLoaded)
                {
                    _longitudinalView = new LongitudinalView();
                    var vm = new LongitudinalViewModel();

                    _longitudinalView.DataContext = vm;

                    AcAp.ShowModelessWindow(_longitudinalView);
                }
                else
                {
                    _longitudinalView.Focus();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Falha ao abrir tela de longitudinais", ex);
            }
        }
    }
}
