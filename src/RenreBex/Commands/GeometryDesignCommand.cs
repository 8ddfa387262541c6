/*
 * Opens a dockable palette for the ramp geometry design tool, building its object graph only on
 * the first call. Five services are composed into the geometry service, and the view model
 * receives that and the Civil 3D service before being bound to the WPF view hosted in the palette.
 * The palette and view live in static fields, so later calls in the same AutoCAD session skip
 * construction and only show the existing palette, keeping the view model's state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using RenreBex.Core;
using GeometryDesign.Services;
using GeometryDesign.Services.Builders;
using GeometryDesign.Services.Geometry.Builders;
using GeometryDesign.Services.Interfaces;
using GeometryDesign.ViewModels;
using GeometryDesign.Views;
using System;
using System.Drawing;

namespace RenreBex.Commands
{
    public class GeometryDesignCommand
    {
        private static PaletteSet _paletteSet;
        private static MainView _mainView;

        [CommandMethod("RENREBEX_RAMP_DESIGN")]
        public void ShowPaletteCommand()
        {
            // Unauthenticated calls return before the palette is created or shown.
            if (!RenreBexSession.IsAuthenticated()) { return; }

            // Null only until the first call builds the palette; nothing here resets it, so a
            // closed palette is shown again with the same view and view model.
            if (_paletteSet == null)
            {
                // 1. Instancie TODOS os seus serviços especializados
              var civil3DService = new Civil3DService();
              var curvePreparation = new CurvePreparationService();           // Calcula ratio para anéis
              IRampCoreCalculator rampCoreCalculator = new PitRampCoreCalculator(); // Calcula Offsets e Layouts
              ILaneCalculator laneCalculator = new LaneCalculator();          // Fatiador + Flip RHW
              var geometrySanitizer = new GeometrySanitizerService();         // Corrige picos verticais
              ISurfaceBuilder surfaceBuilder = new SurfaceBuilder();          // Constrói a Surface final

                // 2. Monte o Maestro injetando as classes na ordem EXATA do construtor
                IGeometryService geometryService = new GeometryDesignService(
                    curvePreparation,
                    rampCoreCalculator,
                    laneCalculator,
                    geometrySanitizer,
                    surfaceBuilder
                );

                var viewModel = new MainViewModel(civil3DService, geometryService);

                _mainView = new MainView { DataContext = viewModel };

                _paletteSet = new PaletteSet("Design Geométrico", new Guid("A1B2C3D4-1234-5678-90AB-CDEF12345678"))
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new Size(320, 450)
                };

                _paletteSet.AddVisual("Controles", _mainView);
            }

            // KeepFocus false lets focus go back to the drawing once the palette is shown, so the
            // user keeps working in the editor.
            _paletteSet.KeepFocus = false;
            _paletteSet.Visible = true;
        }
    }
}
