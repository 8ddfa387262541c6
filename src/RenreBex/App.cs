/*
 * Registers the add-in's load and unload hooks with AutoCAD. On load it builds the ribbon tab at
 * once, or defers that to the first ComponentManager item initialisation when the ribbon isn't
 * ready yet. It also makes sure a WPF Application exists with explicit shutdown, and writes
 * unhandled WPF dispatcher and AppDomain exceptions to the active document's command line.
 * Terminate only detaches the deferred ribbon handler.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using RenreBex.Commands;
using RenreBex.UI;
using System;
using System.Windows;
using System.Windows.Threading;


[assembly: ExtensionApplication(typeof(RenreBex.App))]

namespace RenreBex
{
    public class App : IExtensionApplication
    {
        public void Initialize()
        {
            // The ribbon may not exist yet at load time; if so, tab creation waits for the first
            // ComponentManager item to initialise.
            if (ComponentManager.Ribbon != null)
                RibbonCreate.CreateRibbon();
            else
                ComponentManager.ItemInitialized +=
                    ComponentManager_ItemInitialized;

            // This must run first, because HookWpfUnhandledExceptions subscribes through
            // Application.Current, which could otherwise be null.
            EnsureWpfApplication();
            HookWpfUnhandledExceptions();

        }

        public void Terminate()
        {
            ComponentManager.ItemInitialized -=
                ComponentManager_ItemInitialized;
        }

        private void ComponentManager_ItemInitialized(object sender, EventArgs e)
        {
            // Unsubscribing before building means the tab is created once, not again for every
            // later item that initialises.
            ComponentManager.ItemInitialized -=
                ComponentManager_ItemInitialized;
            RibbonCreate.CreateRibbon();
        }

        static void EnsureWpfApplication()
        {
            if (Application.Current != null)
                return;

            var app = new Application();
            // Without explicit shutdown, closing the last add-in window would shut this WPF
            // Application down while AutoCAD keeps running.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        static void HookWpfUnhandledExceptions()
        {



            Application.Current.DispatcherUnhandledException +=
                (s, e) =>
                {
                    try
                    {
                        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                   .DocumentManager.MdiActiveDocument?.Editor;
                        ed?.WriteMessage(
                    $"\n[WPF DispatcherUnhandledException] {e.Exception}");
                    }
                    catch { }

                    // Marking it handled stops the exception from tearing down the host. The empty
                    // catch keeps a missing document or editor from throwing again inside the
                    // handler.
                    e.Handled = true;
                };

            // This event has no Handled flag, so it can only log the exception; it cannot keep the
            // process alive.
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) =>
                {
                    try
                    {
                        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor;
                        ed?.WriteMessage(
                    $"\n[UnhandledException] {e.ExceptionObject}");
                    }
                    catch { }
                };
        }

    }
}
