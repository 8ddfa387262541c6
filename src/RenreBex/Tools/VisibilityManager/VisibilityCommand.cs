/*
 * Registers the RENREBEX_VISIBILITY command, which opens the visibility manager as a modeless
 * window or brings focus to the one already loaded.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using RenreBex.Tools.Core.Utils;
using System;
using System.Windows;
using RenreBex.Tools.VisibilityManager.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenreBex.Tools.VisibilityManager
{
    public class VisibilityCommand
    {
        /// <summary>
        /// Static, so repeated command calls reuse the same window while it is loaded instead of
        /// stacking new ones.
        /// </summary>
        private static VisibilityView _view;

        [CommandMethod("RENREBEX_VISIBILITY")]
        public void ShowVisibilityManager()
        {
            Logger.Info("--- Iniciando comando RENREBEX_VISIBILITY ---");

            try
            {
                if (_view == null || !_view.IsLoaded)
                {
                    _view = new VisibilityView();
                    Application.ShowModelessWindow(_view);
                }
                else
                {
                    _view.Focus();
                }
            }
            catch (System.Exception ex)
            {
                // Errors from building or showing the window are logged and not rethrown, so the
                // command ends quietly.
                Logger.Error("Erro ao abrir a interface de Visibility Manager.", ex);
            }
        }
    }
}
