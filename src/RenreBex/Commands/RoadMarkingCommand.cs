using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.Views;
using RoadMarking.UI.ViewModels;
using RoadMarking.Infrastructure;

// EXPLICAÇÃO: Este arquivo inicia o plugin de marcações.
// Ele carrega as estratégias e abre a janela principal (LongitudinalView).

namespace RenreBex.Commands
{
    /// <summary>
    /// Opens the longitudinal marking window; unlike the other commands, it checks no
    /// authentication.
    /// </summary>
    public class RoadMarkingCommand
    {
        /// <summary>
        /// Static so that a later run of the command can find the window that is already open.
        /// </summary>
        private static LongitudinalView _longitudinalView;

        [CommandMethod("RENREBEX_LONGITUDINAIS")]
        public void ShowLongitudinalMarkingWindow()
        {
            try
            {
                // The logged text names a different command than the registered name.
                Logger.Info("Comando ABIM_LONGITUDINAIS iniciado.");

                // Carrega as estratégias (componentes) no sistema
                MarkingFactory.LoadStrategies();
                // Strategies are loaded again on every run of the command, including when the
                // window is already open.
                Logger.Info("Estratégias de marcação carregadas: " + System.Linq.Enumerable.Count(MarkingFactory.GetAllMarkings()));

                var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (activeDoc == null)
                {
                    // With no active drawing the command ends without a message.
                    return;
                }

                // Abre a janela de forma "modeless" (permite usar o AutoCAD ao mesmo tempo)
                if (_longitudinalView == null || !_longitudinalView.IsLoaded)
                {
                    _longitudinalView = new LongitudinalView();
                    _longitudinalView.DataContext = new LongitudinalViewModel();
                    // Usamos ShowModelessWindow para ela não travar o AutoCAD
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_longitudinalView);
                }
                else
                {
                    // A window that is loaded is reused, so there is only one instance per
                    // session.
                    _longitudinalView.Focus();
                }
            }
            catch (System.Exception ex)
            {
                // All exceptions are caught here so that none propagates out of the command.
                Logger.Error("Falha ao abrir tela de longitudinais", ex);
            }
        }
    }
}
