using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Drawing;
using System.Windows.Forms;
using FenlaTix.Host;
using FenlaTix.Settings;

namespace RenreBex.Commands
{
    /// <summary>
    /// Commands for point linking, point conversion and formatting, and surface annotation.
    /// </summary>
    public class FenlaTixCommands
    {
        /// <summary>
        /// Static so the palette and its WPF host are created once per session and reused
        /// afterwards.
        /// </summary>
        public static PaletteSet paletteSet;
        public static WpfHostControl hostWpf;

        /// <summary>
        /// Abre o painel principal de conexão de pontos de levantamento topográfico.
        /// </summary>
        [CommandMethod("RENREBEX_FENLATIX")]
        public void OpenFenlaTix()
        {
            if (!Core.RenreBexSession.IsAuthenticated())
                return;

            CreateOrShowPalette();
        }

        private static void CreateOrShowPalette()
        {
            // An existing palette is only made visible again; the UI reset happens through
            // StateChanged rather than here.
            if (paletteSet != null)
            {
                paletteSet.Visible = true;
                return;
            }

            // A fixed GUID lets AutoCAD save and restore this palette's position and state between
            // sessions.
            paletteSet = new PaletteSet("FenlaTix", new Guid("237C6764-733D-4F64-B0E8-CAF3D62DBDD4"));

            hostWpf = new WpfHostControl();
            paletteSet.Add("FenlaTix", hostWpf);

            paletteSet.StateChanged += (_, __) =>
            {
                // Every time the palette becomes visible, the WPF UI is reset to its starting
                // state.
                if (paletteSet.Visible)
                {
                    hostWpf.ResetUI();
                }
            };

            paletteSet.Size = new Size(500, 900);
            // The minimum size equals the starting size, so the palette cannot be shrunk below 500
            // by 900.
            paletteSet.MinimumSize = new Size(500, 900);
            paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
            paletteSet.Visible = true;

            // Called directly as well, because on first creation the StateChanged handler may not
            // fire.
            hostWpf.ResetUI();
        }

        /// <summary>
        /// Abre a janela de configurações de algoritmos do FenlaTix.
        /// </summary>
        [CommandMethod("RENREBEX_FENLATIX_CONFIGURACOES")]
        public void OpenFenlaTixSettings()
        {
            if (!Core.RenreBexSession.IsAuthenticated())
                return;

            var surfaceWindow = new AlgorithmsSettingsWindow();
            surfaceWindow.ShowDialog();
        }

        /// <summary>
        /// Utilitário para converter blocos ou objetos geométricos em pontos nativos CogoPoint do Civil 3D.
        /// </summary>
        [CommandMethod("RENREBEX_CONVERT_COGOPOINTS")]
        public void ConvertToCogoPoint()
        {
            try
            {
                if (!Core.RenreBexSession.IsAuthenticated())
                    return;

                FenlaTix.Tools.BlockToCogoPoint.BlockToCogoPoint.Convert();
            }
            catch (System.Exception ex)
            {
                // This assumes an active document exists; with no drawing open, this write would
                // throw inside the catch.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nErro ConvertToCogoPoint: " + ex.Message);
            }
        }

        /// <summary>
        /// Formata a visualização de anotações formatadas dos pontos do Civil 3D.
        /// </summary>
        [CommandMethod("RENREBEX_FORMAT_COGOPOINTS")]
        public void FormatCogoPoint()
        {
            try
            {
                if (!Core.RenreBexSession.IsAuthenticated())
                    return;

                FenlaTix.Tools.FormatCogoPoints.FormatCogoPoints.Format();
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nErro FormatCogoPoint: " + ex.Message);
            }
        }

        /// <summary>
        /// Abre a interface de criação de Multileaders para anotação automática de cotas de superfícies.
        /// </summary>
        [CommandMethod("RENREBEX_SURFACE_ANOTATION")]
        public void SurfaceAnotation()
        {
            if (!Core.RenreBexSession.IsAuthenticated())
                return;

            // Unlike the conversion and formatting commands, this call is not wrapped in
            // try/catch, so errors propagate to AutoCAD.
            FenlaTix.Tools.AnotationSurfaces.AnotationSurface.MLSurface();
        }

        /// <summary>
        /// Gera tabelas descritivas resumidas dos vértices das superfícies TIN do Civil 3D na prancheta.
        /// </summary>
        [CommandMethod("RENREBEX_SURFACE_TABLE")]
        public void SurfaceTable()
        {
            if (!Core.RenreBexSession.IsAuthenticated())
                return;

            FenlaTix.Tools.AnotationSurfaces.AnotationSurface.TBSurface();
        }
    }
}
