/*
 * Opens the CAV area window as a single modeless instance tracked in a static field, creating its
 * view model and wiring closing and cleanup.
 */
using Autodesk.AutoCAD.Runtime;
using RenreBex.Core;
using SurfaceCav.Services;
using SurfaceCav.View;
using SurfaceCav.ViewModels;
using System;

namespace RenreBex.Commands
{
    public class SurfaceCavCommand
    {
        // Variável estática para garantir que apenas uma janela seja aberta
        private static AreaWindow window = null;

        [CommandMethod("RENREBEX_GENERATECAV")]
        public void GenerateCav()
        {
            // 1. Verifica se o usuário está logado
            if (!RenreBexSession.IsAuthenticated()) { return; }

            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                return;

            if (window != null)
            {
                // A repeated call brings the open window to the front instead of creating another
                // one.
                window.Activate();
                return;
            }

            AreaViewModel model = null;
            AreaWindow newView;
            try
            {
                // Runs each time a new window is built, not just once per session.
                CavRuntime.Initialize();

                model = new AreaViewModel();
                newView = new AreaWindow
                {
                    DataContext = model
                };

                model.CloseRequested += newView.Close;

                // On close the handler unsubscribes, disposes the view model and clears the field,
                // so the next call builds a fresh window.
                newView.Closed += (sender, args) =>
                {
                    model.CloseRequested -= newView.Close;
                    model.Dispose();
                    window = null;
                };

                // Stored before showing, so a failure in ShowModelessWindow is undone by the
                // catch, which also disposes the model.
                window = newView;
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .ShowModelessWindow(newView);
            }
            catch (System.Exception ex)
            {
                model?.Dispose();
                window = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\nErro ao abrir CAV: " + ex.Message);
            }
        }
    }
}
