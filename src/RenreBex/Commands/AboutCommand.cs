/*
 * Shows the About window as a modeless AutoCAD window, first creating a WPF Application with
 * explicit shutdown when none exists, as App does at load.
 */
using Autodesk.AutoCAD.Runtime;
using RenreBex.View;
using System.Windows;

namespace RenreBex.Commands
{


    public class AboutCommand
    {
        [CommandMethod("RENREBEX_ABOUT")]
        public void About()
        {
            if (Application.Current == null)
            {
                var app = new Application();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            var aboutWindow = new About
            {
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(
            aboutWindow);
        }
    }
}
