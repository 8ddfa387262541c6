/*
 * Shows the help window as a modeless AutoCAD window, creating a new window on every call.
 */
using Autodesk.AutoCAD.Runtime;
using RenreBex.View;
using System.Windows;

namespace RenreBex.Commands
{
    public class HelpCommand
    {
        [CommandMethod("RENREBEX_HELP")]
        public void Help()
        {
            if (Application.Current == null)
            {
                var app = new Application();
                // A WPF Application is created only when none exists, with explicit shutdown so
                // closing a window does not end it.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            var helpWin = new Help();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(helpWin);
        }
    }
}
