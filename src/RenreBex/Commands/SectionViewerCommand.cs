/*
 * Opens the Section Viewer as a modeless WPF window for an authenticated session, and keeps one
 * static instance so that running the command again focuses the open window instead of creating
 * another one.
 */
using System;
using RenreBex.Core;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SectionViewer.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace RenreBex.Commands
{
    public class SectionViewerCommand
    {
        /// <summary>
        /// Static field, so it outlives a single command call.
        /// </summary>
        private static SectionViewerView _view;

        [CommandMethod("RENREBEX_SECTIONVIEWER")]
        public void ShowSectionViewer()
        {
            Logger.Info("--- Iniciando comando RenreBex_SectionViewer ---");
            try
            {
                Logger.Info("Verificando autenticação do usuário...");
                if (!RenreBexSession.IsAuthenticated())
                {
                    return;
                }

                // Once the window is closed, IsLoaded is false and a new window with a new view
                // model is created.
                if (_view == null || !_view.IsLoaded)
                {
                    _view = new SectionViewerView();
                    _view.DataContext = new SectionViewerViewModel();
                    // A modeless window leaves AutoCAD usable while the viewer is open.
                    Application.ShowModelessWindow(_view);
                }
                else
                {
                    // Se a janela já estiver aberta, apenas a coloca em foco
                    _view.Focus();
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged, then echoed to the active document's command line.
                Logger.Error("Erro ao abrir a interface do Section Viewer.", ex);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nErro ao abrir a ferramenta: " + ex.Message);
            }
        }
    }
}
