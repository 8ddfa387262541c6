/*
 * Opens a left-docked palette for the dynamic platform and slope design tool, creating it on first
 * use and keeping it in static fields for the rest of the session. A single Civil 3D service
 * instance is shared by the calculator service and the view model, so both work against the same
 * source. The view model is set as the view's data context before the view is added to the
 * palette.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using RenreBex.Commands;
using RenreBex.Core; // Namespace da sua sessão

// Imports dos seus serviços
using GradingDesign.Services;
using GradingDesign.Services.Interfaces;
using GradingDesign.ViewModels;
using GradingDesign.Views;

namespace RenreBex.Commands
{
    public class GradingDesignCommand
    {
        private static PaletteSet _gradingPaletteSet;
        private static GradingView _gradingView;

        [CommandMethod("RENREBEX_GRADING_DESIGN")]
        public void ShowGradingPanel()
        {
            if (!RenreBexSession.IsAuthenticated()) { return; }
            // Taken before the try so the catch can report to the command line; it belongs to the
            // document active when the command runs.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                if (_gradingPaletteSet == null)
                {
                    // 1. Instancia os Serviços
                    var civil3DService = new GradingDesign.Services.Civil3DService();
                    var calculatorService = new GradingDesign.Services.GradingCalculatorService(civil3DService);

                    // 2. Instancia o ViewModel
                    var viewModel = new GradingDesign.ViewModels.GradingViewModel(civil3DService, calculatorService);

                    // 3. Instancia a View
                    _gradingView = new GradingDesign.Views.GradingView();
                    _gradingView.DataContext = viewModel;

                    // 4. Configura o Painel
                    _gradingPaletteSet = new PaletteSet("Design de Platôs Dinâmicos", new Guid("7F61D1E5-5940-45D1-8254-1A2861827036"));
                    _gradingPaletteSet.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton;
                    _gradingPaletteSet.MinimumSize = new Size(320, 500);
                    // 360 by 700 is the starting size, while the MinimumSize above, 320 by 500, is
                    // the smallest the user can shrink it to.
                    _gradingPaletteSet.Size = new Size(360, 700);
                    _gradingPaletteSet.Dock = DockSides.Left;
                    _gradingPaletteSet.AddVisual("Platôs e Taludes", _gradingView);
                }

                // Não rouba o foco do mouse se já estiver aberto, só mostra
                _gradingPaletteSet.KeepFocus = false;
                _gradingPaletteSet.Visible = true;
            }
            catch (System.Exception ex)
            {
                // Any exception while building or showing the palette is written to the command
                // line instead of leaving the command.
                ed.WriteMessage("\nErro ao abrir painel de Platô: " + ex.Message + "\n");
            }
        }
    }
}
