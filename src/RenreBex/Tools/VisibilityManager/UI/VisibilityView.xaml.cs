/*
 * Sets up the visibility window: it creates the WPF window, tries to make the AutoCAD main window
 * its owner, and binds it to a new VisibilityViewModel, which loads the model tree while the
 * window is being built.
 */
using RenreBex.Tools.Core.Utils;
using System;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Interop;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenreBex.Tools.VisibilityManager.UI
{
    public partial class VisibilityView : Window
    {
        public VisibilityView()
        {
            InitializeComponent();

            // Acopla a janela nativamente dentro do AutoCAD
            try
            {
                IntPtr autocadWindowHandle = Application.MainWindow.Handle;
                WindowInteropHelper helper = new WindowInteropHelper(this);
                // An owned window stays above its owner, so the tool window does not fall behind
                // the AutoCAD main window.
                helper.Owner = autocadWindowHandle;
            }
            catch (Exception ex)
            {
                // A failure only skips the ownership step; the window still gets its DataContext
                // and can be shown.
                Logger.Warning("Falha ao acoplar a janela ao AutoCAD: " + ex.Message);
            }

            this.DataContext = new VisibilityViewModel();
        }
    }
}
