/*
 * Opens the traffic sign report as a modal WPF window on the active document, after checking
 * authentication and that a document exists, and connects the view model's hide and show actions
 * to that window.
 */
using System;
using System.Windows;
using RenreBex.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using QuantifyTrafficSigns.ViewModels;
using QuantifyTrafficSigns.Views;

namespace RenreBex.Commands
{
    public class SignReportCommand
    {
        [CommandMethod("RENREBEX_SIGN_REPORT")]
        public void ShowSignReport()
        {
            if (!RenreBexSession.IsAuthenticated())
                return;

            // Without an active document the command ends with no message.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                // Abertura direta da janela do ViewModel sem off-THREAD WPF / ElementHost
                var reportWindow = new ListTrafficSignsView();
                var viewModel = new ListTrafficSignsViewModel();
                
                // Configura as ações do ViewModel
                viewModel.HideWindowAction = () => reportWindow.Hide();
                // These actions let the view model hide the window and later reopen it with
                // ShowDialog, so it can hand control back to the drawing and then return.
                viewModel.ShowWindowAction = () => reportWindow.ShowDialog();
                
                reportWindow.DataContext = viewModel;
                
                // Exibe a janela modal
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(reportWindow);
            }
            catch (System.Exception ex)
            {
                // Errors go to the active document's command line.
                doc.Editor.WriteMessage("\nErro ao abrir o relatório: " + ex.Message);
            }
        }
    }
}
